/*
 * Persists small settings and cached blobs under the app data folder. Properties live in one
 * in-memory dictionary that is loaded lazily from properties.json and written back whole after
 * every change. Each entry is a two-element array of value and group. Every property member takes
 * the lock L, and the async variants run the same locked code on the thread pool. Files and texts
 * are written straight to the files and texts subfolders without that lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WelretraCommon.Essentials
{
    /// <summary>Values kept on disk in the app data folder: properties (key, value, group) in properties.json, plus files and texts.</summary>
    public class Cache
    {
        static readonly object L = new object();
        static Dictionary<string, string[]> _props;

        /// <summary>
        /// Loads only once. A missing file, or one whose JSON is null, yields an empty dictionary.
        /// The getter has no lock of its own and relies on callers holding L.
        /// </summary>
        static Dictionary<string, string[]> Props
        {
            get
            {
                if (_props == null)
                {
                    var p = Common.DataPath(null, "properties.json");
                    _props = File.Exists(p) ? JsonConvert.DeserializeObject<Dictionary<string, string[]>>(File.ReadAllText(p)) : null;
                    _props ??= new Dictionary<string, string[]>();
                }
                return _props;
            }
        }

        static void Save() => File.WriteAllText(Common.DataPath(null, "properties.json"), JsonConvert.SerializeObject(Props));

        /// <summary>
        /// Each character that is invalid in a file name becomes '_', so a/b.txt is stored as
        /// a_b.txt, and different names can map to the same file.
        /// </summary>
        static string FilePath(string dir, string name) =>
            Common.DataPath(dir, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));

        public static string GetPropertie(string key, string def = null)
        {
            // A null or unknown key gives def. A stored null value comes back as null, not def.
            lock (L) return key != null && Props.TryGetValue(key, out var v) ? v[0] : def;
        }

        public static Task<string> GetPropertieAsync(string key, string def = null) => Task.Run(() => GetPropertie(key, def));

        /// <summary>type: the group the value belongs to (RemovePropertieTypeAsync removes a group).</summary>
        public static void SetPropertie(string key, string value, string type = null)
        {
            lock (L)
            {
                // Replaces any earlier value and group for the key, then rewrites the whole file.
                Props[key] = new[] { value, type };
                Save();
            }
        }

        public static Task SetPropertieAsync(string key, string value, string type = null) => Task.Run(() => SetPropertie(key, value, type));

        /// <summary>
        /// These are two separate locked writes, each with its own save, so another caller can run
        /// between them.
        /// </summary>
        public static Task SetPropertieAsync(string key1, string value1, string key2, string value2) =>
            Task.Run(() => { SetPropertie(key1, value1); SetPropertie(key2, value2); });

        public static Task RemovePropertieAsync(params string[] keys) => Task.Run(() =>
        {
            lock (L)
            {
                foreach (var k in keys) Props.Remove(k);
                Save();
            }
        });

        public static Task RemovePropertieTypeAsync(string type) => Task.Run(() =>
        {
            lock (L)
            {
                // Keys are gathered with ToList first, because removing from a Dictionary while
                // enumerating it throws. A null type removes the entries that were stored without
                // a group.
                foreach (var k in Props.Where(kv => kv.Value[1] == type).Select(kv => kv.Key).ToList()) Props.Remove(k);
                Save();
            }
        });

        /// <summary>Clears the cached groups (XamlCache, MenuCache, ...); the user's properties stay.</summary>
        public static void ClearPropertie()
        {
            lock (L)
            {
                // Only groups ending in Cache, matched case-sensitively, are removed. Entries with
                // no group stay.
                foreach (var k in Props.Where(kv => kv.Value[1]?.EndsWith("Cache") == true).Select(kv => kv.Key).ToList()) Props.Remove(k);
                Save();
            }
        }

        public static string SaveFile(string name, byte[] bytes)
        {
            var p = FilePath("files", name);
            File.WriteAllBytes(p, bytes);
            return p;
        }

        public static byte[] LoadFile(string name)
        {
            if (name.IsNull()) return null;
            var p = FilePath("files", name);
            return File.Exists(p) ? File.ReadAllBytes(p) : null;
        }

        public static string SaveText(string name, string text)
        {
            var p = FilePath("texts", name);
            File.WriteAllText(p, text);
            return p;
        }

        public static string LoadText(string name)
        {
            var p = FilePath("texts", name);
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
    }
}
