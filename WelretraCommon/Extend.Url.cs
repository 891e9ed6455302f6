/*
 * Parses and rebuilds url query strings. Query and Path split a url at its first '?', and a string
 * with '=' but no '?' counts as a bare query. GetUrlDictionary decodes the pairs. ParseUrlParams,
 * AddUrlParam and RemoveUrlParam all go through WithParams, which keeps chosen pairs exactly as
 * written and appends new pairs escaped by ToUrlParams.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelretraCommon
{
    public static partial class Extend
    {
        static string Query(string url) => url == null ? "" : url.Contains('?') ? url.Substring(url.IndexOf('?') + 1) : url.Contains('=') ? url : "";

        /// <summary>
        /// For "list?a=1", Query gives "a=1" and Path gives "list". For "a=1&amp;b=2", Query is the
        /// whole string and Path is empty.
        /// </summary>
        static string Path(string url) => url == null ? null : url.Contains('?') ? url.Substring(0, url.IndexOf('?')) : url.Contains('=') ? "" : url;

        static string Key(string pair) => Uri.UnescapeDataString(pair.Split('=')[0]);

        /// <summary>The query pairs of a url (or of a bare "a=1&amp;b=2"); seps replace '&amp;' as pair separators.</summary>
        public static Dictionary<string, string> GetUrlDictionary(this string url, params char[] seps)
        {
            var d = new Dictionary<string, string>();
            foreach (var pair in Query(url).Split(seps?.Length > 0 ? seps : new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                // A pair without '=' or with an empty key (i == 0) is dropped, and a later
                // duplicate key overwrites an earlier one; '+' becomes a space only in values, not
                // in keys.
                if (i > 0) d[Key(pair)] = Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
            }
            return d;
        }

        public static List<string> GetUrlParams(this string url) =>
            url.GetUrlDictionary().SelectMany(kv => new[] { kv.Key, kv.Value }).ToList();

        public static string ToUrlParams(this IDictionary<string, string> d) =>
            string.Join("&", d.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? "")));

        public static string ToUrlParams(this string[] kv)
        {
            var d = new Dictionary<string, string>();
            // A trailing key without a value is ignored, so {"a","1","b"} gives "a=1"; a repeated
            // key keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
            return d.ToUrlParams();
        }

        /// <summary>Rebuilds the url from its kept pairs (left as written, so sign tokens survive) and the new data.</summary>
        static string WithParams(string url, Func<string, bool> keep, IDictionary<string, string> add)
        {
            var pairs = Query(url).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Where(p => keep(Key(p))).ToList();
            // New pairs join as one escaped chunk after the kept ones, so a replaced key moves to
            // the end: AddUrlParam("p?a=1&b=2", "a", "3") gives "p?b=2&a=3".
            if (add.Count > 0) pairs.Add(add.ToUrlParams());
            return pairs.Count == 0 ? Path(url) : Path(url) + "?" + string.Join("&", pairs);
        }

        /// <summary>Adds the data entries the url lacks as url parameters; isReplace also overwrites those it has.</summary>
        public static string ParseUrlParams(this string url, IDictionary<string, string> data, bool isReplace = false)
        {
            if (data.IsNull()) return url;
            var has = url.GetUrlDictionary();
            // Null values are never added. Without isReplace, a key the url already has keeps its
            // value; with it, the keep filter drops the url's pair and the new one is appended.
            var add = data.Where(kv => kv.Value != null && (isReplace || !has.ContainsKey(kv.Key))).ToDictionary(kv => kv.Key, kv => kv.Value);
            return WithParams(url, k => !add.ContainsKey(k), add);
        }

        public static string AddUrlParam(this string url, string key, string value) =>
            WithParams(url, k => k != key, new Dictionary<string, string> { [key] = value });

        public static string RemoveUrlParam(this string url, string key) =>
            WithParams(url, k => k != key, new Dictionary<string, string>());
    }
}
