/*
 * Shared helpers for data paths, log files, delayed and polled callbacks, AES string encryption,
 * value conversion, distances and bindable properties. DataPath underlies both the log folder and
 * Cache's storage, and it creates the needed folder before returning. WriteError and WriteLine
 * both end in Append, which prints to the console and appends to a per-day file. Paths and
 * main-thread dispatch come from D.Delegate when it is set, with local fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace WelretraCommon.Essentials
{
    public class Common
    {
        static readonly object LogLock = new object();

        public static bool IsOnline = true;
        public static bool IsDebug;
        public static Dictionary<PathType, string> Paths = new Dictionary<PathType, string>();
        /// <summary>Named hooks; "JsLogError" receives every error written.</summary>
        public static Dictionary<string, Action<object>> Actions = new Dictionary<string, Action<object>>();
        public static ApiRequest Request { get => Api.Request; set => Api.Request = value; }

        /// <summary>A path in the app data folder (D.Delegate.FilePath, else LocalApplicationData); its folder exists.</summary>
        internal static string DataPath(string dir = null, string file = null)
        {
            // Example: with no path from D.Delegate, DataPath("files", "a.bin") gives
            // LocalApplicationData/files/a.bin and creates the files folder. With no file, the
            // path itself is created as a folder.
            var p = D.Delegate?.FilePath(dir, file);
            if (p.IsNull())
                p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), dir ?? "", file ?? "");
            Directory.CreateDirectory(file == null ? p : Path.GetDirectoryName(p));
            return p;
        }

        static void Append(string prefix, string text)
        {
            Console.WriteLine(text);
            try
            {
                // An entry in Paths for PathType.Error overrides DataPath("error"). The file name
                // is the prefix plus the day as yyyyMMdd, so each prefix gets one file per day.
                var dir = Paths.TryGetValue(PathType.Error, out var d) && !d.IsNull() ? d : DataPath("error");
                Directory.CreateDirectory(dir);
                // The lock serializes appends within this process. Exceptions from the write are
                // caught and only printed, so they do not reach the caller.
                lock (LogLock)
                    File.AppendAllText(Path.Combine(dir, $"{prefix}{DateTime.Now:yyyyMMdd}.txt"), $"[{DateTime.Now:HH:mm:ss}] {text}{Environment.NewLine}");
            }
            catch (Exception e) { Console.WriteLine(e); }
        }

        /// <summary>Writes an exception or message to the day's error file.</summary>
        public static void WriteError(object error)
        {
            if (error == null) return;
            var text = error is AggregateException ae ? ae.Flatten().ToString() : error.ToString();
            Append("", text);
            // Exceptions from the hook are swallowed, so a failing hook cannot break error
            // logging.
            if (Actions.TryGetValue("JsLogError", out var a))
                try { a?.Invoke(text); } catch { }
        }

        public static void WriteLine(object msg, object data = null) =>
            Append("log_", msg + (data == null || data is bool ? "" : " " + data.Serialize()));

        /// <summary>Runs the action on the main thread after ms milliseconds.</summary>
        public static void Delay(Action act, int ms) => Task.Delay(ms).ContinueWith(_ => (D.Delegate?.InvokeOnMainThread ?? (a => a()))(() =>
        {
            // When D.Delegate or its InvokeOnMainThread is null, the action runs inline on the
            // continuation's thread. Exceptions go to WriteError because the discarded
            // continuation task is never observed.
            try { act(); } catch (Exception e) { WriteError(e); }
        }));

        /// <summary>Waits while check() holds, at most count times ms; then runs then once the wait succeeded.</summary>
        public static async Task DelayCount(Func<bool> check, int count = 10, int ms = 100, Action then = null)
        {
            // check runs before each wait, and count-- happens only while check holds. Trace with
            // count = 2: two waits, then a third check. then runs only if that third check
            // returned false.
            bool waiting;
            while ((waiting = check()) && count-- > 0) await Task.Delay(ms);
            if (!waiting) then?.Invoke();
        }

        static byte[] Key(string key)
        {
            using var h = SHA256.Create();
            // SHA-256 turns any key into the 32 bytes that AES-256 needs. A null key is hashed as
            // an empty string.
            return h.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
        }

        /// <summary>AES-256 with the SHA-256 of the key; base64 of IV + cipher text.</summary>
        public static string Encrypt(string text, string key)
        {
            if (text == null) return null;
            using var aes = Aes.Create();
            aes.Key = Key(key);
            // A fresh random IV on each call makes equal texts encrypt differently. The IV is
            // prefixed to the cipher text as 16 bytes so Decrypt can recover it.
            aes.GenerateIV();
            using var enc = aes.CreateEncryptor();
            var b = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(aes.IV.Concat(enc.TransformFinalBlock(b, 0, b.Length)).ToArray());
        }

        public static string Decrypt(string text, string key)
        {
            if (text.IsNull()) return text;
            var all = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = Key(key);
            // Expects the layout Encrypt produces, a 16-byte IV followed by cipher text, and the
            // same key.
            aes.IV = all.Take(16).ToArray();
            using var dec = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
        }

        public static object ChangeType(object value, Type type)
        {
            // The order matters: a value already of the target type passes through, Nullable<T> is
            // unwrapped, and an empty string becomes null for any non-string type. For example,
            // ChangeType("7", typeof(int?)) unwraps to int and returns 7 using the invariant
            // culture. Enum names are matched ignoring case.
            if (value == null || type.IsInstanceOfType(value)) return value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value is string s && s.Length == 0 && type != typeof(string)) return null;
            if (type.IsEnum) return Enum.Parse(type, value.ToString(), true);
            if (type == typeof(Guid)) return Guid.Parse(value.ToString());
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>Great-circle distance in metres.</summary>
        public static double GetDistance(double lat1, double lng1, double lat2, double lng2)
        {
            double r(double d) => d * Math.PI / 180;
            var a = Math.Pow(Math.Sin(r(lat2 - lat1) / 2), 2) + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Pow(Math.Sin(r(lng2 - lng1) / 2), 2);
            // Uses the haversine formula with an earth radius of 6,371,000 m, so one degree of
            // latitude comes to about 111,195 m.
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>A bindable property whose changes are copied onto the CLR property of the same name; a default of another type is dropped.</summary>
        public static BindableProperty BindableProperty(string propertyName, Type returnType, Type declaringType, object defaultValue, BindingMode bindingMode) =>
            Xamarin.Forms.BindableProperty.Create(propertyName, returnType, declaringType, returnType.IsInstanceOfType(defaultValue) ? defaultValue : null, bindingMode, null,
                (b, o, n) => b.GetType().GetProperty(propertyName)?.SetValue(b, n));
    }
}
