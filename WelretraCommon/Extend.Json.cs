/*
 * JSON helpers built on Newtonsoft.Json that convert between JSON text, JToken trees and flat
 * string dictionaries (rows). ParseJToken parses with dates left as text and returns null on
 * malformed input. Value turns any token into the string stored in a row. IsJson and IsList only
 * test the outer brackets, and several entry points use them to decide whether to parse at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelretraCommon
{
    public static partial class Extend
    {
        internal static JToken ParseJToken(string json)
        {
            try
            {
                // DateParseHandling.None keeps date-like strings exactly as written instead of
                // converting them to DateTime. Only JsonException is caught and turned into null.
                using var r = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                return JToken.ReadFrom(r);
            }
            catch (JsonException) { return null; }
        }

        static bool Wrapped(string s, char a, char b)
        {
            s = s?.Trim();
            // Only the trimmed first and last characters are tested, so {x} passes even though it
            // is not valid JSON.
            return !s.IsNull() && s[0] == a && s[s.Length - 1] == b;
        }

        public static bool IsJson(this string s) => Wrapped(s, '{', '}');

        public static bool IsList(this string s) => Wrapped(s, '[', ']');

        /// <summary>A JSON object, or its body without the braces ("a":1,"b":2).</summary>
        public static bool IsJson2(this string s) => s.IsJson() || !s.IsNull() && (s.PackJson().ToDictionary() != null);

        /// <summary>Wraps an object body in braces when they are missing.</summary>
        public static string PackJson(this string s) =>
            s.IsNull() || s.IsJson() || s.IsList() ? s : "{" + s.Trim() + "}";

        /// <summary>
        /// Booleans become lowercase true/false, and other scalars use the invariant culture, so
        /// 1.5 stays 1.5 in any locale. Objects and arrays become compact JSON, and a JSON null
        /// becomes null.
        /// </summary>
        public static string Value(this JToken t) => t == null || t.Type == JTokenType.Null ? null
            : t.Type == JTokenType.Boolean ? ((bool)t ? "true" : "false")
            : t is JValue v ? Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture)
            : t.ToString(Formatting.None);

        public static string GetValue(this JToken t, string key) => t is JObject o ? o[key].Value() : null;

        public static bool ContainsKey(this JToken t, string key) => t is JObject o && o.ContainsKey(key);

        internal static Dictionary<string, string> ToRow(this JToken t) =>
            t is JObject o ? o.Properties().ToDictionary(p => p.Name, p => p.Value.Value()) : null;

        public static Dictionary<string, string> ToDictionary(this string s) =>
            s.IsJson() ? ParseJToken(s).ToRow() : null;

        public static Dictionary<string, string> JsonToDictionary(this string s) => s.ToDictionary();

        public static Dictionary<string, string> Deserialize(this string s) => s.ToDictionary();

        /// <summary>A JSON object as a dictionary of T values.</summary>
        public static Dictionary<string, T> Deserialize<T>(this string s) => s.DeserializeObject<Dictionary<string, T>>();

        /// <summary>
        /// An o that is already a T is returned unchanged. Otherwise its ToString text is parsed,
        /// and a JsonException yields default.
        /// </summary>
        public static T DeserializeObject<T>(this object o) => o is T t ? t : (o?.ToString()).DeserializeObject<T>();

        public static T DeserializeObject<T>(this string s)
        {
            if (s.IsNull()) return default;
            try { return JsonConvert.DeserializeObject<T>(s); }
            catch (JsonException) { return default; }
        }

        /// <summary>A JSON array (or object) as rows of string values.</summary>
        public static List<Dictionary<string, string>> ConvertList(this string s)
        {
            var t = s.IsJson() || s.IsList() ? ParseJToken(s) : null;
            // Array items that are objects become rows, and any other item is wrapped as {"value":
            // item}, so [1,"a"] gives two rows. A single object gives one row, and anything else
            // gives an empty list rather than null.
            return t is JArray a ? a.Select(x => x.ToRow() ?? new Dictionary<string, string> { ["value"] = x.Value() }).ToList()
                : t is JObject ? new List<Dictionary<string, string>> { t.ToRow() }
                : new List<Dictionary<string, string>>();
        }

        public static List<Dictionary<string, string>> JsonToList(this string s) => s.ConvertList();

        public static List<Dictionary<string, string>> ToList2(this string s) => s.ConvertList();

        /// <summary>The value at a path of keys; a first key missing from the root is skipped.</summary>
        public static string JsonGet(this string s, params string[] path)
        {
            var t = s.IsJson() || s.IsList() ? ParseJToken(s) : null;
            if (t == null) return null;
            var keys = path.AsEnumerable();
            // Example: '{"b":{"c":1}}' with path a, b, c skips the missing a and returns "1".
            // Numeric keys index arrays, so '[{"x":2}]' with path 0, x gives "2".
            if (path.Length > 1 && t is JObject o && !o.ContainsKey(path[0])) keys = path.Skip(1);
            foreach (var k in keys)
                t = t is JArray a && int.TryParse(k, out var i) ? a.ElementAtOrDefault(i) : (t as JObject)?[k];
            return t.Value();
        }

        public static string Serialize(this object o, Formatting formatting = Formatting.None) =>
            JsonConvert.SerializeObject(o, formatting);

        /// <summary>
        /// Other objects go through JObject.FromObject, so their serialized properties become keys
        /// whose values are flattened by Value.
        /// </summary>
        public static Dictionary<string, string> ToDictionary(this object o) => o switch
        {
            null => null,
            string s => s.ToDictionary(),
            IDictionary<string, string> d => new Dictionary<string, string>(d),
            JToken t => t.ToRow(),
            _ => JObject.FromObject(o).ToRow(),
        };

        public static Dictionary<string, object> ToDictionaryObject(this object o) => o switch
        {
            null => null,
            IDictionary<string, object> d => new Dictionary<string, object>(d),
            string s => s.IsJson() ? JsonConvert.DeserializeObject<Dictionary<string, object>>(s) : null,
            _ => JObject.FromObject(o).ToObject<Dictionary<string, object>>(),
        };
    }
}
