/*
 * Lets the app keep working without a server by answering API requests from locally stored data
 * and queueing writes for later upload. A server-provided XML setting (Doc) describes which
 * programs, lookup APIs and per-building data to download, how queued records are checked and
 * reshaped before posting, and how labels are mapped. Downloading (ShowDownLoadBuildings, then
 * DownLoadSetting, then DownLoadData) fills the OffLine_ store. While offline, Request is
 * installed as the ApiRequest delegate: it serves GET calls through GetDatas and create or update
 * calls through SaveData and UpdateData. Queued records live per program in _CacheProDatas and are
 * written back by SaveProDatas. UpLoadDatas posts them once online and removes the ones that
 * succeed, are rejected by a check or are parked on the server.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using ObdeTec.Base;
using ObdeTec.Models;
using ObdeTec.Views;
using Plugin.Media.Abstractions;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec
{
    public class OffLine
    {
        //是否處於離線狀態
        public static bool IsOffLine { get { return !Common.IsOnline && ApiRequest.IsOffLine; } }

        /// <summary>
        /// Set while DownLoadSetting's worker runs and cleared in its finally block;
        /// ShowDownLoadBuildings uses it to refuse a second download.
        /// </summary>
        static bool IsLoading;
        /// <summary>
        /// Raised by SaveData and UpdateData around their edits of the queued list;
        /// GetQueryDatasAsync waits on it, but only for a bounded time.
        /// </summary>
        static bool IsSaveing;
        /// <summary>
        /// Set for the whole of UpLoadDatas so it cannot run twice at once, and checked by
        /// ShowDownLoadBuildings so no download starts during an upload.
        /// </summary>
        static bool IsUploading;
        /// <summary>
        /// Chooses the storage backend for every OffLine_ key: text files when true, cached
        /// properties otherwise. It is read from the app settings in SetOffLine, so keys written
        /// before that use the property store.
        /// </summary>
        static bool IsSaveText;
        /// <summary>
        /// Records whether Request has been installed as the ApiRequest delegate through Init or
        /// ChangeOffLine.
        /// </summary>
        public static bool IsOffLineMode;
        /// <summary>
        /// Backing store for Doc; InitDoc resets it to force a fresh fetch from the server.
        /// </summary>
        static XDocument _Doc;

        /// <summary>
        /// Lazily parses the offline setting XML. It first uses the copy stored under
        /// OffLineSetting; only if that text fails to parse and the app is online does it fetch the
        /// setting from the server. When no stored copy exists it returns null without any message,
        /// so callers test both Doc and Doc.Root.
        /// </summary>
        private static XDocument Doc
        {
            get
            {
                if (_Doc == null || _Doc.Root == null)
                {
                    string json = GetOffLineData("OffLineSetting");
                    if (!json.IsNull())
                    {
                        try
                        {
                            _Doc = XDocument.Parse(json);
                        }
                        catch
                        {
                            // The server copy is parsed into _Doc only; it is not written back to
                            // the store here.
                            if (Common.IsOnline)
                            {
                                json = A.Request.RequestSetting("pro/appSetting/getAll?proId=OffLine")?.Setting;
                                if (!json.IsNull())
                                {
                                    try
                                    {
                                        _Doc = XDocument.Parse(json);
                                    }
                                    catch { }
                                }
                            }

                            if (_Doc == null)
                                MessageBox.Show("讀取離線設定失敗");
                        }
                    }
                }
                return _Doc;
            }
            set { _Doc = value; }
        }

        /// <summary>
        /// 初始化離線模式 啟動時调用
        /// </summary>
        public static void Init()
        {
            // Three cases: offline-configured and not online installs Request so API calls are
            // answered locally; offline-configured but online removes Request and uploads queued
            // data once the home page is ready; otherwise nothing changes.
            if (!Common.IsOnline && ApiRequest.IsOffLine)
            {
                IsOffLineMode = true;
                ApiRequest.RequestDelegate = Request;
            }
            else if (ApiRequest.IsOffLine)
            {
                // Only the delegate this class installed is removed, so a different delegate set
                // elsewhere is kept.
                if (ApiRequest.RequestDelegate == Request)
                    ApiRequest.RequestDelegate = null;

                // UpLoadDatas needs the home page ready, so it runs now or is deferred to the
                // OnHomeReady event.
                if (Common.Home?.IsReady == true)
                    _Init();
                else
                    AppEvent.OnHomeReady += (s, e) => { _Init(); };
            }
        }

        static void _Init()
        {
            // The returned task is not awaited; the upload continues in the background and reports
            // through message boxes.
            UpLoadDatas();
        }

        /// <summary>
        /// 切換離線模式
        /// </summary>
        /// <param name="isOffLine"></param>
        public static void ChangeOffLine(bool isOffLine)
        {
            // Turning offline on routes every API call to Request; turning it off removes that
            // routing and starts uploading queued records without waiting. The main page is
            // rebuilt in both cases.
            IsOffLineMode = isOffLine;
            if (isOffLine)
                ApiRequest.RequestDelegate = Request;
            else
            {
                if (ApiRequest.RequestDelegate == Request)
                    ApiRequest.RequestDelegate = null;
                UpLoadDatas();
            }

            PreLoad.SetMainPage();
        }

        /// <summary>
        /// 獲取離線數據
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string GetOffLineData(string name)
        {
            // Every key gets the OffLine_ prefix. IsSaveText picks between text files and cached
            // properties, and the same flag must be in effect when reading as when writing, or
            // stored data is not found.
            if (IsSaveText)
                return Cache.LoadText("OffLine_" + name);
            else return Cache.GetPropertie("OffLine_" + name);
        }

        public static Task<string> GetOffLineDataAsync(string name)
        {
            // In text mode the synchronous read is moved to a worker thread; the property store
            // has its own async read.
            if (IsSaveText)
                return Task.Run(() => GetOffLineData(name));
            else return Cache.GetPropertieAsync("OffLine_" + name);
        }

        /// <summary>
        /// 保存離線數據
        /// </summary>
        /// <param name="name"></param>
        /// <param name="data"></param>
        public static Task SetOffLineDataAsync(string name, string data)
        {
            if (IsSaveText)
                return Task.Run(() => Cache.SaveText("OffLine_" + name, data));
            else return Cache.SetPropertieAsync("OffLine_" + name, data, "OffLine");
        }

        public static void SetOffLineData(string name, string data)
        {
            if (IsSaveText)
                Cache.SaveText("OffLine_" + name, data);
            else Cache.SetPropertie("OffLine_" + name, data, "OffLine");
        }

        /// <summary>
        /// Queued offline records per program, keyed "&lt;proid&gt;_Datas". GetProDatas fills it
        /// lazily from the store and hands out the same list instances, so edits by callers change
        /// the cache until SaveProDatas writes it back; clearing it forces the next read to come
        /// from the store.
        /// </summary>
        static readonly Dictionary<string, List<Dictionary<string, string>>> _CacheProDatas = new Dictionary<string, List<Dictionary<string, string>>>();
        /// <summary>
        /// 顯示下載離線數據的大樓選擇
        /// </summary>
        public static async Task ShowDownLoadBuildings()
        {
            try
            {
                // Downloading needs the server and replaces stored data, so it is refused offline,
                // during another download and while an upload runs. The upload case opens the
                // upload progress box, which UpLoadDatas closes when it finishes.
                if (IsOffLine)
                {
                    MessageBox.Show("離線中無法更新離線數據");
                    return;
                }

                if (IsLoading)
                {
                    MessageBox.Show("離線數據已在下載中，請等候...");
                    return;
                }

                if (IsUploading)
                {
                    MessageBox.OpenProgress("離線數據上傳中，請稍候...", "IsUploading");
                    return;
                }

                MessageBox.OpenProgress(null, "ShowDownLoadBuildings");

                // InitDoc refetches the setting from the server, so the program list checked below
                // comes from the server copy whenever it can be read.
                await InitDoc();
                if (Doc == null || Doc.Root == null)
                {
                    MessageBox.Toast("離線設定讀取失敗");
                    return;
                }

                bool hasData = false;

                // Each program's queued list is loaded only to see whether any has records; the
                // cache is cleared afterwards so later reads go to the store again.
                foreach (var pel in Doc.Root.Element("Pros").Elements())
                {
                    if (GetProDatas(pel.Name.ToString())?.Count > 0)
                    {
                        hasData = true;
                        break;
                    }
                }
                _CacheProDatas.Clear();

                // A new download clears every OffLine property, including queued records, so the
                // user must confirm first. A ClearDatasConfirm element in the setting can override
                // the prompt text.
                if (hasData)
                {
                    MessageBox.CloseProgress("ShowDownLoadBuildings");
                    string msg = Doc.Root.Element("ClearDatasConfirm")?.Value;
                    // The progress box is closed during the prompt and reopened after
                    // confirmation; the finally block closes it on every exit path.
                    if (await MessageBox.ConfirmAsync(null, msg ?? "有離線數據尚未上傳，是否繼續下載離線設定，刪除未上傳數據?")==false)
                        return;

                    MessageBox.OpenProgress(null, "ShowDownLoadBuildings");
                }

                var page = new SelectorPage()
                {
                    Api = "baseinfo/building/getList?sorting=id",
                    DisplayField = "shortName",
                    ValueField = "id",
                    IsMulti = true,
                    Title = "請選擇需要離線的大樓"
                };

                // The picker passes the selected building rows; each row later serves as format
                // data for the BuildingDatas API templates.
                page.Selected += (s, d) =>
                {
                    DownLoadSetting(d);
                };

                page.Model.IsSearchVisible = true;

                await Common.PageInfo.CurrentPage.Navigation.PushAsync(page);

            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("ShowDownLoadBuildings");
            }
        }
        /// <summary>
        /// Downloads a full offline data set for the chosen buildings on a new thread. Because the
        /// lambda is async, the thread itself only runs until the first await. IsLoading and the
        /// progress box are reset in its finally block once the whole sequence ends, and its own
        /// catch logs any exception.
        /// </summary>
        private static void DownLoadSetting(IEnumerable<Dictionary<string, string>> buildingDatas)
        {
            MessageBox.OpenProgress("離線數據下載中", "DownLoadSetting");

            IsLoading = true;

            DateTime start = DateTime.Now;

            var t = new Thread(async () =>
            {
                try
                {
                    #region 下載離線設定

                    string xml = null;

                    if (xml.IsNull())
                    {
                        var ai = await A.Request.RequestSettingAsync("pro/appSetting/getAll?proId=OffLine");
                        xml = ai?.Setting;
                    }
                    if (xml.IsNull())
                    {
                        MessageBox.Show("讀取離線設定失敗");
                        return;
                    }
                    // Existing offline properties, including unsent queued records, are removed
                    // before the new set is written, and the program cache is cleared to match.
                    await Cache.RemovePropertieTypeAsync("OffLine");

                    _CacheProDatas.Clear();

                    // The setting text is stored as fetched, before the menu pruning below, which
                    // changes only the in-memory document. The write is started without being
                    // awaited.
                    SetOffLineDataAsync("OffLineSetting", xml);

                    List<string> proids = new List<string>();
                    var doc = XDocument.Parse(xml);

                    MenuPageModel m = Common.Home.Model as MenuPageModel;
                    // Only programs listed under Pros that also appear in the current menu are
                    // downloaded. Their Xaml and Pro settings are stored under the exact request
                    // path, and their ids are collected for menu pruning.
                    foreach (var pel in doc.Root.Element("Pros").Elements())
                    {
                        string proid = pel.Name.ToString();
                        if (m.Contains(proid))
                        {
                            proids.Add(proid);
                            await DownLoadApi("pro/appSetting/getAll?type=Xaml&proId=" + proid);
                            await DownLoadApi("pro/appSetting/getAll?type=Pro&proId=" + proid);
                        }
                    }

                    //精簡選單
                    XElement menuEle = null;
                    foreach (var el in doc.Root.Element("Datas").Elements())
                    {
                        if (el.Element("Name")?.Value == "Menu")
                        {
                            menuEle = el;
                            break;
                        }
                    }

                    // Prunes the menu JSON: result[0].children holds groups, each with item
                    // children. An item stays only if its url is one of the downloaded program
                    // ids, and a group left with no items is removed. Iterating over ToList copies
                    // lets nodes be removed during the loop. For example, a group with items whose
                    // urls are P1 and P9 keeps one item when only P1 was downloaded.
                    if (menuEle != null)
                    {
                        var jsonEle = menuEle.Element("Json");
                        JObject o = JObject.Parse(jsonEle.Value);
                        foreach (var m0 in (o["result"][0]["children"] as JArray).ToList())
                        {
                            var m1 = m0["children"] as JArray;
                            if (m1.Count() == 0)
                                m0.Remove();
                            else
                            {
                                if (m1.Count() > 0)
                                {
                                    foreach (var m2 in m1.ToList())
                                    {
                                        if (!proids.Contains(m2["url"].ToString()))
                                            m2.Remove();
                                    }
                                }

                                if (m1.Count() == 0)
                                    m0.Remove();
                            }
                        }

                        // Writing the pruned JSON back into the element matters because
                        // DownLoadData uses a Json element's text instead of calling the API, so
                        // the Menu entry is stored in its pruned form.
                        jsonEle.Value = o.ToString();
                    }


                    // Each BuildingDatas entry is downloaded once per selected building, with that
                    // building's row as format data; Datas entries are then downloaded once each
                    // without format data.
                    var bds = doc.Root.Element("BuildingDatas");
                    if (bds?.HasElements == true)
                    {
                        foreach (var el in bds.Elements())
                        {
                            foreach (var d in buildingDatas)
                            {
                                await DownLoadData(el, d);
                            }
                        }
                    }

                    foreach (var el in doc.Root.Element("Datas").Elements())
                    {
                        await DownLoadData(el);
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    Common.WriteError(ex);
                }
                finally
                {
                    IsLoading = false;
                    MessageBox.CloseProgress("DownLoadSetting");
                    Common.WriteLine($"離線數據下載完成 {(DateTime.Now - start).TotalSeconds} 秒");
                }
            });

            t.Start();
        }


        /// <summary>
        /// Downloads one data entry from the setting and stores it under keys that GetDatas later
        /// looks up. The Api text is formatted with data, which is either a selected building row
        /// or a parent row. A Json element supplies the response directly. After storing, each
        /// nested Data element is downloaded once per returned row, with that row as format data,
        /// so nested entries can fan out into many requests.
        /// </summary>
        static async Task DownLoadData(XElement el, Dictionary<string, string> data = null)
        {
            try
            {
                string api = el.Element("Api").Value;
                if (api.IsNull())
                    return;

                string mode = el.Element("Mode")?.Value;

                string json = el.Element("Json")?.Value;
                string fApi = StringFormat.Format(api, data);
                ApiDatas apiDatas;
                // Simple mode stores the response as-is under the formatted api path, unless
                // Custom elements are present.
                if (mode == "Simple")
                {
                    if (json == null)
                        json = await A.Request.GetAsync(fApi);
                    apiDatas = ApiDatas.Parse(json);
                    var cels = el.Elements("Custom");
                    // With Custom elements, rows are grouped by each Custom Api formatted with the
                    // row, and each group is stored under that key. A Children element moves a
                    // list field out of the row and stores it under its own formatted key; since
                    // the grouped rows are the same dictionaries, the stored groups no longer hold
                    // that field.
                    if (cels != null && cels.Count() > 0)
                    {
                        var gd = new Dictionary<string, List<Dictionary<string, string>>>();
                        foreach (var ds in apiDatas.Datas)
                        {
                            foreach (var cel in cels)
                            {
                                string apiCustom = StringFormat.Format(cel.Element("Api").Value, ds);
                                gd.GetOrNew(apiCustom).Add(ds);

                                var cel2 = cel.Element("Children");
                                if (cel2 != null)
                                {
                                    string field = cel2.Element("Field").Value;
                                    string api2 = StringFormat.Format(cel2.Element("Api").Value, ds);
                                    var v = ds.Get(field);
                                    ds.Remove(field);

                                    if (v.IsList())
                                        SetOffLineDataAsync(api2, Extend.ConvertList(v).Serialize(Formatting.None));
                                }
                            }
                        }

                        foreach (var s in gd.Keys)
                        {
                            SetOffLineDataAsync(s, gd[s].Serialize(Formatting.None));
                        }
                    }
                    else
                        SetOffLineDataAsync(fApi, json);
                }
                else
                {
                    // Other modes always query the list endpoint: getAll becomes getList, and a
                    // trailing slash gets getList appended. Results are stored under the first two
                    // path segments. For example, a/b/getAll?x=1 becomes a/b/getList?x=1 and is
                    // stored under a/b, and each row lacking x receives x=1.
                    string qApi = fApi.Replace("getAll", "getList");
                    if (qApi.EndsWith("/"))
                        qApi += "getList";
                    // Query parameters other than sorting, size and page are copied onto rows that
                    // lack them, so GetDatas can later filter the merged list by the same
                    // parameters.
                    var d = GetQueryDictionary(qApi);

                    if (json == null)
                        json = await A.Request.GetAsync(qApi);

                    string[] ss = qApi.Split('/');
                    string name = ss[0] + "/" + ss[1];

                    var dbData = await GetOffLineDataAsync(name);
                    // Stored text of 60 characters or fewer is treated as no data. Otherwise the
                    // new rows are appended to the existing ones and a row whose id was already
                    // seen is dropped, so earlier stored rows win over the new copy.
                    if (dbData?.Length > 60)
                    {
                        apiDatas = ApiDatas.Parse(dbData);
                        var d2 = ApiDatas.Parse(json);

                        d2.Datas.Each((Dictionary<string, string> djt) =>
                        {
                            foreach (string key in d.Keys)
                            {
                                if (!djt.ContainsKey(key))
                                    djt[key] = d.Get(key);
                            }
                        });

                        d2.Datas.Each((x) => { apiDatas.Datas.Add(x); });
                        List<string> ids = new List<string>();
                        apiDatas.Datas.Each((Dictionary<string, string> djt) =>
                        {
                            string id = djt["id"].ToString();
                            if (ids.Contains(id))
                                apiDatas.Datas.Remove(djt);
                            else
                                ids.Add(id);
                        });
                    }
                    else
                    {
                        apiDatas = ApiDatas.Parse(json);
                        apiDatas.Datas.Each((Dictionary<string, string> djt) =>
                        {
                            foreach (string key in d.Keys)
                            {
                                if (!djt.ContainsKey(key))
                                    djt[key] = d.Get(key);
                            }
                        });
                    }
                    // The merged list is stored as a bare array under the two-segment name, which
                    // is where GetDatas falls back to.
                    json = apiDatas.Datas.Serialize(Formatting.None);
                    SetOffLineDataAsync(name, json);
                }

                // An unsuccessful response stops here, so nested Data entries are not fetched.
                // Exceptions are logged and do not stop the outer download loop.
                if (!apiDatas.IsSuccess)
                    return;

                var datas = el.Elements("Data");
                if (datas != null)
                {
                    foreach (Dictionary<string, string> d in apiDatas.Datas)
                    {
                        foreach (var el2 in datas)
                        {
                            await DownLoadData(el2, d);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Common.WriteError(ex);
            }

        }

        /// <summary>
        /// Stores a settings response under the exact request path, which is the key Request's GET
        /// handling looks up first.
        /// </summary>
        static async Task DownLoadApi(string api)
        {
            string dbtxt = await A.Request.GetAsync(api);
            SetOffLineDataAsync(api, dbtxt);
        }
        /// <summary>
        /// 設置離線
        /// </summary>
        public static void SetOffLine()
        {
            // IsSaveText is set before the offline flag is switched on, so Init and any reads it
            // triggers use the chosen store. Init runs only when the flag changes from off to on.
            IsSaveText = Common.Xaml?.GetSetting("IsOffLineSaveText")?.ToLower() == "true";
            if (bool.TryParse(Common.Xaml?.GetHostValue("IsOffLine"), out bool IsOffLine) && IsOffLine)
            {
                if (!ApiRequest.IsOffLine)
                {
                    ApiRequest.IsOffLine = true;
                    Init();
                }
                else
                    ApiRequest.IsOffLine = true;
            }

        }

        /// <summary>
        /// Strips paging and sorting parameters so only filter parameters remain; used for stamping
        /// downloaded rows and for matching queued records.
        /// </summary>
        static Dictionary<string, string> GetQueryDictionary(string api)
        {
            Dictionary<string, string> d = api.GetUrlDictionary();
            d.Remove("sorting");
            d.Remove("size");
            d.Remove("page");

            return d;
        }

        /// <summary>
        /// Answers API calls while offline. The server prefix is removed so the path matches the
        /// keys used when storing. GET is read from stored data. A POST ending in create or update
        /// edits the queued list and echoes the data. getNewNo returns a number made of today's
        /// date as yyyyMMdd followed by 0000. Any other POST may run a page's DataMap script and
        /// then returns an empty success.
        /// </summary>
        public static object Request(ApiRequestSetting s)
        {
            string api = s.Api;
            string result = null;

            api = api.Replace(ApiRequest.ApiServerUrl, string.Empty);

            switch (s.Method)
            {
                case ApiMethod.Get:
                    result = GetDatas(api);
                    break;

                case ApiMethod.Post:
                    if (api.EndsWith("create"))
                    {
                        // SaveData adds id, OffLine_PageID and OffLine_Api to this same dictionary
                        // when it is not null, so the echoed result includes the new local id.
                        SaveData(api, s.Data);
                        result = Result(s.Data.Serialize(Formatting.None));
                    }
                    else if (api.EndsWith("getNewNo"))
                    {
                        result = Result($"{{no:'{DateTime.Now:yyyyMMdd}0000'}}");
                    }
                    else if (api.EndsWith("update"))
                    {
                        UpdateData(api, s.Data);
                        result = Result(s.Data.Serialize(Formatting.None));
                    }
                    else
                    {
                        ProgramSettings pro = Common.CurrentPro;
                        // The script is looked up under Pros/<current program>/<current
                        // page>/DataMap. It runs only when the path starts with its ApiPre, and it
                        // receives the URL query values as its data.
                        var prel = Doc.Root.Element("Pros").Element(pro.ProID)?.Element(pro.PageID);
                        if (prel?.HasElements == true)
                        {
                            var tel = prel.Element("DataMap");
                            string apiPre = tel?.Element("ApiPre")?.Value;
                            string js = tel?.Element("JavaScript")?.Value;
                            if (apiPre != null && js != null)
                            {
                                if (api.StartsWith(apiPre))
                                {
                                    var d = api.GetUrlDictionary();
                                    var js2 = new MyJavaScript() { Data = d };
                                    js2.Execute(js);
                                }
                            }
                        }
                        result = Result();
                    }
                    break;
                default:
                    result = Result();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Wraps a JSON fragment in the response envelope. An empty or null fragment becomes an
        /// empty array, so Result() yields {"result": [],"error": null,"success": true}. The
        /// fragment is inserted verbatim, so it must already be valid JSON.
        /// </summary>
        static string Result(string result = null,bool success=true)
        {
            if (result.IsNull())
                result = "[]";
            return "{\"result\": "+result+ ",\"error\": null,\"success\": "+ success.ToString().ToLower() + "}";
        }

        /// <summary>
        /// 获取所有空閒數據
        /// </summary>
        /// <param name="api">api接口</param>
        /// <returns>json</returns>
        public static async Task<ApiDatas> GetQueryDatasAsync(string api, ProgramSettings pro, string pageid)
        {
            var d = new ApiDatas();
            try
            {
                int c = 0;
                while (IsSaveing)
                {
                    await Task.Delay(500);
                    if (++c == 20)
                        break;
                }

                d = GetQueryDatas(api,pro,pageid,true);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return d;
        }

        /// <summary>
        /// 獲取查詢數據
        /// </summary>
        /// <param name="api"></param>
        /// <returns></returns>
        public static ApiDatas GetQueryDatas(string api, ProgramSettings pro = null, string pageid = null,bool isList=false)
        {
            if (pro == null)
                pro = Common.CurrentPro;

            var d = new ApiDatas();
            if (pro == null)
                return d;
            try
            {
                if (pageid == null)
                    pageid = Common.PageInfo.CurrentPage2?.PageID;

                var dds = GetProDatas(pro.ProID);

                // A leading slash is dropped so the segment positions line up with the stored
                // OffLine_Api paths.
                if (api.StartsWith("/"))
                {
                    api = api.Substring(1);
                }

                foreach (var jt in dds)
                {
                    var oaps = jt.Get("OffLine_Api")?.Split('/');
                    var caps = api.Split('/');
                    if (oaps == null)
                        d.Datas.Add(jt);
                    else if (oaps[0] == caps[0] && oaps[1] == caps[1])
                        d.Datas.Add(jt);
                }


                // Except for a list's query, entries are narrowed to those whose fields equal the
                // query values. A field the entry lacks does not exclude it.
                if (!isList)
                {
                    // For example, a query x=1 keeps records with x=1 and records with no x, but
                    // drops a record with x=2.
                    Dictionary<string, string> dic = GetQueryDictionary(api);
                    foreach (var tmpData in d.Datas.ToList())
                    {
                        foreach (string key in dic.Keys)
                        {
                            if (tmpData.ContainsKey(key) && tmpData[key] != dic[key])
                            {
                                d.Datas.Remove(tmpData);
                            }
                        }
                    }
                }
                // For each user-data key whose value equals the record's field, a <key>_text label
                // is added unless one is present. It is taken from the user-data key with Id
                // replaced by Name, defaulting to the raw value; for example, a matching deptId
                // gets deptId_text from the user's deptName.
                var ud = Common.UD.Datas;

                foreach (var jt in d.Datas)
                {
                    foreach (var k in ud.Keys)
                    {
                        string kk = k + "_text";
                        var v = jt.Get(k);
                        if (v != null && v == ud[k] && !jt.ContainsKey(kk))
                            jt[kk] = ud.Get(k.Replace("Id", "Name"), v);
                    }
                }

                // DataMap children under the program each name a field. Their text parses to a
                // value-to-label dictionary, and each record whose field value is a key in it gets
                // <field>_text.
                var sel = Doc.Root.Element("Pros")?.Element(pro.ProID)?.Element("DataMap");
                if (sel != null)
                {
                    foreach (var se in sel.Elements())
                    {
                        string row = se.Name.ToString();
                        var dic = se.Value.ToDictionary();
                        foreach (var jt in d.Datas)
                        {
                            string v = jt.Get(row);
                            if (dic.ContainsKey(v))
                                jt[row + "_text"] = dic[v];
                        }
                    }
                }

                return d;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }

            return d;
        }

        /// <summary>
        /// 獲取查詢數據
        /// </summary>
        /// <param name="api"></param>
        /// <returns></returns>
        public static string GetDatas(string api)
        {
            string result = null, json = null;
            try
            {
                string[] pa = api.Split("/");
                var d = api.GetUrlDictionary();
                // page becomes a row offset: size=10 and page=3 give (3-1)*10 = 20 rows skipped,
                // then at most 10 kept. Without paging parameters, up to 999 rows from the start
                // are returned.
                int size = int.Parse(d.Get("size", "999"));
                int page = (int.Parse(d.Get("page", "1")) - 1) * size;
                List<Dictionary<string, string>> datas = new List<Dictionary<string, string>>();
                json = GetOffLineData(api);
                if (json.IsNull() || json.Length < 20)
                    json = GetOffLineData(pa[0] + "/" + pa[1]);

                if (json?.Length > 60)
                {
                    var d2 = ApiDatas.Parse(json);
                    if (d == null || d.Count == 0)
                        datas = d2.Datas;
                    else
                    {
                        d.Remove("sorting");
                        d.Remove("size");
                        d.Remove("page");

                        foreach (var jt in d2.Datas)
                        {
                            bool b = true;
                            // Each non-empty parameter may list several comma-separated values,
                            // and a row must match one of them for every parameter. For example,
                            // status=1,2 keeps rows with status 1 or 2.
                            foreach (string s in d.Keys)
                            {
                                string tmp = d[s];
                                if (!tmp.IsNull())
                                {
                                    string[] mm = tmp.Split(',');
                                    string t2 = jt.Get(s).Value();
                                    if (!mm.Contains(t2))
                                    {
                                        b = false;
                                        break;
                                    }
                                }
                            }
                            if (b)
                                datas.Add(jt);
                        }
                    }
                }

                // When the filter removed every row, the fallbacks below run even though stored
                // rows exist.
                if (datas.Count > 0)
                {
                    while (page-- > 0 && datas.Count > 0)
                        datas.RemoveAt(0);
                    while (datas.Count > size)
                        datas.RemoveAt(size);
                    Common.WriteLine("Data Size:" + datas.Count);
                    result = Result(datas.Serialize(Formatting.None));
                }
                else
                {
                    // Fallback order: the exact stored response, then the same path without size,
                    // then queued offline records. A stored bare array is returned without the
                    // envelope; a stored envelope is paged only when its result array is larger
                    // than size.
                    result = GetOffLineData(api);
                    if (result.IsNull() && api.IndexOf("size=") != -1)
                        result = GetOffLineData(api.RemoveUrlParam("size"));
                    if (result.IsNull())
                    {
                        var d2 = GetQueryDatas(api);
                        if (d2?.Datas.Count > 0)
                            result = Result(d2.Datas.Serialize(Formatting.None));
                        else
                            result = Result();
                    }
                    else if (!result.IsList())
                    {
                        var jo = JToken.Parse(result);
                        var ja = jo["result"] as JArray;
                        if (ja!=null && ja.Count > size)
                        {
                            while (page-- > 0 && ja.Count > 0)
                                ja.RemoveAt(0);
                            while (ja.Count > size)
                                ja.RemoveAt(size);
                            result = jo.ToString();
                            Common.WriteLine("Data Size:" + ja.Count);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return result;
        }

        /// <summary>
        /// 保存數據
        /// </summary>
        /// <param name="api"></param>
        public static string SaveData(string api, Dictionary<string, string> data)
        {
            try
            {
                IsSaveing = true;

                if (data == null)
                    data = new Dictionary<string, string>();

                data["id"] = Guid.NewGuid().ToString();

                const string str = "OffLine_PageID";
                if (!data.ContainsKey(str))
                    data[str] = Common.PageInfo.CurrentPage2?.PageID;

                data["OffLine_Api"] = api;

                // GetProDatas with no argument uses the current program, so Common.CurrentPro must
                // be set when this runs; otherwise the catch returns an empty result.
                GetProDatas().Add(data);
                SaveProDatas(null, true);

                IsSaveing = false;
                return Result(data.Serialize(Formatting.None));
            }
            catch (Exception ex)
            {
                IsSaveing = false;
                Common.WriteError(ex);
                return Result();
            }
        }

        /// <summary>
        /// 更新數據
        /// </summary>
        /// <param name="api"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string UpdateData(string api, Dictionary<string, string> data)
        {
            try
            {
                IsSaveing = true;
                string id = data.Get("id");
                var newDatas = GetProDatas();
                Dictionary<string, string> dic = null;
                int count = 0;
                foreach (var d in newDatas)
                {
                    if (d.Get("id") == id)
                    {
                        dic = d;
                        foreach (string key in data.Keys)
                        {
                            d[key] = data[key];
                        }
                        count++;
                    }
                }

                if (dic == null)
                {
                    IsSaveing = false;
                    MessageBox.Show("沒有找到可以更新的數據");
                    return Result();
                }
                else
                {
                    string result = dic.Serialize(Formatting.None);
                    SaveProDatas(null, true);
                    IsSaveing = false;
                    return Result(result);
                }
            }
            catch (Exception ex)
            {
                IsSaveing = false;
                Common.WriteError(ex);
                return Result();
            }
        }

        /// <summary>
        /// 上傳數據
        /// </summary>
        /// <returns></returns>
        public static async Task UpLoadDatas()
        {
            if (!Common.IsOnline || IsUploading)
                return;

            try
            {
                IsUploading = true;
                bool isUploaded = false;

                await InitDoc();
                if (Doc?.Root == null)
                    return;

                List<string> tags = new List<string>();
                StringBuilder log = new StringBuilder();
                // Retry is set to 0 on the request model used for the posts.
                var apiRequest = new WelretraCommon.Models.ApiRequestModel() { Retry=0 };
                string checkMsg = null;

                // Comma-separated markers that identify local file paths inside list values;
                // CheckUploadData uses its own defaults when this element is absent.
                string uploadFileSign = Doc.Root.Element("UploadFileSign")?.Value;

                //按程式上傳
                foreach (var el in Doc.Root.Element("Pros").Elements())
                {
                    try
                    {
                        string proid = el.Name.ToString();
                        if (proid.IsNull())
                        {
                            MessageBox.Show("上傳程式代號為空");
                            continue;
                        }

                        var ds = GetProDatas(proid);
                        if (ds.IsNull())
                            continue;

                        log.AppendLine(ds.Serialize(Formatting.None) + " ||| ");

                        string ignoreCode = el.Element("UploadIgnoreCode")?.Value;
                        bool.TryParse(el.Element("ErrorIgnore")?.Value, out bool errorIgnore);

                        // Collects successful responses per api; Run acts on them after all of
                        // this program's records are processed.
                        OfflineAfter after = new OfflineAfter(el);

                        var pro = await ProgramSettings.CreateAsync(proid, false);

                        // Maps each record's local id to the id returned by the server.
                        // UploadFormat's parentid type reads it, so a parent record must come
                        // before its children in the queue to be mapped.
                        Dictionary<string, string> saveIds = new Dictionary<string, string>();

                        // The loop walks a copy so records can be removed from the cached list
                        // while iterating.
                        foreach (Dictionary<string, string> d in ds.ToList())
                        {
                            string api = d.Get("OffLine_Api");
                            if (api.IsNull())
                                continue;

                            //校驗有沒有上傳的必要
                            var cs = await UploadCheck(api, el, d);
                            // False drops the record without posting; NoData leaves it queued for
                            // a later run.
                            if (cs == CheckState.False)
                            {
                                ds.Remove(d);
                                continue;
                            }
                            else if (cs == CheckState.NoData)
                                continue;

                            //上傳檔案後回傳Id
                            string pageid = d.Get("OffLine_PageID");
                            PageSettings ps = pro.PageSettings.Get2(pageid);
                            if (ps != null)
                            {
                                if (api.IsNull())
                                    api = ps.ApiUrl ?? ps.ApiUrl2;

                                ps.State = DataState.New;
                                foreach (var fs in ps.Fields.Values)
                                {
                                    var fs_ControlType = fs.ControlType;
                                    // The unsigned subtraction selects control types whose numeric
                                    // values are 10 to 13, plus Cameras. Their JSON list values
                                    // hold local paths and are replaced by the uploaded file id. A
                                    // failed upload sets checkMsg, which ends this field loop, the
                                    // record loop and the program loop.
                                    if ((uint)(fs_ControlType - 10) <= 3u || fs_ControlType == ControlType.Cameras)
                                    {
                                        string value = d.Get(fs.Field);
                                        if (value.IsList())
                                        {
                                            FileModel f = (FileModel)value.DeserializeObject<string[]>();
                                            f.Field = fs;

                                            string s = (await A.Request.UploadFilesAsync(f))?.Id;

                                            if (long.TryParse(s, out _))
                                                d[fs.Field] = s;
                                            else
                                                checkMsg = "離線檔案上傳失敗，可能網絡不穩定,後續數據無法上傳，請稍後再試";
                                        }
                                    }
                                    var fs_DefaultType = fs.DefaultType;
                                    // Default types with values 7 or 8 let UpdateAutoID fill the
                                    // record before it is posted.
                                    if ((uint)(fs_DefaultType - 7) <= 1u)
                                        A.Request.UpdateAutoID(ps, d);
                                    if (checkMsg != null)
                                        break;
                                }
                            }
                            if (checkMsg != null)
                                break;

                            await UploadFormat(api, d, el, saveIds);

                            // Posting uses a copy, so the bookkeeping keys removed below stay on
                            // the queued record in case it remains queued and must be uploaded
                            // again.
                            Dictionary<string, string> postDic = new Dictionary<string, string>(d);

                            //上傳數據
                            bool b = true;
                            // CheckUploadData is skipped on iOS; elsewhere a failed file upload
                            // skips this record without stopping the others.
                            if (!Common.CurrentApp.IsIOS)
                            {
                                b = await CheckUploadData(postDic, uploadFileSign);
                            }
                            if (b)
                            {
                                string id = postDic.Get("id");

                                postDic.Remove("OffLine_PageID");
                                postDic.Remove("OffLine_Api");
                                postDic.Remove("id");

                                log.AppendLine(api + " ||| ");
                                string json = postDic.Serialize(Formatting.None);
                                log.AppendLine(json + " ||| ");

                                string dbtxt = await apiRequest.PostAsync<string>(api, postDic);

                                log.AppendLine(dbtxt + " ||| ");
                                postDic = null;
                                var apiDatas = ApiDatas.Parse(dbtxt);
                                if (apiDatas.IsSuccess)
                                {
                                    isUploaded = true;
                                    ds.Remove(d);

                                    // The server id from the response data is paired with the
                                    // local id for later parentid mapping.
                                    saveIds[id] = apiDatas.Data.Get("id");
                                    after.Add(api, apiDatas.Data);
                                }
                                else
                                {
                                    // A code counts as ignored when ErrorIgnore is true, or when
                                    // it is nonzero and equals UploadIgnoreCode. Ignored and other
                                    // errors both park the record on the server; only other errors
                                    // add a message built from ErrorMsg and ErrorDetail to the
                                    // failure list shown at the end.
                                    if (errorIgnore || (apiDatas.ErrorCode != 0 && apiDatas.ErrorCode.ToString() == ignoreCode))//錯誤忽略
                                    {
                                        if (await UploadTempData(api, pro.ProID, json, apiDatas))
                                            ds.Remove(d);
                                    }
                                    else
                                    {
                                        string tag = apiDatas.ErrorMsg.Default(apiDatas.ErrorDetail);
                                        if (!tags.Contains(tag))
                                            tags.Add(tag);

                                        if (await UploadTempData(api, pro.ProID, json, apiDatas))
                                            ds.Remove(d);
                                    }
                                }
                            }
                        }

                        await after.Run();
                        foreach (var s in after.Logs)
                        {
                            log.AppendLine(s + " ||| ");
                        }

                        // The program's remaining queue is written at once, without the
                        // delayed-save guard.
                        await SaveProDatas(proid, false);

                        if (checkMsg != null)
                            break;
                    }
                    catch (Exception ex)
                    {
                        Common.WriteError(ex);
                    }
                }

                // A file upload failure message replaces the summary. Otherwise a toast appears
                // only when something was uploaded and nothing failed, and any failures are listed
                // together.
                if (checkMsg != null)
                    MessageBox.Show(checkMsg);
                else
                {
                    if (isUploaded && tags.Count == 0)
                        MessageBox.Toast("離線數據上傳完成", ToastLength.Long);

                    if (tags.Count > 0)
                        MessageBox.Show("離線數據上傳部分失敗：" + string.Join(Environment.NewLine, tags));
                }

                // The cache is cleared so later reads reload the queues from the store.
                _CacheProDatas.Clear();

                // The accumulated request and response log is posted only when the setting has an
                // IsPostLog element.
                if (Doc.Root.Element("IsPostLog") != null)
                    WelretraCommon.Models.Log.Post(new WelretraCommon.Models.LogRequest { Log = log.ToString(), Userid = Common.UD?.Id });
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                IsUploading = false;
                MessageBox.CloseProgress("IsUploading");
            }
        }

        /// <summary>
        /// Always discards the parsed setting and refetches it from the server when online. If that
        /// leaves _Doc null, a message is shown, and the next read of Doc falls back to the stored
        /// OffLineSetting copy.
        /// </summary>
        private static async Task InitDoc()
        {
            _Doc = null;

            if (_Doc == null)
            {
                if (Common.IsOnline)
                {
                    var r = await A.Request.RequestSettingAsync("pro/appSetting/getAll?proId=OffLine");
                    string json = r?.Setting;
                    if (!json.IsNull())
                    {
                        try
                        {
                            _Doc = XDocument.Parse(json);
                        }
                        catch { }
                    }
                }
                if (_Doc == null)
                    MessageBox.Show("讀取離線設定失敗");
            }
        }

        /// <summary>
        /// 格式化數據
        /// </summary>
        /// <param name="api"></param>
        /// <param name="data"></param>
        async static Task UploadFormat(string api, Dictionary<string, string> data,XElement tel, Dictionary<string, string> idMap)
        {
            var uformat = tel.Element("UploadFormat");
            if (uformat?.HasElements == true && data != null)
            {
                foreach (var el in uformat.Elements())
                {
                    string apr = el.Element("Api").Value;

                    if (api.StartsWith(apr))
                    {
                        var fels = el.Element("Fields")?.Elements();
                        if (fels != null)
                        {
                            foreach (XElement fel in fels)
                            {
                                string name = fel.Name.ToString();
                                switch (fel.Element("Type")?.Value.ToLower())
                                {
                                    case "file":
                                        var v = data.Get(name);
                                        if (v.IsList())
                                        {
                                            var am = (FileModel)v.DeserializeObject<string[]>();
                                            string format = fel.Element("Format")?.Value;
                                            if (format?.Length > 0)
                                                am.FileFormat = format;
                                            string r = (await A.Request.UploadFilesAsync(am))?.Id;
                                            if (long.TryParse(r, out long id))//第一張有返回Id
                                                data[name] = r;
                                            else
                                                MessageBox.Show("離線檔案上傳失敗");
                                        }

                                        break;
                                    case "autoid":
                                        data[name] = A.Request.GetAutoID(fel.Element("Value")?.Value, data, true);
                                        break;
                                    case "parentid":
                                        string pid = data.Get(name);
                                        string pid2 = idMap.Get(pid);
                                        data[name] = pid2;
                                        break;
                                    default:
                                        var value = fel.Element("Value")?.Value;

                                        if (!value.IsNull())
                                            data[name] = value;
                                        break;
                                }
                            }
                        }

                        string s = el.Element("JavaScript")?.Value;
                        if (!s.IsNull())
                        {
                            s = new MyJavaScript() { Data = data }.Execute(s);
                            if (s.IsJson())
                            {
                                var d2 = s.ToDictionary();
                                foreach (string s2 in d2.Keys)
                                {
                                    data[s2] = d2[s2];
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 檢查離線數據是否符合上傳條件
        /// </summary>
        /// <param name="checkApi"></param>
        /// <param name="el"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private async static Task<CheckState> UploadCheck(string checkApi, XElement el, Dictionary<string, string> data)
        {
            var cels = el?.Elements("UploadCheck");
            if (cels != null && cels.Count()>0)
            {
                foreach (var cel in cels)
                {
                    var cs = await CheckData(checkApi, cel, data);
                    if (cs != CheckState.True)
                        return cs;
                }
            }
            return CheckState.True;
        }

        /// <summary>
        /// 校驗離線及線上數據
        /// </summary>
        /// <param name="checkApi"></param>
        /// <param name="cel"></param>
        /// <param name="data"></param>
        /// <returns>true:上傳離線數據 false:不上傳離線數據, NoData:停止上傳此項，執行下一項</returns>
        async static Task<CheckState> CheckData(string checkApi, XElement cel, Dictionary<string, string> data)
        {
            try
            {
                string js = cel.Element("JavaScript")?.Value;

                string api = cel.Element("Api")?.Value;
                string checkApi2 = cel.Element("CheckApi")?.Value;

                string check = cel.Element("Check")?.Value;

                string dv = cel.Element("DateField")?.Value;
                if (dv.IsNull() == false)
                {
                    foreach(string l in dv.Split(','))
                    {
                        if(DateTime.TryParse(data.Get(l),out DateTime dt))
                        {
                            if (dt > A.Request.Now(true))
                                return CheckState.NoData;
                        }
                    }
                }

                if (api.IsNull())
                {
                    if (!js.IsNull())
                    {
                        var js2 = new MyJavaScript { Data = data };
                        string s2 = js2.Execute(js);
                        if (s2 != null && bool.TryParse(s2, out bool b))
                            return b ? CheckState.True : CheckState.False;
                    }
                    return CheckState.True;
                }

                if (!check.IsNull())
                {
                    if (!checkApi2.IsNull() && !checkApi.StartsWith(checkApi2))
                        return CheckState.True;

                    api = StringFormat.Format(api.SignParse(false), data);
                    var datas = (ApiDatas)await A.Request.GetAsync(api);
                    if (datas.IsSuccess == false)
                        return CheckState.NoData;

                    int count = datas.Datas.Count;

                    if (!js.IsNull())
                    {
                        var js2 = new MyJavaScript { Data = data, Datas = datas.Datas };
                        string s2 = js2.Execute(string.Format(js, count));
                        if (s2 != null && bool.TryParse(s2, out bool b))
                            return b ? CheckState.True : CheckState.False;

                    }

                    // Check is an operator followed by a number. For example, ">0" with 3 rows
                    // gives True and "=0" with 3 rows gives False; an unknown operator falls
                    // through to True.
                    if (int.TryParse(check.Substring(1), out int v))
                    {
                        switch (check[0])
                        {
                            case '=':
                                return count == v ? CheckState.True : CheckState.False;
                            case '>':
                                return count > v ? CheckState.True : CheckState.False;
                            case '<':
                                return count < v ? CheckState.True : CheckState.False;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return CheckState.True;
        }

        /// <summary>
        /// The upload decision per record: post it, drop it, or keep it queued for later.
        /// </summary>
        enum CheckState { True, False, NoData }

        /// <summary>
        /// 上傳文件
        /// </summary>
        /// <param name="formFields">表单</param>
        /// <param name="fs">屬性設置</param>
        /// <param name="files">選取文件</param>
        /// <returns></returns>
        public static ApiFile UploadFiles(Dictionary<string, string> formFields = null, FieldSettings fs = null, params string[] files)
        {
            ApiFile result = new ApiFile();
            if (files != null)
            {
                result.Id = files.Serialize(Formatting.None);
                foreach (string file in files)
                {
                    result.Files.Add(new ApiFile() { Id = file, Url = file });
                }
            }
            return result;
        }

        /// <summary>
        /// 獲取文件
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static ApiFile GetFiles(string value)
        {
            var result = new ApiFile();
            if (value.IsNull())
                return result;

            try
            {
                if (value.IsList())
                {
                    foreach (string file in value.DeserializeObject<string[]>())
                    {
                        result.Files.Add(new ApiFile() { FileName = Path.GetFileName(file), Url = file });
                    }
                }
                else
                {
                    string s = Path.GetFileName(value);
                    if (s != value)
                        result.Files.Add(new ApiFile() { FileName = s, Url = value });
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return result;
        }

        /// <summary>
        /// 上傳數據異常的校驗
        /// </summary>
        /// <param name="apI"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        async public static Task<bool> UploadTempData(string apI, string proId,string json, ApiDatas data)
        {
            JObject o = null;
            if (data.Json.IsJson())
            {
                o = JObject.Parse(data.Json);
                o["version"] = Base.AppVersion.VersionString;
                o["os"] = Device.RuntimePlatform + DeviceInfo.VersionString;
                o["phone"] = $"{DeviceInfo.Manufacturer} {DeviceInfo.Name} {DeviceInfo.DeviceType} {DeviceInfo.Model}";
            }

            var r = await A.Request.PostObjectAsync("baseinfo/offlineTemp/create",
                new { proId, Api = apI, Json = json, data0 = o?.ToString() ?? data.Json, data.ErrorMsg });
            return ((ApiDatas)r).IsSuccess;
        }

        /// <summary>
        /// 上傳數據之前檢查
        /// </summary>
        /// <returns></returns>
        async static Task<bool> CheckUploadData(Dictionary<string, string> d, string sign)
        {
            string[] sp = sign?.Split(',') ?? new string[2] { "storage", "Application" };
            foreach (string key in d.Keys.ToList())
            {
                string v = d[key];
                if (v.IsList() && v.IndexOfAny(sp) != -1)
                {
                    var fm = (FileModel)v.DeserializeObject<string[]>();
                    string r = (await A.Request.UploadFilesAsync(fm))?.Id;
                    if (long.TryParse(r, out long rd))
                        d[key] = r;
                    else
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the cached queue for a program and loads it from the store on first use; stored
        /// text of 60 characters or fewer counts as empty. The same list is returned on each call
        /// until the cache is cleared, so additions and removals by callers are what SaveProDatas
        /// persists.
        /// </summary>
        public static List<Dictionary<string, string>> GetProDatas(string proid = null)
        {
            if (proid == null)
                proid = Common.CurrentPro.ProID;

            string key = proid + "_Datas";
            var datas = _CacheProDatas.Get2(key);
            if (datas == null)
            {
                var txt = GetOffLineData(key);
                if (txt?.Length>60)
                    datas = Extend.ConvertList(txt);

                if (datas == null)
                    datas = new List<Dictionary<string, string>>();
                _CacheProDatas[key] = datas;
            }
            return datas;
        }

        /// <summary>
        /// 保存緩存數據
        /// </summary>
        /// <param name="proid"></param>
        /// <param name="isDelay"></param>
        /// <returns></returns>
        public static async Task SaveProDatas(string proid = null, bool isDelay = true)
        {
            try
            {
                if (isDelay)
                {
                    if (_IsSaving)
                        return;

                    _IsSaving = true;
                    await Task.Delay(3000);
                }

                if (proid == null)
                    proid = Common.CurrentPro?.ProID;

                if (!proid.IsNull())
                {
                    string key = proid + "_Datas";

                    var datas = _CacheProDatas.Get2(key);
                    if (datas != null)
                        SetOffLineDataAsync(key, datas.Serialize(Formatting.None));
                }

                if (isDelay)
                    _IsSaving = false;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Guard for the delayed write in SaveProDatas, kept apart from IsSaveing.
        /// </summary>
        static bool _IsSaving;
    }
}
