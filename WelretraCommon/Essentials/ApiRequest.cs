/*
 * Sends the app's REST calls through one shared HttpClient and returns reply text for
 * ApiDatas.Parse to read. Every public call funnels into SendAsync or GetBytesAsync, which both
 * rely on Send for retries; the synchronous forms block on the async ones through Sync. SendAsync
 * expands urls written as JSON and puts the data in the query string or a JSON body. It then makes
 * the url absolute, lets RequestDelegate answer first, and serves or stores GET replies in
 * CacheDatas. Token, TokenMap, the cache and the retry settings are static and shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelretraCommon.AgentModels;

namespace WelretraCommon.Essentials
{
    /// <summary>REST client of the back end: relative urls go under ApiServerUrl, replies are {"result","error","success"}.</summary>
    public class ApiRequest
    {
        /// <summary>
        /// A single client serves every instance; its own timeout is switched off so that the
        /// per-attempt cancellation in Send, set from Timeout, is the only limit.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        /// <summary>
        /// _server starts empty, so Full leaves relative urls relative until ApiServerUrl is set;
        /// _verifyKey holds the key of the captcha requested last.
        /// </summary>
        static string _server = "", _host, _verifyKey;

        public static string Token { get; set; }
        public static string ApiServerUrl { get => _server; set => _server = value.IsNull() || value.EndsWith("/") ? value : value + "/"; }
        public static string ApiRootUrl => Uri.TryCreate(ApiServerUrl, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Authority) : null;
        public static string ApiBaseUrl => ApiRootUrl + "/";
        /// <summary>The server's host as an XML name: the key of the host's element in the settings documents.</summary>
        public static string Host
        {
            // A value assigned through the setter wins; otherwise the host is encoded with
            // XmlConvert so it can serve as an element name, and "Default" is used when the server
            // url does not parse.
            get => _host ?? (Uri.TryCreate(ApiServerUrl, UriKind.Absolute, out var u) ? System.Xml.XmlConvert.EncodeLocalName(u.Host) : "Default");
            set => _host = value;
        }
        /// <summary>Token per url; a null value sends that url without one.</summary>
        public static Dictionary<string, string> TokenMap { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Keys are full urls including the query string, so the same path with other parameters is
        /// a separate entry.
        /// </summary>
        public static Dictionary<string, string> CacheDatas { get; } = new Dictionary<string, string>();
        public static bool IsUseCache { get; set; }
        public static bool IsOffLine { get; set; }
        public static bool IsRemote { get; set; }
        public static bool IsApiRequestClient { get; set; }
        public static string AppMode { get; set; } = "1";
        /// <summary>
        /// Send makes the first attempt plus up to Retry further ones, 11 in all by default,
        /// waiting RetryTime milliseconds between them.
        /// </summary>
        public static int Retry { get; set; } = 10;
        public static int RetryTime { get; set; } = 500;
        /// <summary>
        /// Milliseconds allowed per attempt, 300000 being five minutes; each retry gets a fresh
        /// allowance.
        /// </summary>
        public static int Timeout { get; set; } = 300000;
        /// <summary>Called before every request; a non-null result is the reply (offline mode).</summary>
        public static Func<ApiRequestSetting, object> RequestDelegate { get; set; }
        public static ApiRequest Request { get => Api.Request; set => Api.Request = value; }

        /// <summary>A new captcha image; the next SetToken sends its key.</summary>
        public static Task<Stream> VerifyCode => Api.Request.RequestStreamAsync("auth/oauth/verifyCode?key=" + (_verifyKey = Guid.NewGuid().ToString("N")));

        /// <summary>
        /// Sends the key of the captcha fetched most recently through VerifyCode; the key is null
        /// if none was fetched.
        /// </summary>
        public static Task<ApiDatas> SetToken(string userName, string password, string verifyCode) =>
            Login("auth/oauth/token", new { userName, password, verifyCode, verifyKey = _verifyKey });

        public static Task<ApiDatas> SetTokenQrcode(string userId, string hashCode) => Login("auth/oauth/qrcodeToken", new { userId, hashCode });

        public static Task<ApiDatas> RefreshToken(string refreshToken, string companyId = null) => Login("auth/oauth/refreshToken", new { refreshToken, companyId });

        static async Task<ApiDatas> Login(string url, object data)
        {
            // isObject is true, so the anonymous object is serialized with its own property names
            // rather than through ToDictionary.
            var ad = ApiDatas.Parse(await new ApiRequest().SendAsync(url, ApiMethod.POST, data, true, null));
            // Token changes only on success; a successful reply whose first row has no token sets
            // it to null.
            if (ad.IsSuccess) Token = ad.Data?.Get("token");
            return ad;
        }

        /// <summary>
        /// The cache is locked on every access because requests may run at the same time.
        /// </summary>
        public static void ClearCache() { lock (CacheDatas) CacheDatas.Clear(); }

        public static void RemoveCache(string url)
        {
            // Matching is by prefix on the full url, so removing "x/list" also drops
            // "x/list?page=2".
            url = Full(url);
            lock (CacheDatas)
                foreach (var k in CacheDatas.Keys.Where(k => k.StartsWith(url)).ToList()) CacheDatas.Remove(k);
        }

        /// <summary>
        /// Null and urls containing "://" pass through; otherwise leading slashes are dropped, so
        /// "/a/b" becomes ApiServerUrl + "a/b".
        /// </summary>
        public static string Full(string url) => url == null || url.Contains("://") ? url : ApiServerUrl + url.TrimStart('/');

        /// <summary>
        /// These virtual properties let a subclass change retries, caching, the token or logging
        /// for its own instances; by default they read the static settings.
        /// </summary>
        protected virtual int RetryCount => Retry;
        protected virtual bool UseCache => IsUseCache;
        protected virtual string BearerToken => Token;
        protected virtual bool WriteConsole => Common.IsDebug;

        #region send
        /// <summary>
        /// NONE is sent as GET, and POST, UPDATE, Append and any other member go as POST.
        /// </summary>
        static HttpMethod HttpMethodOf(ApiMethod m) => m switch
        {
            ApiMethod.GET or ApiMethod.NONE => HttpMethod.Get,
            ApiMethod.DELETE => HttpMethod.Delete,
            ApiMethod.PUT => HttpMethod.Put,
            ApiMethod.PATCH => new HttpMethod("PATCH"),
            _ => HttpMethod.Post,
        };

        /// <summary>
        /// An envelope with success false, which ApiDatas.Parse reports as a failure with msg as
        /// ErrorMsg and detail as ErrorDetail.
        /// </summary>
        static string ErrorJson(string msg, string detail) =>
            new JObject { ["success"] = false, ["result"] = null, ["error"] = new JObject { ["message"] = msg, ["detail"] = detail } }.ToString(Formatting.None);

        /// <summary>Sends with retries on network failure; the reply is read whole before returning.</summary>
        async Task<HttpResponseMessage> Send(string url, ApiMethod method, Func<HttpContent> body)
        {
            // The loop ends by returning a response, or when the last attempt's exception fails
            // the filter and escapes to the caller.
            for (int i = 0; ; i++)
            {
                try
                {
                    // A fresh message and fresh content are built for every attempt, because
                    // HttpClient will not send the same request message twice; this is why the
                    // body comes as a factory.
                    var req = new HttpRequestMessage(HttpMethodOf(method), url) { Content = body?.Invoke() };
                    // An entry for this exact full url overrides the bearer token, and an entry
                    // holding null sends the url with no Authorization header.
                    var token = TokenMap.TryGetValue(url, out var t) ? t : BearerToken;
                    if (!token.IsNull()) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // When the timeout elapses the send is cancelled with an exception, which
                    // counts as a failed attempt and is retried.
                    using var cts = new CancellationTokenSource(Timeout);
                    return await Http.SendAsync(req, cts.Token);
                }
                catch (Exception) when (i < RetryCount)
                {
                    // Only exceptions are retried; a reply with an error status returns at once.
                    await Task.Delay(RetryTime);
                }
            }
        }

        /// <summary>GET and DELETE send the data as url parameters, other methods as a JSON body (isObject: the object as it is).</summary>
        protected virtual async Task<string> SendAsync(string url, ApiMethod method, object data, bool isObject = false, Func<HttpContent> content = null)
        {
            if (method == ApiMethod.NONE) method = ApiMethod.GET;
            // A url written as JSON is first resolved by NestedApi, which may send requests of its
            // own.
            if (url.IsJson()) url = await NestedApi(url);
            var dict = data?.ToDictionary();
            bool inUrl = method == ApiMethod.GET || method == ApiMethod.DELETE;
            if (inUrl && dict != null) url = url.ParseUrlParams(dict, true);
            url = Full(url);
            try
            {
                // RequestDelegate receives the full url and the data, with body methods reported
                // as POST. A non-null result becomes the reply through ToString, and then nothing
                // is sent or cached.
                var r = RequestDelegate?.Invoke(new ApiRequestSetting { Api = url, Data = dict, Method = inUrl ? method : ApiMethod.POST });
                if (r != null) return r.ToString();
                bool cache = method == ApiMethod.GET && UseCache;
                // When caching is on, a cached reply answers a GET at once, without logging or
                // network use.
                if (cache) lock (CacheDatas) if (CacheDatas.TryGetValue(url, out var c)) return c;
                if (WriteConsole) Common.WriteLine(method + " " + url, inUrl ? null : data);
                // The body is null for GET and DELETE. Otherwise it is the original object when
                // isObject is set, else the dictionary, or "{}" when there is no data.
                string json = inUrl ? null : isObject ? JsonConvert.SerializeObject(data) : JsonConvert.SerializeObject(dict ?? new Dictionary<string, string>());
                // A content factory supplied by the caller, as uploads do, replaces the JSON body.
                using var res = await Send(url, method, content ?? (json == null ? null : () => new StringContent(json, Encoding.UTF8, "application/json")));
                var s = await res.Content.ReadAsStringAsync();
                // A failed status whose body is not JSON, such as a 404 with an HTML page, becomes
                // an envelope with message "404 Not Found" and the page as detail; JSON error
                // bodies pass through for Parse to read.
                if (!res.IsSuccessStatusCode && !s.IsJson())
                    return ErrorJson($"{(int)res.StatusCode} {res.ReasonPhrase}", s);
                // Only successful GET replies are cached, so an error is fetched again next time.
                if (cache && res.IsSuccessStatusCode) lock (CacheDatas) CacheDatas[url] = s;
                return s;
            }
            catch (Exception e)
            {
                // Failures inside the try, including the final exception from Send, are logged and
                // returned as an error envelope instead of being thrown.
                Common.WriteError(url + Environment.NewLine + e);
                return ErrorJson(e.Message, e.ToString());
            }
        }

        /// <summary>An api written as {params: {name: {value, field, api}}, api}: a param is its value, or else the field (its
        /// own name by default) of the first row its api (a url or the same form) answers; the api is formatted with them.</summary>
        async Task<string> NestedApi(string json)
        {
            // Example: {"params":{"id":{"api":"x/get","field":"code"}},"api":"..."} fetches x/get
            // and uses the first row's code as id. A given value skips the fetch, and field
            // defaults to the parameter's own name.
            var o = JObject.Parse(json);
            var values = new Dictionary<string, string>();
            foreach (var p in (o["params"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var v = p.Value["value"]?.ToString();
                // A nested api written as JSON goes back through GetListAsync and SendAsync, so
                // nesting can go several levels deep.
                if (v.IsNull() && p.Value["api"] is JToken api)
                    v = (await GetListAsync(api.Type == JTokenType.String ? (string)api : api.ToString(Formatting.None))).One()?.Get((p.Value["field"]?.ToString()).Default(p.Name));
                values[p.Name] = v;
            }
            // The collected values are applied through D.Delegate.Format, which by default returns
            // the text unchanged.
            return D.Delegate.Format(o["api"]?.ToString().SignParse(), values);
        }

        /// <summary>The raw bytes of a url, or null on failure.</summary>
        public virtual async Task<byte[]> GetBytesAsync(string url)
        {
            try
            {
                // Goes straight to Send, so RequestDelegate, the cache and the error envelope are
                // not involved; a failed status gives null.
                using var res = await Send(Full(url), ApiMethod.GET, null);
                return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
            }
            catch (Exception e)
            {
                Common.WriteError(url + Environment.NewLine + e);
                return null;
            }
        }

        /// <summary>kv: key/value pairs, or one object/dictionary; a leading ApiMethod (or its name) picks the method.</summary>
        static (ApiMethod?, object) Args(object[] kv)
        {
            // Examples: ("a", 1, "b", true) gives no method and {a: "1", b: "true"}; ("post", "a",
            // 1) gives POST and {a: "1"}; (ApiMethod.PUT, obj) gives PUT and obj itself.
            if (kv == null || kv.Length == 0) return (null, null);
            ApiMethod? m = null;
            if (kv[0] is ApiMethod am) m = am;
            else if (kv.Length % 2 == 1 && kv[0] is string s && !int.TryParse(s, out _) && Enum.TryParse(s, true, out ApiMethod pm)) m = pm;
            var rest = m == null ? kv : kv.Skip(1).ToArray();
            if (rest.Length == 0) return (m, null);
            // A single remaining item, whether an object or a dictionary, is passed on whole and
            // converted later by ToDictionary in SendAsync.
            if (rest.Length == 1) return (m, rest[0]);
            var d = new Dictionary<string, string>();
            // A trailing key with no value is dropped.
            for (int i = 0; i + 1 < rest.Length; i += 2)
                d[rest[i].ToString()] = rest[i + 1] is bool b ? (b ? "true" : "false") : rest[i + 1]?.ToString();
            return (m, d);
        }

        /// <summary>
        /// Task.Run moves the work off the caller's synchronization context, so blocking here does
        /// not wait on a context that the awaited code needs; the caller's thread stays blocked
        /// until the reply arrives.
        /// </summary>
        static T Sync<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

        /// <summary>"x/y/getAll?a=1" with action "get?id=5" gives "x/y/get?id=5".</summary>
        static string ToAction(string url, string action)
        {
            // The query is dropped and the last path segment replaced; a url with no slash, such
            // as "getAll", leaves only the action because LastIndexOf returns -1.
            var p = url.Split('?')[0].TrimEnd('/');
            return p.Substring(0, p.LastIndexOf('/') + 1) + action;
        }
        #endregion

        #region get
        public virtual Task<string> GetAsync(string url, params object[] kv)
        {
            var (m, d) = Args(kv);
            return SendAsync(url, m ?? ApiMethod.GET, d);
        }

        public virtual async Task<ApiDatas> GetAsync(string url, Dictionary<string, string> data) => ApiDatas.Parse(await SendAsync(url, ApiMethod.GET, data));

        /// <summary>One page (1-based) of a paged api.</summary>
        public virtual async Task<ApiDatas> GetAsync(string url, AgentRequest.Object<int> page) =>
            ApiDatas.Parse(await SendAsync(url, ApiMethod.GET, new Dictionary<string, string> { ["page"] = page.Value.ToString() }));

        /// <summary>The generic forms take a record whose values are T (objects keep their JSON types).</summary>
        public virtual Task<string> GetAsync<T>(string url, Dictionary<string, T> data, ApiMethod method = ApiMethod.GET) => SendAsync(url, method, data, typeof(T) != typeof(string));

        public virtual string Get(string url, params object[] kv) => Sync(() => GetAsync(url, kv));

        public virtual string Get<T>(string url, Dictionary<string, T> data) => Sync(() => GetAsync(url, data, ApiMethod.GET));

        public virtual async Task<ApiDatas> GetListAsync(string url, object data = null, ApiMethod method = ApiMethod.GET) => ApiDatas.Parse(await SendAsync(url, method, data));

        public virtual Task<ApiDatas> GetListAsync(string url, ApiMethod method) => GetListAsync(url, null, method);

        /// <summary>The rows of a named API, from its address.</summary>
        public virtual Task<ApiDatas> GetDataAsync(string url, ApiStructure api) => GetListAsync(url ?? api?.Structure);

        /// <summary>
        /// Only the arguments given are sent, so size 20 with no page sends size=20 alone.
        /// </summary>
        public virtual Task<ApiDatas> GetListAsync(string url, int? size, int? page)
        {
            var d = new Dictionary<string, string>();
            if (size != null) d["size"] = size.ToString();
            if (page != null) d["page"] = page.ToString();
            return GetListAsync(url, d);
        }

        public virtual ApiDatas GetList(string url, object data = null, ApiMethod method = ApiMethod.GET) => Sync(() => GetListAsync(url, data, method));

        /// <summary>
        /// A null or empty url or id returns null without a request; "x/y/getAll" with id "a b"
        /// asks "x/y/get?id=a%20b" and passes the rows through One.
        /// </summary>
        public virtual async Task<Dictionary<string, string>> GetDataByIdAsync(string url, string id) =>
            url.IsNull() || id.IsNull() ? null : (await GetListAsync(ToAction(url, "get?id=" + Uri.EscapeDataString(id)))).One();

        public virtual Task<Dictionary<string, string>> GetDataByIdAsync(string url, Dictionary<string, string> data) => GetDataByIdAsync(url, data?.Get("id"));

        /// <summary>
        /// The id is read as text from the typed record, and every value of the reply row is
        /// converted to T through Common.ChangeType.
        /// </summary>
        public virtual async Task<Dictionary<string, T>> GetDataByIdAsync<T>(string url, Dictionary<string, T> data) =>
            (await GetDataByIdAsync(url, data?.Get("id")?.ToString()))?.ToDictionary(kv => kv.Key, kv => (T)Common.ChangeType(kv.Value, typeof(T)));

        public virtual Dictionary<string, string> GetDataById(string url, string id) => Sync(() => GetDataByIdAsync(url, id));

        /// <summary>Whether the api answers in pages (getAll).</summary>
        public virtual bool IsPaging(string api) => !api.IsNull() && api.Split('?')[0].TrimEnd('/').EndsWith("getAll", StringComparison.OrdinalIgnoreCase);
        #endregion

        #region post
        public virtual Task<string> PostAsync(string url, params object[] kv)
        {
            var (m, d) = Args(kv);
            return SendAsync(url, m ?? ApiMethod.POST, d);
        }

        /// <summary>
        /// A method at the start of kv is still consumed by Args, but the explicit method is the
        /// one sent.
        /// </summary>
        public virtual Task<string> PostAsync(string url, ApiMethod method, params object[] kv) => SendAsync(url, method, Args(kv).Item2);

        public virtual Task<string> PostAsync<T>(string url, Dictionary<string, T> data) => PostAsync(url, ApiMethod.POST, data);

        public virtual Task<string> PostAsync<T>(string url, ApiMethod method, Dictionary<string, T> data) => SendAsync(url, method, data, typeof(T) != typeof(string));

        public virtual string Post(string url, params object[] kv) => Sync(() => PostAsync(url, kv));

        public virtual string Post(string url, ApiMethod method, params object[] kv) => Sync(() => PostAsync(url, method, kv));

        public virtual string Post<T>(string url, Dictionary<string, T> data) => Sync(() => PostAsync(url, ApiMethod.POST, data));

        public virtual string Post<T>(string url, ApiMethod method, Dictionary<string, T> data) => Sync(() => PostAsync(url, method, data));

        /// <summary>Posts the object as JSON as it is (nested values kept).</summary>
        public virtual Task<string> PostObjectAsync(string url, object data, ApiMethod method = ApiMethod.POST) => SendAsync(url, method, data, true);

        /// <summary>Posts the record to the api's "update" action.</summary>
        public virtual async Task<ApiDatas> UpdateAsync(string url, Dictionary<string, string> data) =>
            ApiDatas.Parse(await SendAsync(url.Split('?')[0].TrimEnd('/').EndsWith("update") ? url : ToAction(url, "update"), ApiMethod.POST, data));

        /// <summary>method: an ApiMethod name, GET when empty.</summary>
        public virtual string RequestUrl(string url, Dictionary<string, string> data, string method) =>
            Sync(() => SendAsync(url, method.IsNull() ? ApiMethod.GET : (ApiMethod)Enum.Parse(typeof(ApiMethod), method, true), data));
        #endregion

        #region files
        public virtual byte[] GetBytes(string url) => Sync(() => GetBytesAsync(url));

        public virtual async Task<Stream> RequestStreamAsync(string url)
        {
            var b = await GetBytesAsync(url);
            return b == null ? null : new MemoryStream(b);
        }

        public virtual Stream RequestStream(string url) => Sync(() => RequestStreamAsync(url));

        /// <summary>The content of a stored file by its id.</summary>
        public virtual byte[] DownLoad(string guid) => GetBytes("file/file/download?id=" + Uri.EscapeDataString(guid));

        public virtual byte[] DownLoadFromUrl(string url) => GetBytes(url);

        /// <summary>Uploads one local file as a new file group (multipart part "files").</summary>
        public virtual async Task<ApiFile> UploadFileAsync(string path)
        {
            // The whole file is read before sending; an unreadable path throws here, outside
            // SendAsync's error handling.
            var bytes = File.ReadAllBytes(path);
            // The factory builds new multipart content over the same bytes for each retry; with no
            // data, no JSON body is made.
            var s = await SendAsync("file/file/upload", ApiMethod.POST, null, false, () =>
                new MultipartFormDataContent { { new ByteArrayContent(bytes), "files", Path.GetFileName(path) } });
            return ApiFile.Parse(s);
        }
        #endregion
    }
}
