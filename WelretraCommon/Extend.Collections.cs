/*
 * Extension helpers over sequences and string dictionaries ("rows") whose values may themselves
 * hold JSON text. The single-key Get overloads return a default for a null dictionary, a missing
 * key or a bad index instead of throwing. Dotted keys such as a.b reach into a value that holds a
 * JSON object. Blend merges dictionaries under a BlendMode evaluated by Takes. CheckData,
 * CheckFrom, GetValue<T> and ToDic hand their text or values to D.Delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace WelretraCommon
{
    public static partial class Extend
    {
        public static IEnumerable<T> Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            if (items == null) return items;
            // Iterates over a ToList snapshot, so action may add to or remove from the same
            // collection. The original sequence is returned for chaining.
            foreach (var item in items.ToList()) action(item);
            return items;
        }

        public static T One<T>(this IEnumerable<T> items) => items == null ? default : items.FirstOrDefault();

        public static T One<T>(this IEnumerable items) => items == null ? default : items.OfType<T>().FirstOrDefault();

        public static V One<K, V>(this IDictionary<K, V> d) => d == null ? default : d.Values.FirstOrDefault();

        public static T Get<T>(this IEnumerable<T> items, int index, T def = default) =>
            items != null && index >= 0 && items.Skip(index).Any() ? items.ElementAt(index) : def;

        public static T Get<T>(this IEnumerable items, int index, T def = default) =>
            items?.Cast<object>().ElementAtOrDefault(index) is T t ? t : def;

        public static bool ContainsKey(this IEnumerable<Dictionary<string, string>> rows, string key) =>
            rows != null && rows.Any(r => r != null && r.ContainsKey(key));

        public static List<T> GetList<T>(this IEnumerable<T> items, int start, int count) =>
            items?.Skip(start).Take(count).ToList();

        /// <summary>The items in slices of size (the last one may be shorter).</summary>
        public static List<List<T>> GroupBy<T>(this IEnumerable<T> items, int size) =>
            items.Select((item, i) => (item, i)).GroupBy(x => x.i / size, x => x.item).Select(g => g.ToList()).ToList();

        public static List<T> ToList<T>(this IEnumerable<Dictionary<string, string>> rows, Func<Dictionary<string, string>, T> select) =>
            rows?.Select(select).ToList();

        public static int Count(this IEnumerable items) => items?.Cast<object>().Count() ?? 0;

        public static bool Comparison(this IEnumerable a, IEnumerable b) =>
            a == b || a != null && b != null && a.Cast<object>().SequenceEqual(b.Cast<object>());

        public static void AddObject<T>(this List<T> list, object o)
        {
            // A collection of T adds all its items and a single T adds one. Anything else is
            // ignored.
            if (o is IEnumerable<T> items) list.AddRange(items);
            else if (o is T t) list.Add(t);
        }

        /// <summary>
        /// Passing emptyValue = true means a stored empty string is returned as is rather than def.
        /// </summary>
        public static string Get(this Dictionary<string, string> d, string key, string def = null) => d.Get(key, def, true);

        /// <summary>The key's value, or def when it is missing or null (or empty, unless emptyValue). A missing key "a.b" is
        /// the field b of the JSON value of a.</summary>
        public static string Get(this IDictionary<string, string> d, string key, string def = null, bool emptyValue = true) =>
            d != null && key != null && (d.TryGetValue(key, out var v) || InJson(d, key, out v)) && v != null && (emptyValue || v.Length > 0) ? v : def;

        /// <summary>
        /// Splits at the first dot only and recurses through Get. So a.b.c looks up a, then b.c
        /// inside it, which again tries b.c verbatim before splitting. Example:
        /// {"a":"{\"b\":\"1\"}"} gives "1" for a.b. A key that is present verbatim is never looked
        /// up in JSON, because TryGetValue runs first.
        /// </summary>
        static bool InJson(IDictionary<string, string> d, string key, out string v)
        {
            var i = key.IndexOf('.');
            v = i > 0 && d.TryGetValue(key.Substring(0, i), out var j) && j.IsJson() ? j.ToDictionary().Get(key.Substring(i + 1)) : null;
            return v != null;
        }

        public static V Get<K, V>(this Dictionary<K, V> d, K key, V def = default) =>
            d != null && key != null && d.TryGetValue(key, out var v) && v != null ? v : def;

        public static string Get(this Dictionary<string, object> d, string key, string def = null) =>
            d.Get<string, object>(key)?.ToString() ?? def;

        /// <summary>Follows keys[index..] through nested JSON values.</summary>
        public static string Get(this Dictionary<string, string> d, string[] keys, int index)
        {
            var v = d.Get(keys.Get(index));
            // keys[index] is read from d itself, and each later key from the JSON object held by
            // the previous value. For example, keys a, b, c at index 0 read d[a], then b, then c.
            foreach (var k in keys.Skip(index + 1)) v = v.ToDictionary().Get(k);
            return v;
        }

        public static Dictionary<K, V> Set<K, V>(this Dictionary<K, V> d, K key, V value)
        {
            d[key] = value;
            return d;
        }

        /// <summary>All rows in one dictionary; a later row's value wins.</summary>
        public static Dictionary<string, string> MergeDictionary(this IEnumerable<Dictionary<string, string>> rows)
        {
            var r = new Dictionary<string, string>();
            // Null rows are skipped. For example, [{a:1}, {a:2, b:3}] gives {a:2, b:3}.
            foreach (var kv in rows?.Where(d => d != null).SelectMany(d => d) ?? Enumerable.Empty<KeyValuePair<string, string>>()) r[kv.Key] = kv.Value;
            return r;
        }

        public static V Get2<K, V>(this IDictionary<K, V> d, K key) =>
            d != null && key != null && d.TryGetValue(key, out var v) ? v : default;

        public static object Get2(this ResourceDictionary d, string key) =>
            d != null && key != null && d.TryGetValue(key, out var v) ? v : null;

        public static V GetOrNew<K, V>(this IDictionary<K, V> d, K key) where V : new()
        {
            // A missing key, or one holding null, gets a new V that is stored, so later calls
            // return the same instance. The Enum overload uses the enum's name as the key.
            if (!d.TryGetValue(key, out var v) || v == null) d[key] = v = new V();
            return v;
        }

        public static V GetOrNew<V>(this IDictionary<string, V> d, Enum key) where V : new() => d.GetOrNew(key.ToString());

        public static bool CheckFrom(this Dictionary<string, string> d, string check)
        {
            var v = D.Delegate.Format(check, d);
            return !v.IsNull() && !v.IsFalse();
        }

        public static bool GetBool(this IDictionary<string, string> d, string key, bool? def = null)
        {
            var v = d.Get(key);
            // A missing or null value gives def, or false when def is null. Otherwise IsTrue
            // decides.
            return v == null ? def ?? false : v.IsTrue();
        }

        public static string GetName(this IDictionary<string, string> d, string field = null) =>
            d.Get(field.Default("name"))?.Name();

        public static string GetValue(this IDictionary<string, string> d, string field = null) =>
            d.Get(field.Default("id"))?.Value();

        public static T GetValue<T>(this IDictionary<string, string> d, string key) =>
            d.Get(key) is string v ? (T)D.Delegate.ChangeType(v, typeof(T)) : default;

        public static Dictionary<string, string> Clone(this Dictionary<string, string> d) =>
            d == null ? null : new Dictionary<string, string>(d);

        public static bool DictionaryEquals(this IDictionary<string, string> d, IDictionary<string, string> other) =>
            d == other || d != null && other != null && d.Count == other.Count && d.All(kv => other.Get2(kv.Key) == kv.Value);

        public static Dictionary<string, T> ToDic<T>(this IDictionary<string, string> d) =>
            d?.ToDictionary(kv => kv.Key, kv => (T)D.Delegate.ChangeType(kv.Value, typeof(T)));

        /// <summary>Values holding JSON objects are also given as "key.sub" entries, level by level.</summary>
        public static Dictionary<string, string> MakeUpLevel(this Dictionary<string, string> d)
        {
            if (d == null) return null;
            // The copy keeps every original entry and only adds dotted keys, recursing level by
            // level. For example, {"a":"{\"b\":{\"c\":1}}"} adds a.b as {"c":1} and a.b.c as "1".
            var r = new Dictionary<string, string>(d);
            foreach (var kv in d.Where(kv => kv.Value.IsJson()))
                foreach (var sub in kv.Value.ToDictionary().MakeUpLevel())
                    r[kv.Key + "." + sub.Key] = sub.Value;
            return r;
        }

        public static List<Dictionary<string, string>> MakeUpLevel(this List<Dictionary<string, string>> list) =>
            list?.Select(d => d.MakeUpLevel()).ToList();

        /// <summary>Dotted keys and JSON values become nested objects, for posting as an object.</summary>
        public static Dictionary<string, object> ExpandData(this IDictionary<string, string> d)
        {
            var r = new Dictionary<string, object>();
            foreach (var kv in d ?? new Dictionary<string, string>())
            {
                var keys = kv.Key.Split('.');
                var cur = r;
                foreach (var k in keys.Take(keys.Length - 1))
                    cur = cur.Get2(k) as Dictionary<string, object> ?? (Dictionary<string, object>)(cur[k] = new Dictionary<string, object>());
                // Object or array text becomes a JToken so that it serializes as structure rather
                // than as a string. Text that fails to parse becomes null.
                cur[keys.Last()] = kv.Value.IsJson() || kv.Value.IsList() ? ParseJToken(kv.Value) : kv.Value;
            }
            return r;
        }

        /// <summary>Checks the value (or the field's value) against a check such as "x", "!=x", "&gt;3", "a,b" or "null".</summary>
        public static bool CheckData(this IDictionary<string, string> d, string value, string check, string field = null)
        {
            value ??= d.Get(field);
            // Format receives d only when d is a Dictionary<string,string>, otherwise null. A null
            // result becomes an empty check.
            check = D.Delegate.Format(check, d as Dictionary<string, string>) ?? "";
            if (check == "null") return value.IsNull();
            if (check == "!null") return !value.IsNull();
            if (check.StartsWith("!=")) return value != check.Substring(2);
            if (check.StartsWith(">") || check.StartsWith("<"))
            {
                // Example: >=3 trims to n = 3 and leaves op = >=. A value that fails
                // double.TryParse, or an operator other than the four listed (such as <>), makes
                // the check false.
                var n = check.TrimStart('>', '<', '=');
                if (!double.TryParse(value, out var a) || !double.TryParse(n, out var b)) return false;
                var op = check.Substring(0, check.Length - n.Length);
                return op switch { ">" => a > b, ">=" => a >= b, "<" => a < b, "<=" => a <= b, _ => false };
            }
            // Otherwise the check is a comma-separated list of allowed values. A null value is
            // compared as an empty string, so a check like a, with its trailing empty item accepts
            // it.
            return check.Split(',').Contains(value ?? "");
        }

        public static T Blend<T>(this T d, IDictionary<string, string> other, bool isNew) where T : class, IDictionary<string, string>, new() =>
            d.Blend(other, BlendMode.Default, isNew);

        public static T Blend<T>(this T d, object other, BlendMode mode = BlendMode.Default, bool isNew = false) where T : class, IDictionary<string, string>, new() =>
            d.Blend(other as IDictionary<string, string> ?? other.ToDictionary(), mode, isNew);

        /// <summary>Merges other into d (or into a copy when isNew or d is null); the mode says which keys take the new value.</summary>
        public static T Blend<T>(this T d, IDictionary<string, string> other, BlendMode mode = BlendMode.Default, bool isNew = false) where T : class, IDictionary<string, string>, new()
        {
            var r = d;
            // With isNew or a null d, the result is a fresh T holding d's entries, and d is left
            // unchanged. Otherwise d itself is modified and returned.
            if (isNew || d == null)
            {
                r = new T();
                foreach (var kv in d ?? new T()) r[kv.Key] = kv.Value;
            }
            if (other == null) return r;
            // other is snapshotted with ToList, so blending a dictionary into itself does not
            // change it while it is being enumerated.
            foreach (var kv in other.ToList())
                if (Takes(mode, r.TryGetValue(kv.Key, out var old), old, kv.Value)) r[kv.Key] = kv.Value;
            return r;
        }

        static bool Takes(BlendMode m, bool has, string old, string v)
        {
            // The first flag group present in m decides, in this order, so Left combined with
            // NotNull behaves as Left. With NullFill, a missing key or a null old value takes the
            // new value, but an empty string is kept. When none of the listed flags is set, every
            // key is overwritten.
            const BlendMode keepLeft = BlendMode.Complement | BlendMode.NotExists | BlendMode.KeepExisting | BlendMode.FirstKeyValue | BlendMode.Left;
            if ((m & keepLeft) != 0) return !has;
            if ((m & BlendMode.NullFill) != 0) return old == null;
            if ((m & (BlendMode.ComplementEmpty | BlendMode.ReplaceEmpty)) != 0) return old.IsNull();
            if ((m & BlendMode.OverwriteExisting) != 0) return has;
            if ((m & (BlendMode.NotNull | BlendMode.CopyByNotNull | BlendMode.ExcludeNull)) != 0) return v != null;
            if ((m & BlendMode.OverwriteNotEmpty) != 0) return !v.IsNull();
            return true;
        }
    }
}
