/*
 * Turns a string into an ApiFile for one server file or a group of files. Parse and ParseAsync
 * send a number or guid to the file query and read the JSON reply, through a static per-id cache
 * when IsUseCache is on. Any other string is read as JSON or as a single url or path. FromJson
 * unwraps a success/result envelope, builds each file with One, and fills the group's empty fields
 * from its first file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WelretraCommon.Essentials;

namespace WelretraCommon
{
    /// <summary>
    /// A server file or file group: file/file/get?id= answers {id, files:[{id, fileName, url}]}.
    /// Id, Url and FileName of a group are those of the group id and of its first file.
    /// </summary>
    public class ApiFile
    {
        /// <summary>
        /// Shared by all callers; every read and write locks on it.
        /// </summary>
        static readonly Dictionary<string, ApiFile> Cached = new Dictionary<string, ApiFile>();
        static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };

        /// <summary>Keeps files fetched by id for the rest of the run.</summary>
        public static bool IsUseCache { get; set; }

        public string Id { get; set; }
        public string Url { get; set; }
        /// <summary>The url as the server gave it.</summary>
        public string OrgUrl { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public byte[] Bytes { get; set; }
        public Stream Stream { get; set; }
        public List<ApiFile> Files { get; set; } = new List<ApiFile>();
        public bool IsSuccess { get; set; } = true;
        public bool IsImage => ImageExts.Contains(System.IO.Path.GetExtension(FileName ?? Url ?? "").ToLower());
        /// <summary>
        /// A null or empty Url is not local; any Url without "://", such as a plain path, is.
        /// </summary>
        public bool IsLocalFile => !Url.IsNull() && !Url.Contains("://");

        /// <summary>value: a file (group) id (a number or guid), a reply or file JSON, a JSON list of urls, or a url/path.</summary>
        public static ApiFile Parse(string value, object sender = null) =>
            IsId(value) ? FromCache(value) ?? Keep(value, FromJson(Api.Request.Get(Query(value)))) : FromValue(value);

        public static async Task<ApiFile> ParseAsync(string value, object sender = null) =>
            IsId(value) ? FromCache(value) ?? Keep(value, FromJson(await Api.Request.GetAsync(Query(value)))) : FromValue(value);

        /// <summary>
        /// "42" or a guid counts as an id; "a.jpg" or JSON goes to FromValue.
        /// </summary>
        static bool IsId(string v) => long.TryParse(v, out _) || Guid.TryParse(v, out _);

        static string Query(string id) => "file/file/get?id=" + Uri.EscapeDataString(id);

        static ApiFile FromCache(string id)
        {
            // Returns null while caching is off, so every id is fetched again.
            lock (Cached) return IsUseCache && Cached.TryGetValue(id, out var f) ? f : null;
        }

        static ApiFile Keep(string id, ApiFile f)
        {
            // Failed results are never stored, so a later Parse of the same id asks the server
            // again.
            if (IsUseCache && f.IsSuccess) lock (Cached) Cached[id] = f;
            return f;
        }

        static ApiFile FromValue(string v)
        {
            if (v.IsNull()) return new ApiFile { IsSuccess = false };
            if (v.IsJson() || v.IsList()) return FromJson(v);
            // FileName ignores the query, e.g. "/img/a.png?v=2" gives "a.png"; FilePath is set
            // only for values without "://".
            var f = new ApiFile { Url = v, OrgUrl = v, FilePath = v.Contains("://") ? null : v, FileName = System.IO.Path.GetFileName(v.Split('?')[0]) };
            // The single file also appears in Files, so callers can always walk Files.
            f.Files.Add(f.Copy());
            return f;
        }

        static ApiFile FromJson(string json)
        {
            JToken t;
            // Malformed JSON gives a failed result instead of throwing.
            try { t = JToken.Parse(json); }
            catch { return new ApiFile { IsSuccess = false }; }
            if (t is JObject e && (e.ContainsKey("success") || e.ContainsKey("result")))
            {
                // Only an explicit boolean false fails; otherwise the result part replaces the
                // whole reply.
                if (e["success"]?.Type == JTokenType.Boolean && !(bool)e["success"]) return new ApiFile { IsSuccess = false };
                t = e["result"];
            }
            var f = t is JObject o ? One(o) : new ApiFile();
            // The list may be the token itself or the object's "files"; items that are not objects
            // are read as urls or paths.
            var files = t is JArray a ? a : (t as JObject)?["files"] as JArray;
            if (files != null)
                f.Files = files.Select(x => x is JObject xo ? One(xo) : FromValue(x.Value())).ToList();
            else if (t is JObject && !f.Url.IsNull())
                f.Files.Add(f.Copy());
            var first = f.Files.FirstOrDefault();
            f.Id ??= first?.Id;
            f.Url ??= first?.Url;
            f.OrgUrl ??= first?.OrgUrl;
            f.FileName ??= first?.FileName;
            f.FilePath ??= first?.FilePath;
            // A group with no files still succeeds when it has an id.
            f.IsSuccess = f.Files.Count > 0 || !f.Id.IsNull();
            return f;
        }

        /// <summary>A server url "/x" is put under the site root; a file without url is fetched with file/file/download?id=.</summary>
        static ApiFile One(JObject o)
        {
            // Keys match in any case, so "ID" or "Url" are read too.
            string v(string k) => o.Properties().FirstOrDefault(p => p.Name.Equals(k, StringComparison.OrdinalIgnoreCase))?.Value.Value();
            var f = new ApiFile { Id = v("id"), OrgUrl = v("url"), FileName = v("fileName") ?? v("name"), FilePath = v("filePath") };
            // Without a url, a download address is built only when both name and id exist; "/x"
            // goes under the root; an absolute url is kept; a relative one goes through
            // ApiRequest.Full.
            f.Url = f.OrgUrl.IsNull() ? (f.FileName.IsNull() || f.Id.IsNull() ? null : ApiRequest.Full("file/file/download?id=" + f.Id))
                : f.OrgUrl.StartsWith("/") ? ApiRequest.ApiRootUrl + f.OrgUrl
                : f.OrgUrl.Contains("://") ? f.OrgUrl : ApiRequest.Full(f.OrgUrl);
            return f;
        }

        /// <summary>
        /// Stream and Files are not copied, so an entry in Files has no nested files.
        /// </summary>
        ApiFile Copy() => new ApiFile { Id = Id, Url = Url, OrgUrl = OrgUrl, FileName = FileName, FilePath = FilePath, Bytes = Bytes };
    }
}
