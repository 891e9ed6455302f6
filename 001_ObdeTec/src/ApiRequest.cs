/*
 * Extends a shared request base with app-level calls: unencrypted settings and Xaml, query URLs
 * built from program and page settings plus form data, dropdown options, single records, saving
 * and updating records, multipart file uploads with retries, auto-numbers, server time, push-token
 * registration and image resolution. Server address, token, HTTP calls and the response cache come
 * from base members such as ApiServerUrl, Token, GetAsync, GetList and RemoveCache. When
 * OffLine.IsOffLine is set, queries, uploads, saves and updates go to OffLine instead of the
 * network. Many methods catch exceptions, log them and return null, an empty object or a failed
 * ApiDatas instead of throwing, so callers must check what comes back.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System.Net;
using System.Xml.Linq;
using System.Text;
using Xamarin.Forms;
using ObdeTec.Models;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using Device = Xamarin.Forms.Device;

namespace ObdeTec
{
    /// <summary>
    /// Every member is virtual, so a subclass can replace any single step, such as URL building or
    /// sorting, without rewriting the whole flow.
    /// </summary>
    public class ApiRequest : WelretraCommon.Essentials.ApiRequest
    {
        /// <summary>
        /// 取得非加密的系統設定文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pars"></param>
        /// <returns></returns>
        public virtual async Task<SettingInfo> RequestSettingAsync(string url, params string[] pars)
        {
            // Starts empty so the catch block can log whatever response text arrived before
            // parsing failed.
            string dataJson = string.Empty;
            try
            {
                // GetXaml passes pars as a name followed by its value ("proId", name); the result
                // is appended as the query string.
                string data = pars.ToUrlParams();
                url = ApiServerUrl + url;
                // Picks the separator from what the URL already holds:
                // "pro/appSetting/getAll?type=Xaml" already has a "?", so the extra parameters are
                // joined with "&".
                url += url.Contains('?') ? "&" : "?";
                url += data;

                dataJson = await GetAsync(url);
                return SettingInfo.Parse(dataJson);
            }
            catch (Exception e)
            {
                Common.WriteLine(url + Environment.NewLine + dataJson + Environment.NewLine + e.ToString());
                // A failed request gives an empty SettingInfo, not null, so callers get an object
                // whose Setting is unset.
                return new SettingInfo();
            }
        }

        /// <summary>
        /// 取得非加密的系統設定文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="pars"></param>
        /// <returns></returns>
        public virtual SettingInfo RequestSetting(string url, params string[] pars)
        {
            string dataJson = string.Empty;
            try
            {
                string data = pars.ToUrlParams();
                url = ApiServerUrl + url;
                url += url.Contains('?') ? "&" : "?";
                url += data;

                // The TokenMap key is the final URL, so this entry can only be set after the URL
                // is fully built; per the existing comment it marks this request as needing no
                // token.
                TokenMap[url] = null; //不用token
                dataJson = Get(url);
                return SettingInfo.Parse(dataJson);
            }
            catch (Exception e)
            {
                Common.WriteLine(url + Environment.NewLine + dataJson + Environment.NewLine + e.ToString());
                return new SettingInfo();
            }
        }

        /// <summary>
        /// 取得非加密的Xaml設定文件
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public virtual string GetXaml(string name)
        {
            // Builds ApiServerUrl + "pro/appSetting/getAll?type=Xaml&" + the proId parameter, and
            // returns only the Setting text of the parsed result.
            SettingInfo setting = RequestSetting("pro/appSetting/getAll?type=Xaml", "proId", name);
            if (setting == null) return null;
            return setting.Setting;
        }

        /// <summary>
        /// 取得非加密的Xaml設定文件
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public virtual async Task<string> GetXamlAsync(string name)
        {
            // Async twin of GetXaml; RequestSettingAsync does not touch TokenMap, unlike the
            // synchronous path.
            SettingInfo setting = await RequestSettingAsync("pro/appSetting/getAll?type=Xaml", "proId", name);
            if (setting == null) return null;
            return setting.Setting;
        }


        /// <summary>
        /// 取得查詢Api Url
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="qd"></param>
        /// <returns></returns>
        public virtual string GetQueryUrl(ProgramSettings pro, string pageid = null, Dictionary<string, string> qd = null)
        {
            try
            {
                // The page is looked up by the given pageid, or by the program's current PageID
                // when none is passed.
                var ps = pro?.PageSettings.Get2(pageid ?? pro?.PageID);

                string api = ps?.ApiUrl;
                // No API URL configured for the page gives null, which QueryDatasAsync turns into
                // a failed ApiDatas.
                if (api.IsNull())
                    return null;

                if (qd == null)
                {
                    // When the caller gives no conditions, they are read from the query form and
                    // stored on the query page setting's Data so later calls see the same
                    // conditions.
                    qd = pro.GetFormDatas(PageIDType.Query);
                    if (!qd.IsNull())
                        pro.GetPageSetting(PageIDType.Query).Data = qd;
                }

                pro?.GetFields(PageIDType.Query).Each(f =>
                {
                    // Required fields still empty get "-1" so the API always receives a value for
                    // them; TabButton fields are left out.
                    if (f.ControlType != ControlType.TabButton && !f.IsAllowBlank && qd.Get(f.Field, null).IsNull())
                        qd[f.Field] = "-1";
                });

                // A positive page size is sent as "size" unless the caller already chose one.
                if (ps.PageSize > 0 && !qd.ContainsKey("size"))
                    qd["size"] = ps.PageSize.ToString();

                AddSorting(qd, ps.Fields.Values);

                // Placeholders in the template are filled from qd by StringFormat.Format, and
                // ParseUrlParams then works qd into the URL's query string.
                api = StringFormat.Format(api, qd).ParseUrlParams(qd);
                return api;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return null;
            }
        }

        /// <summary>
        /// 查詢資料異步（已經實現數據緩存）
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="pageid"></param>
        /// <param name="qd"></param>
        /// <param name="isClearCahce">一定發起請求（不使用緩存數據）</param>
        /// <returns></returns>
        public virtual async Task<ApiDatas> QueryDatasAsync(ProgramSettings pro, string pageid = null, Dictionary<string, string> qd = null, bool isClearCahce = false)
        {
            try
            {
                string url = GetQueryUrl(pro, pageid, qd);
                if (url.IsNull())
                    return new ApiDatas { IsSuccess = false };

                // A caller-supplied qd counts as a full query; a qd built from the form does not.
                bool isFullCache = qd != null;
                // With isClearCahce only this exact URL is dropped from the cache; otherwise, for
                // form-built queries, the path up to the last slash is passed, e.g.
                // "inv/item/getAll?size=20" gives "inv/item".
                if (isClearCahce)
                    RemoveCache(url);
                else if (!isFullCache)//請求全部資料時清除
                    RemoveCache(url.Substring(0, url.LastIndexOf("/")));

                // The offline check comes after cache clearing, so cache entries are removed even
                // when the data then comes from OffLine.
                if (OffLine.IsOffLine)
                    return await OffLine.GetQueryDatasAsync(url, pro, pageid);

                var str = await GetAsync(url);
                return ApiDatas.Parse(str);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return new ApiDatas { IsSuccess = false, ErrorDetail = ex.ToString() };
            }
        }


        /// <summary>
        /// 在無排序設定下，加入查詢欄位排序
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fields"></param>
        public virtual void AddSorting(Dictionary<string, string> data, IEnumerable<FieldSettings> fields)
        {
            // A "sorting" entry already in data wins; field settings only fill it in when it is
            // missing.
            if (!data.ContainsKey("sorting"))
            {
                var sortings = new List<string>();
                fields.Each(f =>
                {
                    // Only the exact values "Asc" and "Desc" count; for fields Name (Asc) and Date
                    // (Desc) the result is "Name asc,Date desc", in the order the fields are
                    // enumerated.
                    switch (f.Sorting)
                    {
                        case "Asc":
                            sortings.Add(f.Field + " asc");
                            break;
                        case "Desc":
                            sortings.Add(f.Field + " desc");
                            break;
                    }
                });

                if (sortings.Count > 0)
                    data["sorting"] = string.Join(",", sortings);
            }
        }


        public virtual Task<List<Dictionary<string, string>>> RequestApiAsync(ProgramSettings pro, string pageid = null, Dictionary<string, string> qd = null)
        {
            // An empty pageid falls back to the program's current page before delegating to the
            // PageSettings overload.
            if (pageid.IsNull()) pageid = pro.PageID;
            PageSettings p = pro.PageSettings.Get2(pageid);

            return RequestApiAsync(p, qd);
        }

        /// <summary>
        /// 取得Api資料
        /// </summary>
        /// <param name="p"></param>
        /// <param name="qd"></param>
        /// <returns></returns>
        public virtual async Task<List<Dictionary<string, string>>> RequestApiAsync(PageSettings p, Dictionary<string, string> qd = null)
        {
            // A null page or a page without ApiUrl yields null rather than an empty list.
            string api = p?.ApiUrl;
            if (api.IsNull()) return null;

            ProgramSettings pro = p.Parent;
            // qd may be replaced by a record fetched from a source API configured in the program's
            // Xaml before the template is filled.
            qd = MergeQueryData(p.PageID, qd, pro.Xaml);
            api = StringFormat.Format(api, qd);

            string str = await GetAsync(api);
            return ApiDatas.Parse(str).Datas;
        }

        /// <summary>
        /// 依照設定取得來源頁面資料
        /// </summary>
        /// <param name="pageid"></param>
        /// <param name="qd"></param>
        /// <param name="xaml"></param>
        /// <returns></returns>
        public virtual Dictionary<string, string> MergeQueryData(string pageid, Dictionary<string, string> qd, XamlSettings xaml = null)
        {
            if (xaml == null)
                xaml = Common.CurrentPro?.Xaml;

            // Reads the <Apis>/<pageid + "Query"> element of the Xaml; its text is an API template
            // whose placeholders are filled from the incoming qd.
            XElement xe = xaml?.Root?.Element("Apis")?.Element(pageid + "Query"); //以API最後的來源紀錄為主
            string apiSource = xe?.Value;
            if (!apiSource.IsNull())
            {
                // The source API is called synchronously through GetList.
                var sqd = GetList(StringFormat.Format(apiSource, qd));
                if (!sqd.IsNull())
                {
                    // Mode="Multiple" merges every returned row into one dictionary; otherwise the
                    // row at Index is used when Index parses and is below the row count, else the
                    // first row, e.g. Index="2" with two rows picks row 0.
                    if (xe.Attr("Mode") == "Multiple")
                        qd = sqd.MergeDictionary();
                    else
                    {
                        int index;
                        if (int.TryParse(xe.Attr("Index"), out index) && sqd.Count > index)
                            qd = sqd[index];
                        else
                            qd = sqd[0];
                    }
                }
            }

            // With no configured source or an empty result, the incoming qd is returned unchanged,
            // possibly null.
            return qd;
        }

        /// <summary>
        /// 取得下列式選單
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="value"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual async Task<List<Dictionary<string, string>>> GetFieldDatasAsync(FieldSettings fs, string value = null, Dictionary<string, string> data = null)
        {
            // Starts empty so a failure part way through returns the rows collected so far; only a
            // missing SqlScript returns null.
            var result = new List<Dictionary<string, string>>();
            try
            {
                string api = fs.SqlScript;
                if (api.IsNull()) return null;

                PageSettings p = fs.PageSetting;
                // Record data is taken from the page only when the caller passed none.
                if (data == null && p != null)
                {
                    data = p.ContentPage?.Data;
                    // Blended into a copy, so the record being opened is not overwritten by controls still empty.
                    data = data.Blend(fs.Parent.GetFormDatas(fs.PageID, true), BlendMode.Default, true);
                }

                // The SqlScript template's placeholders are filled from the record data before any
                // request.
                api = StringFormat.Format(api, data);

                // A given value narrows the request to that one option: the query string is
                // replaced by ValueField=value, e.g. "base/code/getAll?type=3" with ValueField
                // "id" and value 7 becomes "base/code/getAll?id=7".
                if (!value.IsNull())
                {
                    if (value.IsJson())
                        value = value.ToDictionary().Get(fs.ValueField, null);
                    int idx = api.IndexOf("?");
                    if (idx != -1) api = api.Substring(0, idx);
                    api = api + "?" + $"{fs.ValueField}={value}";
                }

                // The flag is set on this request object and is not reset afterwards, so it also
                // applies to later requests made through it.
                IsUseCache = true; //sql資料一定使用緩存，沒有使用者的判斷情況，使用者無法得知sql是否修改了！
                var list = await GetListAsync(api);
                if (list != null)
                {
                    foreach (var f in list)
                    {
                        string name = null;
                        string _value = null;
                        // A row may hold the option as JSON inside its fs.Field column; the value
                        // and display name found there take priority over the row's own columns.
                        string v = f.Get(fs.Field, null);
                        if (v != null && v.IsJson())
                        {
                            var nd = v.ToDictionary();
                            _value = nd.Get(fs.ValueField, null);
                            name = nd.GetName(fs.DisplayField);
                        }
                        if (_value == null)
                            _value = f.Get(fs.ValueField, null);
                        if (name == null)
                            name = f.GetName(fs.DisplayField);

                        // Rows without a value are dropped; kept rows are changed in place so
                        // ValueField and DisplayField always hold the value and a name, with "無內容"
                        // when no name exists.
                        if (!_value.IsNull())
                        {
                            f[fs.ValueField] = _value;
                            f[fs.DisplayField] = name ?? "無內容";
                            result.Add(f);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs page and field with the error so the failing dropdown can be found.
                Common.WriteError($"{fs.PageID} {fs.Field} {ex.ToString()}");
            }

            return result;
        }

        /// <summary>
        /// 取得資料（包含緩存）
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="pageid"></param>
        /// <param name="isClearCache"></param>
        /// <returns></returns>
        public virtual async Task<Dictionary<string, string>> GetData(ProgramSettings pro, Dictionary<string, string> data, string pageid = null, bool isClearCache = false)
        {
            // A null program falls back to Common.CurrentPro and a null pageid to its current
            // page.
            if (pro == null) pro = Common.CurrentPro;
            if (pageid == null) pageid = pro.PageID;

            PageSettings ps = pro.PageSettings.Get2(pageid);
            string url = null;
            if (ps != null)
            {
                url = ps.ApiUrl;
                // A "Show" page without its own API borrows the list page's ApiUrl.
                if (url.IsNull() && pageid == "Show")
                    url = Common.PageInfo.ListPage?.PageSetting?.ApiUrl;
            }

            if (url.IsNull()) return null;

            if (data == null)
                data = Common.PageInfo.CurrentPage2?.CurrentData ?? Common.PageInfo.CurrentPage2?.Data;

            // Without an "id" in the record there is nothing to fetch, so null is returned.
            string id = data.Get("id");
            if (id.IsNull())
                return null;

            // The last path segment is swapped for "get?id=", e.g. "sales/order/getAll?size=20"
            // with id 15 becomes "sales/order/get?id=15"; a URL without a slash is used as it is.
            int idx = url.LastIndexOf('/');
            if (idx != -1)
                url = url.Substring(0, idx) + "/get?id=" + id;

            // Clearing happens on the final get URL so the fetch goes to the server instead of an
            // earlier cached copy.
            if (isClearCache)
                RemoveCache(url);
            return (await GetListAsync(url)).One();
        }

        /// <summary>
        /// 取得單一筆資料（包含緩存）
        /// </summary>
        /// <param name="url"></param>
        /// <param name="isClearCache"></param>
        /// <returns></returns>
        public virtual Dictionary<string, string> GetData(string url, bool isClearCache = false)
        {
            // Drops the cached entry for this URL first when asked, so GetList reaches the server.
            if (isClearCache)
                RemoveCache(url);

            var list = GetList(url);
            if (list == null) return null;

            // A null list gives null; otherwise One() reduces the list to a single record.
            return list.One();
        }

        /// <summary>
        /// 取得單一筆資料（包含緩存）
        /// </summary>
        /// <param name="url"></param>
        /// <param name="isClearCache"></param>
        /// <returns></returns>
        public virtual async Task<Dictionary<string, string>> GetDataAsync(string url, bool isClearCache = false)
        {
            if (isClearCache)
                RemoveCache(url);

            var list = await GetListAsync(url);
            if (list == null) return null;

            return list.One();
        }

        /// <summary>
        /// Synchronous lookup of one option by value; unlike the async version it always uses
        /// "/get?id=" and does not handle a dotted ValueField.
        /// </summary>
        public virtual Dictionary<string, string> GetFieldData(FieldSettings fs, string value)
        {
            string api = fs.SqlScript;
            if (api.IsNull() || value.IsNull()) return null;

            // A JSON value is reduced to its ValueField entry before being used as the id.
            if (value.IsJson())
                value = value.ToDictionary().Get(fs.ValueField, null);
            int idx = api.LastIndexOf('/');
            api = api.Substring(0, idx) + "/get?id=" + value;

            return Get(api).JsonToDictionary();
        }

        public virtual async Task<Dictionary<string, string>> GetFieldDataAsync(FieldSettings fs, string value)
        {
            string api = fs?.SqlScript;
            if (api.IsNull() || value.IsNull()) return null;

            if (value.IsJson())
                value = value.ToDictionary().Get(fs.ValueField, null);

            // Keeps the SqlScript URL up to its last slash, dropping the endpoint name and query.
            string _url = api.Substring(0, api.LastIndexOf('/'));
            // A dotted ValueField such as "customer.id" switches to a filtered list query:
            // "crm/customer/getAll?x=1" with value 42 becomes
            // "crm/customer/getAll?size=1&customer=42"; a plain ValueField uses "/get?id=42".
            int idx = fs.ValueField.IndexOf(".");
            if (idx == -1)
                api = _url + "/get?id=" + value;
            else
                api = _url + $"/getAll?size=1&{fs.ValueField.Substring(0, idx)}=" + value;

            string result = await GetAsync(api);
            // Parse may yield null, in which case null is returned instead of a record.
            return ApiDatas.Parse(result)?.Data;
        }

        /// <summary>
        /// 上傳檔案
        /// </summary>
        /// <param name="model">檔案路徑與要傳遞的其他資料</param>
        /// <returns></returns>
        public virtual ApiFile UploadFiles(FileModel model)
        {
            // Nothing to send gives null without any network call.
            if (model == null || model.FilePaths == null || model.FilePaths.Length == 0)
                return null;

            FieldSettings fs = model.Field as FieldSettings;
            var data = model.Data;

            // Offline uploads are handed to OffLine with the same data, field and paths.
            if (OffLine.IsOffLine)
                return OffLine.UploadFiles(data, fs, model.FilePaths);

            ApiFile c = null;
            Exception ex = null;
            HttpWebRequest request = null;

            int tryCount = 0;
            string res = string.Empty;
            CompressImage compress = null;
            // Retries until a parsed ApiFile holds at least one file; tryCount++ < 10 allows
            // attempts with tryCount 0 to 9, so at most 10 requests.
            while ((c == null || c.Files.Count == 0) && tryCount++ < 10)
            {
                try
                {
                    // A record without an id is a new upload; one with an id appends files to it.
                    string action = data.Get("id", null).IsNull() ? "upload" : "append";

                    string url = ApiServerUrl + "file/file/" + action;
                    // A fresh boundary is built from the current tick count, in hex, on every
                    // attempt.
                    string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

                    request = (HttpWebRequest)WebRequest.Create(url); //創建一個Post連接
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.Method = "POST";
                    request.KeepAlive = true; //保持永久性連接。
                    // Uses HTTP/1.0 and sends the bearer token only when one is set.
                    request.ProtocolVersion = HttpVersion.Version10;
                    request.Headers.Set("Accept-Language", "zh-Hant-TW,zh-Hant;q=0.8,en-US;q=0.5,en;q=0.3");
                    if (!Token.IsNull())
                        request.Headers.Add("Authorization", "Bearer " + Token);

                    // The whole body is built in memory first so ContentLength can be set before
                    // the request stream is opened.
                    System.IO.Stream memStream = new System.IO.MemoryStream();
                    byte[] itemBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                    byte[] endBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");

                    // Each data entry becomes its own form part, written with its leading boundary
                    // and UTF-8 encoded.
                    string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
                    if (data != null)
                    {
                        foreach (string key in data.Keys)
                        {
                            var formitem = string.Format(formdataTemplate, key, data[key]);
                            byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                            memStream.Write(formitembytes, 0, formitembytes.Length);
                        }
                    }

                    string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
                    foreach (var filePath in model.FilePaths)
                    {
                        // Copies the raw file bytes into the body in 1 KB chunks; used when no
                        // compression applies or compression returns nothing.
                        void loadFile()
                        {
                            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                            {
                                byte[] buffer = new byte[1024];
                                int bytesRead = 0;
                                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    memStream.Write(buffer, 0, bytesRead);
                                }
                            }
                        }

                        // Missing files are logged and skipped, so the body can end up with no
                        // file parts at all.
                        if (!File.Exists(filePath))
                        {
                            Common.WriteError("File:" + filePath + " not found");

                            continue;
                        }
                        
                        // Every file part is written under the form name "files" with its own file
                        // name.
                        memStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);

                        string header = string.Format(headerTemplate, "files", Path.GetFileName(filePath));
                        byte[] headerbytes = Encoding.UTF8.GetBytes(header);
                        memStream.Write(headerbytes, 0, headerbytes.Length);

                        string extension = Path.GetExtension(filePath).ToLower();

                        // JPG, JPEG and PNG files are compressed; the settings are built once per
                        // call from the field, or from model.FileFormat when there is no field,
                        // and an empty or null result falls back to the original bytes.
                        if (extension == ".jpg" || extension == ".jpeg" || extension == ".png")
                        {
                            if (compress == null)
                                compress = new CompressImage(fs ?? model.FileFormat);

                            var filenew = Common.CrossCommon.CompressImage(filePath, compress.Width, compress.Height, compress.Quality);
                            if (filenew != null && filenew.Length > 0)
                                memStream.Write(filenew, 0, filenew.Length);
                            else
                                loadFile();
                        }
                        else
                            loadFile();
                    }

                    // The closing boundary ends with "--" to mark the end of the multipart body.
                    memStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                    request.ContentLength = memStream.Length;

                    using (Stream requestStream = request.GetRequestStream())
                    {
                        // The memory stream is rewound, read into one array and closed before the
                        // bytes go to the request stream.
                        memStream.Position = 0;
                        byte[] tempBuffer = new byte[memStream.Length];
                        memStream.Read(tempBuffer, 0, tempBuffer.Length);
                        memStream.Close();
                        requestStream.Write(tempBuffer, 0, tempBuffer.Length);
                    }

                    using (WebResponse response = request.GetResponse())
                    {
                        res = new StreamReader(response.GetResponseStream())
                                       .ReadToEnd();
                    }

                    // A result with files clears any earlier error; an empty or failed result
                    // waits 500 ms before the next attempt.
                    c = ApiFile.Parse(res);
                    if (c != null && c.Files.Count > 0)
                        ex = null;
                    else
                        System.Threading.Thread.Sleep(500);

                    continue;
                }
                catch (Exception er)
                {
                    ex = er;
                    System.Threading.Thread.Sleep(500);
                    continue;
                }
                finally
                {
                    // The request is aborted after every attempt, whether it succeeded or failed.
                    if (request != null)
                        request.Abort();
                }
            }

            // Logs the last exception kept by the loop; a successful parse sets it back to null.
            Common.WriteError(ex);
            // When the server answered but returned no files, the raw response and the file paths
            // are logged together.
            if (c != null && c.Files.Count == 0)
                Common.WriteError(res + Environment.NewLine + model.FilePaths.Serialize(Formatting.None));

            return c;
        }



        public virtual Task<ApiFile> UploadFilesAsync(FileModel model)
        {
            // Runs the blocking upload, with its sleeps and synchronous I/O, on the thread pool so
            // the caller's thread is not held.
            return Task.Run(() =>
            {
                return UploadFiles(model);
            });
        }

        /// <summary>
        /// 提交資料
        /// </summary>
        /// <param name="Pro"></param>
        /// <param name="datas"></param>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public virtual async Task<ApiDatas> SaveDatas(ProgramSettings Pro, Dictionary<string, string> datas, string pageid = null)//新增或修改需要提交的Api
        {
            try
            {
                // Data that IsNull judges empty returns a failure with "Null Datas" and never
                // reaches the server.
                if (datas.IsNull())
                    return new ApiDatas { IsSuccess = false, ErrorMsg = "Null Datas" };

                if (pageid == null) pageid = Pro.PageID;
                PageSettings ps = Pro.PageSettings[pageid];
                string url = ps.ApiUrl;
                if (url.IsNull())
                    return new ApiDatas { IsSuccess = false, ErrorMsg = "Api設定錯誤，存檔失敗" };


                ApiDatas data;
                // Records in Edit state, or pages whose API ends with "update", go through Update;
                // all others are created.
                if (ps.State == DataState.Edit || url.ToLower().Trim().EndsWith("update"))
                    data = await Update(datas, pageid, Pro);

                else
                {
                    // New records get their auto number first, and "id" is removed so the server
                    // assigns one.
                    UpdateAutoID(ps, datas);
                    datas.Remove("id");

                    if (OffLine.IsOffLine)
                        data = ApiDatas.Parse(OffLine.SaveData(url, datas));
                    else
                    {
                        // Sends the create request with Retry set to 0 on a new request model.
                        var request = new ApiRequestModel { Retry = 0 };
                        var result = await request.PostAsync<string>(url, datas);

                        data = ApiDatas.Parse(result);

                        // A system log entry is written only after a successful online create;
                        // offline saves write none.
                        if (data.IsSuccess)
                        {
                            var sysLog = new SysLog
                            {
                                CodeActionType = SysLogActionType.SaveData,
                                ProId = Pro.ProID,
                                ProName = Pro.ProName,
                                DataId = data?.Data?.Get2("id"),
                                ActionUserId = Common.UD.Id
                            };
                            sysLog.Save();
                        }
                    }
                }

                // Page caches are saved for both paths and whether or not the server reported
                // success.
                ps.SaveCaches(datas);
                return data;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return new ApiDatas { IsSuccess = false, ErrorMsg = "存檔失敗" };
            }
        }

        /// <summary>
        /// 修改資料
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public virtual async Task<ApiDatas> Update(Dictionary<string, string> datas, string pageid = null, ProgramSettings Pro = null)
        {
            // A null program falls back to Common.CurrentPro and a null pageid to its current
            // page.
            if (Pro == null) Pro = Common.CurrentPro;
            if (pageid == null) pageid = Pro.PageID;
            var ps = Pro.PageSettings[pageid];
            string url = ps.ApiUrl;

            ApiDatas data;
            // Offline updates go to OffLine with the same URL and data; online ones use a request
            // model with Retry set to 0.
            if (OffLine.IsOffLine)
                data = ApiDatas.Parse(OffLine.UpdateData(url, datas));
            else
                data = await new ApiRequestModel { Retry = 0 }.UpdateAsync(url, datas);

            // Only a successful update writes a system log entry, taking the record id from the
            // response.
            if (data.IsSuccess)
            {
                var sysLog = new SysLog
                {
                    CodeActionType = SysLogActionType.UpdateData,
                    ProId = Pro.ProID,
                    ProName = Pro.ProName,
                    DataId = data?.Data?.Get2("id"),
                    ActionUserId = Common.UD.Id
                };
                sysLog.Save();
            }

            // Page caches are saved even when the update failed.
            ps.SaveCaches(datas);
            return data;
        }

        /// <summary>
        /// Removes every cached response whose key contains the API path, e.g.
        /// "sales/order/getAll?size=20" clears all keys containing "sales/order/getAll", whatever
        /// their query strings.
        /// </summary>
        internal static void ClearApiCache(string api)
        {
            if (api.IsNull())
                return;
            int idx = api.IndexOf("?");
            if (idx != -1) api = api.Substring(0, idx);
            var _cache = CacheDatas;
            _cache.Keys.Each(k =>
            {
                if (k.IndexOf(api) != -1)
                    _cache.Remove(k);
            });
        }

        /// <summary>
        /// 修正自動編號格式取得值
        /// </summary>
        /// <param name="ps"></param>
        /// <param name="data"></param>
        public virtual void UpdateAutoID(PageSettings ps, Dictionary<string, string> data)
        {
            // Auto numbers are only filled in for new records.
            if (ps.State != DataState.New)
                return;

            FieldSettings auto = null;
            // Scans the fields of all group pages; when several AutoID fields are present in the
            // data, the last one found wins.
            ps.GroupPages?.Each(p => p.Fields.Values.Each(f =>
            {
                if (f.DefaultType != DefaultType.AutoID || !data.ContainsKey(f.Field)) return;
                auto = f;
            }));

            if (auto != null)
                data[auto.Field] = auto.GetAutoID(data, true);
        }

        /// <summary>
        /// 清除Pro底下使用到的Api緩存資訊
        /// </summary>
        public virtual void ClearProApiCache()
        {
            ProgramSettings pro = Common.CurrentPro;

            if (pro == null) return;
            pro.PageSettings.Values.Each(p =>
            {
                ClearApiCache(p.ApiUrl);
                ClearApiCache(p.ApiUrl2);
            });
        }

        /// <summary>
        /// 取得自動編號
        /// 若無編號規則回傳null
        /// </summary>
        /// <param name="format"></param>
        /// <returns></returns>
        public virtual string GetAutoID(string format, Dictionary<string, string> data = null, bool isUpdata = false)
        {
            // The format is split on commas into prefix, date source field, optional date format,
            // digit count and stamp, after its placeholders are filled from data.
            string[] arr = StringFormat.Format(format ?? string.Empty, data).Split(',');
            try
            {
                var list = new List<string>(arr);

                string yymmFormat = "yyyyMMdd";
                // Four parts get an empty date format slot inserted at index 2 while the default
                // "yyyyMMdd" is kept; five parts take the format from index 2, e.g.
                // "PO,orderDate,yyMM,4,-" gives prefix PO, field orderDate, format yyMM, 4 digits,
                // stamp "-".
                if (list.Count == 4)
                    list.Insert(2, string.Empty);
                else if (list.Count == 5)
                    yymmFormat = list.Get(2);

                string fieldName = list.Get(1);//年份欄位來源
                string yymm = string.Empty;//年份

                // The date comes from the named field of data when it parses; otherwise
                // A.Request.Now() is used.
                string ym = data.Get(fieldName, null);//從data取出系統年份
                try
                {
                    // An empty format, possible with five parts, leaves yymm empty.
                    if (yymmFormat.IsNull())
                        yymm = string.Empty;
                    else
                    {
                        DateTime d;
                        if (!ym.IsNull() && DateTime.TryParse(ym, out d))
                            yymm = d.ToString(yymmFormat);
                        else
                            yymm = A.Request.Now().ToString(yymmFormat);

                        if (yymm.IsNull())
                            yymm = A.Request.Now().ToString(yymmFormat);
                    }
                }
                catch
                {
                    // If formatting throws, the format text itself is sent as yymm.
                    yymm = yymmFormat;
                }

                // The digit count defaults to "5" and the stamp to an empty string when the format
                // has no such parts.
                var apiResult = ApiDatas.Parse(Post("baseinfo/autoNo/getNewNo", "no", list.Get(3, "5"), "prefix", list.Get(0),
                  "stamp", list.Get(4) ?? string.Empty, "update", isUpdata, "yymm", yymm, "allowNull", string.Empty));

                // The new number is read from "no" on success; failures return null.
                return apiResult.IsSuccess ? apiResult.Data.Get("no", null) : null;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return null;
            }
        }

        /// <summary>
        /// 取得系統現在時間
        /// </summary>
        /// <returns></returns>
        public virtual DateTime Now(bool isNetDate = false)
        {
            // Offline, or before Common.Home reports ready, the device clock is used.
            if (Common.IsOnline)
            {
                try
                {
                    if (Common.Home?.IsReady != true)
                        return DateTime.Now;

                    // The server date is asked for only when requested or when the Xaml setting
                    // "DateTimeNow" is "Net".
                    if (isNetDate || Common.Xaml?.GetSetting("DateTimeNow") == "Net")
                    {
                        // The request is made with Token set to null and no retries.
                        var request = new ApiRequestModel { Retry = 0, Token = null };
                        ApiDatas data = (ApiDatas)request.Get("support/support/getCurrentDate", "GET");
                        DateTime d;
                        // A failed request or an unparsable date falls through to the device
                        // clock.
                        if (data != null && data.IsSuccess && DateTime.TryParse(data.Data.Get("currentDate", null), out d))
                            return d;
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteError(ex);
                }
            }
            return DateTime.Now;
        }

        public virtual async Task UpdatePushToken(string token = null)
        {
            try
            {
                // Without an argument, the token saved under the cache property "PushToken" is
                // used.
                if (token == null)
                    token = await Cache.GetPropertieAsync("PushToken", null);

                if (token.IsNull()) return;

                // Looks for an existing record for this user and token so the same device is not
                // registered twice.
                var d = (await A.Request.GetListAsync("baseinfo/userDeviceToken/getAll",
                    new { userId = Common.UD.Id, token }));

                // Registers the token only when none exists, with a device system code chosen by
                // whether the app runs on iOS.
                if (d.Count == 0)
                    await A.Request.PostAsync("baseinfo/userDeviceToken/create",
                        "codeDeviceSystem", Common.CurrentApp.IsIOS ? "376010" : "376020",
                        "token", token, "userId", Common.UD.Id);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
        public virtual async Task RemovePushToken()
        {
            // Removes every record holding this device's token, whoever the user; nothing happens
            // when no token is cached.
            string token = await Cache.GetPropertieAsync("PushToken", null);
            if (token.IsNull()) return;

            var ds = (await A.Request.GetListAsync("baseinfo/userDeviceToken/getList", new { token }));
            foreach (var d in ds)
            {
                // The delete posts are started without being awaited, so the method can return
                // before they finish.
                A.Request.PostAsync($"baseinfo/userDeviceToken/delete?id=" + d.Get("id"), ApiMethod.Delete);
            }
        }


        /// <summary>
        /// 取得影像實體（注意：本地圖片不要使用）
        /// </summary>
        /// <returns></returns>
        public virtual async Task<ImageInfo> GetImageAsync(string id, Dictionary<string, string> data = null)
        {
            ImageInfo img = new ImageInfo();
            // This local named Path hides System.IO.Path, which is why the extension call below is
            // fully qualified.
            string Path = null;

            try
            {
                if (id.IsNull()) return null;

                // Placeholders in the id are filled from data before it is examined.
                id = StringFormat.Format(id, data);
                // A numeric id or a JSON value is treated as a file reference and resolved to file
                // info first.
                if (long.TryParse(id, out var fileId) || id.IsJson())
                {
                    img.File = await ApiFile.ParseAsync(id);
                    if (!img.File.IsSuccess || Path == img.File.Url) return null; //影像重複時不重新取得路徑

                    Path = img.File.Url;
                    string extension = System.IO.Path.GetExtension(img.File.FileName).ToLower();
                    // Image extensions load the picture itself; Excel, PDF and Word files get an
                    // icon name, and any other extension gets the unknown-file icon.
                    switch (extension)
                    {
                        case ".jpg":
                        case ".png":
                        case ".bmp":
                        case ".gif":
                        case ".jpeg":
                            img.Source = await FileManage.ParseImageSourceAsync(img.File.Url);
                            break;
                        case ".xls":
                        case ".xlsx":
                            img.Source = "icon_file_excel";
                            break;
                        case ".pdf":
                            img.Source = "icon_file_pdf";
                            break;
                        case ".doc":
                        case ".docx":
                            img.Source = "icon_file_word";
                            break;
                        default:
                            img.Source = "icon_file_unknown";
                            break;
                    }
                }

                // A list value uses only its first element: JSON is resolved again through this
                // method, anything else is used directly as the image source.
                if (id.IsList())
                {
                    var list = id.DeserializeObject<List<object>>();
                    if (list?.Count > 0)
                    {
                        string value = list[0].ToString();
                        if (value.IsJson())
                            return await GetImageAsync(value); //再次解析
                        else
                            img.Source = (ImageSource)value;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            // Returns the ImageInfo even when nothing matched or an error was logged, so its
            // Source may be unset.
            return img;
        }
    }
}
