/*
 * General helpers for strings, objects and dates: IsNull emptiness checks that many helpers build
 * on, yes/no word parsing, sign-token detection and rewriting (field#type inside @@…@@ or braces),
 * api-path classification, and forwards to Essentials.Common for encryption and logging. IsSign,
 * HasSignWithoutSession and SignParse all use SignPattern, so they agree on what a token is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelretraCommon
{
    public static partial class Extend
    {
        internal const string SignPattern = @"(@@|{)[^@\{\}]*?#\w+(@@|})";

        /// <summary>
        /// Strings are caught before the IEnumerable case. Any other sequence that is not an
        /// ICollection is probed by starting its enumeration, which runs a lazy query's first step.
        /// </summary>
        public static bool IsNull(this object o) => o switch
        {
            null => true,
            string s => s.Length == 0,
            ICollection c => c.Count == 0,
            IEnumerable e => !e.GetEnumerator().MoveNext(),
            // An enum left at its first member is unset (a template setting without its ControlType).
            Enum en => Convert.ToInt64(en) == 0,
            _ => false,
        };

        public static bool IsNotNull(this string s) => !s.IsNull();

        /// <summary>Whether a server reply (JSON text) reports success.</summary>
        public static bool CheckResult(this string json) => ApiDatas.CheckResult(json);

        public static bool Not(this bool b) => !b;

        public static void If<T>(this object o, Action<T> action)
        {
            if (o is T t) action(t);
        }

        /// <summary>
        /// A null receiver skips func and gives default(R).
        /// </summary>
        public static R To<T, R>(this T o, Func<T, R> func) => o == null ? default : func(o);

        public static void To<T>(this T o, Action<T> action)
        {
            if (o != null) action(o);
        }

        public static string Default(this string s, string def) => s.IsNull() ? def : s;

        public static string Default(this string s, Func<string> def) => s.IsNull() ? def() : s;

        /// <summary>
        /// Case and surrounding spaces are ignored; a word in neither list, such as "maybe", is
        /// neither IsTrue nor IsFalse.
        /// </summary>
        public static bool IsTrue(this string s) =>
            s != null && new[] { "true", "1", "y", "yes", "on" }.Contains(s.Trim().ToLower());

        /// <summary>Set and not a false word: null, empty and "false"/"0"/"n" are not truly.</summary>
        public static bool IsTruly(this object o) => !o.IsNull() && !(o is string s && s.IsFalse());

        public static bool IsFalse(this string s) =>
            s != null && new[] { "false", "0", "n", "no", "off" }.Contains(s.Trim().ToLower());

        /// <summary>
        /// Two strings are equal when identical or when both read as true or both as false words:
        /// "Y" and "1" match, while null and "no" do not.
        /// </summary>
        public static bool BoolEquals(this string s, string other) =>
            s == other || s.IsTrue() && other.IsTrue() || s.IsFalse() && other.IsFalse();

        public static bool IsUrl(this string s) =>
            s != null && Regex.IsMatch(s.Trim(), "^https?://", RegexOptions.IgnoreCase);

        public static bool IsSign(this string s) => s != null && Regex.IsMatch(s, SignPattern);

        public static bool HasSignWithoutSession(this string s) =>
            s != null && Regex.Matches(s, SignPattern).Cast<Match>().Any(m => m.Value.Trim('@', '{', '}').Split('#').Last() != "s");

        /// <summary>Brace tokens {f#s}, bare url values a=f#s and bare texts f#s/g#s become @@f#s@@; with isSession the session tokens (#s) are filled in at once.</summary>
        public static string SignParse(this string s, bool isSession = true)
        {
            if (s.IsNull()) return s;
            // This step wraps bare tokens that start the string or follow '=' or '/' and end at
            // '&', '/' or the end, so "x?a=f#s" becomes "x?a=@@f#s@@".
            s = Regex.Replace(s, @"(?<=^|[=/])([A-Za-z_][\w.]*#\w+)(?=[&/]|$)", "@@$1@@");
            return Regex.Replace(s, SignPattern, m =>
            {
                var token = "@@" + m.Value.Trim('@', '{', '}') + "@@";
                // Every matched token, braced or already in @@, is rewritten as @@field#type@@; a
                // session token is then resolved by D.Delegate.Format with no data.
                return isSession && token.EndsWith("#s@@") ? D.Delegate.Format(token, null) : token;
            });
        }

        public static bool IsPaging(this string api)
        {
            var path = api?.Split('?')[0].TrimEnd('/');
            // Only the last path segment counts, after the query and any trailing '/' are removed:
            // "a/getListByUser?x=1" and "a/page/" are paging, "a/getOne" is not.
            return path != null && Regex.IsMatch(path.Split('/').Last(), "(getList|page)", RegexOptions.IgnoreCase);
        }

        /// <summary>An api that reads one record: its last path segment starts with "get" but is no list or page.</summary>
        public static bool IsDataApi(this string api)
        {
            var last = api?.Split('?')[0].TrimEnd('/').Split('/').Last();
            // "getUser" passes, while "getList", "getAll" and "getPage" fail, and so do longer
            // names starting with them, such as "getAllUsers".
            return !last.IsNull() && Regex.IsMatch(last, "^get(?!List|All|Page)", RegexOptions.IgnoreCase);
        }

        public static string[] Split(this string s, string separator) => s.Split(new[] { separator }, StringSplitOptions.None);

        /// <summary>
        /// Returns the earliest ordinal position of any value, or -1 when none occurs; for "a-b_c"
        /// and {"_", "-"} it returns 1.
        /// </summary>
        public static int IndexOfAny(this string s, string[] values) =>
            values.Select(v => s.IndexOf(v, StringComparison.Ordinal)).Where(i => i >= 0).DefaultIfEmpty(-1).Min();

        public static string ReplaceAll(this string s, string oldValue, string newValue) =>
            s?.Replace(oldValue, newValue ?? "");

        public static string Name(this string s, string field = null)
        {
            // A JSON object, or the first record of a list through ConvertList().One(), is read as
            // a record; any other string is returned as it stands.
            var d = s.IsJson() ? s.ToDictionary() : s.IsList() ? s.ConvertList().One() : null;
            return d == null ? s : d.Get(field.Default("name")) ?? d.Get("text") ?? s;
        }

        public static string Value(this string s, string field = null)
        {
            var d = s.IsJson() ? s.ToDictionary() : s.IsList() ? s.ConvertList().One() : null;
            // Unlike Name, a parsed record that has neither the field nor "id" gives null, not the
            // input string.
            return d == null ? s : d.Get(field.Default("value")) ?? d.Get("id");
        }

        public static string Encrypt(this string s, string key = "ENCRYPTION_KEY_PLACEHOLDER") =>
            Essentials.Common.Encrypt(s, key);

        /// <summary>
        /// Parses with the current culture; null or unparsable text gives null instead of throwing.
        /// </summary>
        public static DateTime? ToDateTime(this string s) =>
            DateTime.TryParse(s, out var d) ? d : (DateTime?)null;

        public static DateTime StartDay(this DateTime d) => d.Date;

        /// <summary>
        /// Gives the last whole second of the same day, so 10:30 gives 23:59:59; fractions within
        /// that last second fall outside the range.
        /// </summary>
        public static DateTime EndDay(this DateTime d) => d.Date.AddDays(1).AddSeconds(-1);

        /// <summary>
        /// The UTC form converts first and adds milliseconds and 'Z'; the other form keeps the
        /// value's own clock, with no offset or milliseconds.
        /// </summary>
        public static string ToUtcString(this DateTime d, bool isUtc = false) => isUtc
            ? d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'")
            : d.ToString("yyyy-MM-dd'T'HH:mm:ss");

        public static void WriteError(this Exception e) => Essentials.Common.WriteError(e);

        public static void WriteLine(this Exception e) => Essentials.Common.WriteLine(e);

        public static void WriteLine(this string s) => Essentials.Common.WriteLine(s);
    }
}
