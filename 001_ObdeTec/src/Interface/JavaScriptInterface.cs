/*
 * Lets JavaScript running in a HybridWebView call into the app through a single string entry
 * point, Run(type, value), where the type names a JsType member and the value is a plain string or
 * a JSON text. A few requests are answered at once through Run's return value. Most are marshalled
 * to the main thread through Invoke, and anything Invoke doesn't handle falls through to the
 * awaiting InvokeAsync. Outcomes that arrive later, such as a scanned code, a picked file or a
 * position change, are pushed back into the page by Result, which evaluates an app_result call in
 * the web view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using ObdeTec.Controls;
using WelretraCommon;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Interface
{
    /// <summary>
    /// Each instance is bound to one web view, and it pushes every asynchronous answer back into
    /// that view.
    /// </summary>
    public class JavaScriptInterface
    {
        HybridWebView webView;
        /// <summary>
        /// Static, so all instances share the same dictionary.
        /// </summary>
        public static Dictionary<string, string> Caches = new Dictionary<string, string>();
        /// <summary>
        /// Request kinds that JavaScript names by string; Run matches the text against these member
        /// names with Enum.TryParse, so any text that fails to parse is ignored.
        /// </summary>
        enum JsType
        {
            UserData,
            Token,
            OpenProgress,
            CloseProgress,
            SetCache,
            GetCache,
            GetCacheAsync,
            ControlMap,
            Invoke,
            SaveFile,
            QRCode,
            ShowUrl,
            ShowUrlCurrent,
            Jint,
            Reload,
            Pop,
            PushPage,
            Navigation,
            SetRoot,
            SetBrightness,
            Position,
            LogError,
            Camera,
            Notification,
            SetBadge,
            GetFiles,
            Open,
            AppInfo,
            DeviceInfo,
            ShowMessage,
            Confirm,
            Logout,
            SetToken,
            FileUpload,
            Encrypt,
            Decrypt
        }
        public JavaScriptInterface(HybridWebView HyWebView)
        {
            webView = HyWebView;
        }
        public ProgramSettings Pro
        {
            get
            {
                return Common.CurrentPro;
            }
        }
        IContentPage _Page;
        /// <summary>
        /// Created by the first Position request and kept, so later requests refresh it instead of
        /// attaching another PositionChanged handler.
        /// </summary>
        Position Pos;
        /// <summary>
        /// Looked up from the web view's parent on first access and then cached, so later changes
        /// to the hosting page are not picked up.
        /// </summary>
        IContentPage Page
        {
            get
            {
                if (_Page == null)
                {
                    _Page = webView.ParentIContentPage();
                }
                return _Page;
            }
        }
        public void Return()
        {
            Common.MainInvoke(() =>
            {
                Common.PageInfo.CurrentPage.Navigation.PopAsync();
            }, nameof(Return));
        }
        public void Message(string msg)
        {
            Common.MainInvoke(() =>
            {
                MessageBox.Show(msg);
            }, nameof(Message));
        }
        public void EvaluateJavascript(string js)
        {
            Common.MainInvoke(() =>
            {
                _ = webView.EvaluateJavaScriptAsync(js);
            }, nameof(EvaluateJavascript));
        }
        public void Camere(string guid)
        {
            
        }
        public void Finish()
        {
            try
            {
                Common.MainInvoke(() =>
                {
                    Common.PageInfo.CurrentPage.Navigation.PopAsync();
                }, nameof(Finish));
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteLine(ex.ToString(), false);
            }
        }
        /// <summary>
        /// Serializes with JsonConvert, whereas Run's UserData case uses the Serialize extension on
        /// the same data.
        /// </summary>
        public string GetUserData()
        {
            return JsonConvert.SerializeObject(Common.UD.Datas);
        }
        /// <summary>
        /// Returns a value only for the cases handled inline: UserData, Token, GetCache, Jint,
        /// AppInfo, DeviceInfo, Encrypt and Decrypt. Every other recognised type is queued onto the
        /// main thread and returns null at once. An unparseable type, or an exception from any
        /// inline case, also returns null, and the exception is logged through WriteError.
        /// </summary>
        public string Run(string type, string value)
        {
            try
            {
                if (Enum.TryParse(type, out JsType jt))
                {
                    switch (jt)
                    {
                        case JsType.UserData:
                            return Common.UD.Datas.Serialize(); 
                        case JsType.Token:
                            return WelretraCommon.Essentials.ApiRequest.Token;
                        case JsType.GetCache:
                            return WelretraCommon.Essentials.Cache.GetPropertie(value);
                        case JsType.Jint:
                            // Runs the value as a script in a fresh MyJavaScript instance, so no
                            // script state carries over between calls.
                            var mjs = new MyJavaScript();
                            return mjs.Execute(value);
                        case JsType.AppInfo:
                            var appi = new Dictionary<string, string>();
                            // Reads every public static property of AppInfo and then
                            // VersionTracking into one map by property name; if both types had a
                            // property with the same name, the later VersionTracking value would
                            // overwrite the first.
                            foreach (var p in typeof(AppInfo).GetProperties(BindingFlags.Public | BindingFlags.Static))
                            {
                                appi[p.Name] = p.GetValue(null)?.ToString();
                            }
                            foreach (var p in typeof(VersionTracking).GetProperties(BindingFlags.Public | BindingFlags.Static))
                            {
                                appi[p.Name] = p.GetValue(null)?.ToString();
                            }
                            var appis = appi.Serialize();
                            // Besides being returned, the JSON is also pushed to app_result, so
                            // script can take it either way.
                            Result(jt, appis);
                            return appis;
                        case JsType.DeviceInfo:
                            var di = new Dictionary<string, string>();
                            foreach (var p in typeof(DeviceInfo).GetProperties(BindingFlags.Public | BindingFlags.Static))
                            {
                                di[p.Name] = p.GetValue(null)?.ToString();
                            }
                            var dis = di.Serialize();
                            Result(jt, dis);
                            return dis;
                        case JsType.SetToken:
                            // A JSON token is encrypted before it is stored, while a non-JSON
                            // value is stored as it is; the case then breaks, so Run returns null.
                            if (value.IsJson())
                            {
                                value = WelretraCommon.Essentials.Common.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
                            }
                            WelretraCommon.Essentials.ApiRequest.Token = value;
                            break;
                        case JsType.Encrypt:
                            return WelretraCommon.Essentials.Common.Encrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
                        case JsType.Decrypt:
                            return WelretraCommon.Essentials.Common.Decrypt(value, "ENCRYPTION_KEY_PLACEHOLDER");
                        default:
                            // Every remaining type touches UI or navigation, so it is dispatched
                            // to the main thread; the returned null means no immediate answer.
                            Common.MainInvoke(() =>
                            {
                                Invoke(jt, value);
                            }, "Run");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
            return null;
        }
        /// <summary>
        /// Runs on the main thread. It handles the synchronous UI and navigation requests and
        /// passes any other type to InvokeAsync.
        /// </summary>
        void Invoke(JsType jt, string value)
        {
            switch (jt)
            {
                case JsType.OpenProgress:
                    MessageBox.OpenProgress(value);
                    return;
                case JsType.CloseProgress:
                    MessageBox.CloseProgress(value);
                    return;
                case JsType.SetCache:
                    // Expects a JSON array whose first element is the property name and whose
                    // second is its value; "Propertie" is passed as the third argument.
                    var pros = value.DeserializeObject<List<string>>();
                    WelretraCommon.Essentials.Cache.SetPropertie(pros[0], pros[1], "Propertie");
                    return;
                case JsType.ControlMap:
                    // Value is either a bare map key or JSON with name, value, controlName, pageid
                    // and data, where data may be an object or a list.
                    string key = null, val = null, field = null;
                    object data = null;
                    IContentPage page = null;
                    if (value.IsJson())
                    {
                        var dicps = value.ToDictionary();
                        key = dicps.Get("name");
                        val = dicps.Get("value");
                        field = dicps.Get("controlName");
                        // An unknown or missing pageid leaves page null, and the next step then
                        // falls back to the current page.
                        page = IContentPage.GetPage(dicps.Get("pageid"));
                        var pdata = dicps.Get("data");
                        if (pdata.IsJson())
                        {
                            data = pdata.ToDictionary();
                        }
                        else if (pdata.IsList())
                        {
                            data = pdata.ConvertList();
                        }
                    }
                    else
                    {
                        key = value;
                    }
                    page ??= Common.PageInfo.CurrentPage2;
                    if (page != null)
                    {
                        // A named control that implements IControlMap takes priority over the
                        // page, and the method returns once it is set. If the control is missing
                        // or lacks that interface, the value goes to the page's own maps instead.
                        if (!field.IsNull())
                        {
                            var mc = page.FindView(field) as IControlMap;

                            if (mc != null)
                            {
                                if (!key.IsNull())
                                {
                                    mc.Maps.SetMapValue(key, val, data);
                                }
                                else
                                {
                                    // With no key, the control element itself is passed as the map
                                    // target.
                                    mc.Maps.SetMapValue(mc as Element, val, data);
                                }
                                return;
                            }
                        }
                        if (!key.IsNull())
                        {
                            page.Maps.SetMapValue(key, val, data);
                        }
                        else
                        {
                            page.Maps.SetMapValue(page, val, data);
                        }
                        
                    }
                    return;
                case JsType.Invoke:
                    // Follows the same JSON shape and the same resolution as ControlMap: a bare
                    // string is taken as the method name, a named control is tried first, and
                    // otherwise the page is used. Nothing runs when the method name is empty.
                    string method = null, target = null;
                    IContentPage pid = null;
                    data = null;
                    if (value.IsJson())
                    {
                        var dics = value.ToDictionary();
                        method = dics.Get("name");
                        target = dics.Get("controlName");
                        pid = IContentPage.GetPage(dics.Get("pageid"));
                        var ddata = dics.Get("data");
                        if (ddata.IsJson())
                        {
                            data = ddata.ToDictionary();
                        }
                        else if (ddata.IsList())
                        {
                            data = ddata.ConvertList();
                        }
                    }
                    else
                    {
                        method = value;
                    }
                    pid ??= Common.PageInfo.CurrentPage2;
                    if (pid != null)
                    {
                        if (!method.IsNull())
                        {
                            if (!target.IsNull())
                            {
                                var tc = pid.FindView(target);
                                if (tc != null)
                                {
                                    tc.InvokeMethod(method, data);
                                    return;
                                }
                            }
                            pid.InvokeMethod(method, data);
                        }
                    }
                    return;
                case JsType.SaveFile:
                    // Expects JSON with fileName and base64. On iOS the bytes are saved and then
                    // handed to the share sheet; elsewhere they are written into the app's
                    // download folder.
                    var dicfile = value.ToDictionary();
                    var fileName = dicfile.Get("fileName");
                    var buffer = Convert.FromBase64String(dicfile.Get("base64"));
                    if (Common.CurrentApp.IsIOS)
                    {
                        FileManage.ShareFile(FileManage.SaveFile(buffer, fileName));
                    }
                    else
                    {
                        var downloadDir = Common.CrossCommon.FilePath("download");
                        var savePath = Path.Combine(downloadDir, fileName);
                        // Stops the write if fileName, once combined and normalised, would point
                        // outside the download folder, for example through "../".
                        if (!IsWithinFolder(downloadDir, savePath))
                        {
                            return;
                        }
                        File.WriteAllBytes(savePath, buffer);
                        // Shows the user a notice naming the saved file.
                        MessageBox.Show($"已保存至DownLoad/{fileName}，");
                    }
                    
                    return;
                case JsType.QRCode:
                    Common.GetBarcode((string r) =>
                    {
                        // A null result from the scanner gets no callback, so script hears nothing
                        // back.
                        if(r == null)
                        {
                            return;
                        }
                        Result(jt, r);
                    });
                    return;
                case JsType.ShowUrl:
                    UrlButton.ShowUrl(value);
                    return;
                case JsType.ShowUrlCurrent:
                    if (value.IsJson())
                    {
                        var dicUrlC = value.ToDictionary();
                        // The Hybrid flag is read with the third argument of Get set to true and
                        // passed through IsTrue; a plain string value gets the one-argument
                        // overload.
                        UrlButton.ShowUrlCurrent(dicUrlC.Get("url"), dicUrlC.Get("title"), dicUrlC.Get("Hybrid", null, true).IsTrue());
                    }
                    else
                    {
                        UrlButton.ShowUrlCurrent(value);
                    }
                    return;
                case JsType.Reload:
                    webView.Reload();
                    return;
                case JsType.Pop:
                    Page?.Navigation.PopAsync();
                    return;
                case JsType.PushPage:
                    var dic = value.ToDictionary();
                    // The page key must hold a type name that Type.GetType can resolve, and the
                    // type needs a public parameterless constructor for Activator.
                    var pageo = Activator.CreateInstance(Type.GetType(dic.Get("page")));
                    // A new IContentPage inherits the current page's Pro, plus optional page
                    // settings (pageid), data and title, only when the hosting page has a Pro.
                    // Otherwise any Page type is pushed bare through the web view's own
                    // navigation. An object that is not a Page is dropped.
                    if (Page?.Pro != null)
                    {
                        if (pageo is IContentPage icpage)
                        {
                            icpage.Pro = Page.Pro;
                            var pageid = dic.Get("pageid");
                            if (pageid != null)
                            {
                                var ps = Page.Pro.PageSettings.Get2(pageid);
                                if (ps != null)
                                {
                                    icpage.PageSetting = ps;
                                }
                            }
                            var datas = dic.Get("data");
                            if (datas != null && datas.IsJson())
                            {
                                icpage.Data = datas.ToDictionary();
                            }
                            var title = dic.Get("title");
                            if (title != null)
                            {
                                icpage.Title = title;
                            }
                            Page.Navigation.PushAsync(icpage);
                            return;
                        }
                    }
                    if (pageo is Page apage)
                    {
                        webView.Navigation.PushAsync(apage);
                        return;
                    }
                    break;
                case JsType.Navigation:
                    ShowPage(value);
                    break;
                case JsType.SetRoot:
                    Common.CurrentApp.SetMainPage();
                    break;
                case JsType.SetBrightness:
                    if (float.TryParse(value, out float bril))
                    {
                        Common.CrossCommon.Brightness = bril;
                    }
                    break;
                case JsType.Position:
                    if (Pos == null)
                    {
                        Pos = new Position();
                        // Not wrapped as a string: isString is false, so a JavaScript object
                        // literal such as {lat:1.5,lng:2.5} is passed straight to app_result.
                        Pos.PositionChanged += (s, e) => {
                            Result(jt, $"{{lat:{e.Latitude},lng:{e.Longitude}}}", false);
                        };
                        Pos.SetValue(Pos.Pos);
                    }
                    else
                    {
                        Pos.RefreshAsync();
                    }
                    break;
                case JsType.LogError:
                    // Each LogError request replaces the single "JsLogError" action, so errors are
                    // reported to whichever web view registered last.
                    WelretraCommon.Essentials.Common.Actions["JsLogError"] = (je) =>
                    {
                        Result(jt, je?.ToString());
                    };
                    break;
                case JsType.Notification:
                    var dicNotify = value.ToDictionary();
                    // A badge that is missing or not a number is sent as null rather than 0.
                    int? badge = null;
                    if (int.TryParse(dicNotify.Get("badge"), out int badgen))
                    {
                        badge = badgen;
                    }
                    Common.CrossCommon.SendNotification(dicNotify.Get("title"), dicNotify.Get("content"), dicNotify.Get("data").ToDictionary(), badge);
                    break;
                case JsType.SetBadge:
                    if (int.TryParse(value, out int bgi))
                    {
                        Common.CrossCommon.SetBadge(bgi);
                    }
                    break;
                case JsType.Open:
                    _ = Launcher.OpenAsync(value);
                    break;
                case JsType.ShowMessage:
                    MessageBox.Show(value);
                    break;
                default:
                    InvokeAsync(jt, value);
                    break;
            }
        }
        /// <summary>
        /// async void, so callers never await it and the exceptions it raises do not reach Run's
        /// catch. Each result is delivered only through Result.
        /// </summary>
        async void InvokeAsync(JsType jt, string value)
        {
            switch (jt)
            {
                case JsType.GetCacheAsync:
                    var p = await WelretraCommon.Essentials.Cache.GetPropertieAsync(value);
                    Result(jt, p);
                    return;
                case JsType.Camera:
                    var cp = new Views.CameraPage(true);
                    var buffer = await cp.OpenCamera();
                    if (buffer != null)
                    {
                        Result(jt, Convert.ToBase64String(buffer));
                    }
                    return;
                case JsType.GetFiles:
                    // A missing, invalid or non-positive count becomes 1. For example, "0" or
                    // "abc" gives max = 1, so one image is returned as a single result.
                    int.TryParse(value, out int max);
                    if (max <= 0)
                    {
                        max = 1;
                    }
                    var fs = await FileManage.PickPhotosAsync(null, false, max);
                    if (fs.IsNull())
                    {
                        return;
                    }
                    if (max == 1)
                    {
                        Result(jt, Convert.ToBase64String(fs[0].Bytes));
                    }
                    else
                    {
                        // For several images, one app_result call per file is sent, followed by
                        // "GetFilesEnd" with an empty value so script knows the batch is complete.
                        foreach (var fr in fs)
                        {
                            Result(jt, Convert.ToBase64String(fr.Bytes));
                        }
                        Result($"{jt}End", "");
                    }
                    return;
                case JsType.Confirm:
                    var isOK = await MessageBox.ConfirmAsync(null, value);
                    // Only a confirmation gets a callback; cancelling sends nothing.
                    if (isOK)
                    {
                        Result(jt, "");
                    }
                    return;
                case JsType.Logout:
                    // Order matters: listeners are told first, then the server logout runs, then
                    // the local user data is deleted, and finally the root is replaced with
                    // InfoPage.
                    MyMessagingCenter.Send(EventType.Logout, null);
                    await A.Request.GetAsync("App/Logout");
                    await Common.UD.Delete();
                    Common.CurrentApp.SetMainPage(new Views.Api.InfoPage());
                    return;
                case JsType.FileUpload:
                    // Reads max from JSON. A missing or invalid value leaves 0 after TryParse,
                    // which selects the single-file path in file mode.
                    var dicUp = value.ToDictionary();
                    max = -1;
                    int.TryParse(dicUp.Get("max"), out max);
                    var ids = new List<string>();
                    // The "File" setting uses the general file picker; any other setting uses the
                    // photo picker with max passed through.
                    if (Common.Xaml.GetSetting("FileUpload") == "File")
                    {
                        if (max > 1)
                        {
                            var pfs = await Xamarin.Essentials.FilePicker.PickMultipleAsync();
                            if (pfs != null)
                            {
                                foreach (var pf in pfs)
                                {
                                    // Post-decrement caps the uploads at max. With max = 3, files
                                    // one to three are uploaded and the loop stops when it reaches
                                    // a fourth.
                                    if (max-- == 0)
                                    {
                                        break;
                                    }
                                    var pr = await A.Request.UploadFileAsync(pf.FullPath);
                                    if (pr.IsSuccess)
                                    {
                                        ids.Add(pr.Id);
                                    }
                                }
                            }
                        }
                        else
                        {
                            var pf = await Xamarin.Essentials.FilePicker.PickAsync();
                            if (pf != null)
                            {
                                var pr = await A.Request.UploadFileAsync(pf.FullPath);
                                if (pr.IsSuccess)
                                {
                                    ids.Add(pr.Id);
                                }
                            }
                        }
                    }
                    else
                    {
                        var pfs = await FileManage.PickPhotosAsync(null, false, max);
                        if (pfs != null)
                        {
                            foreach (var fr in pfs)
                            {
                                var pr = await A.Request.UploadFileAsync(fr.FileName);
                                if (pr.IsSuccess)
                                {
                                    ids.Add(pr.Id);
                                }
                            }
                        }
                    }
                    // Only successful uploads contribute ids, joined with commas, for example
                    // "12,15"; if none succeed, no callback is made.
                    if (ids.Count > 0)
                    {
                        Result(jt, string.Join(",", ids));
                    }
                    return;
            }
        }
        /// <summary>
        /// Normalises both paths and checks by ordinal prefix. The root gets exactly one trailing
        /// separator, so "/d/download" accepts "/d/download/a.txt" but rejects both
        /// "/d/downloads2/a.txt" and "/d/download/../x". An empty folder is read as the current
        /// directory.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
        /// <summary>
        /// Marshals through EvaluateJavascript, so it can be called from any thread. With isString
        /// set, single quotes in the value become double quotes before it is wrapped in single
        /// quotes, so "it's" is sent as app_result('QRCode','it"s');.
        /// </summary>
        void Result(object name,string value="",bool isString = true)
        {
            if (isString)
            {
                value = $"'{value.ReplaceAll("'", @"""")}'";
            }
            EvaluateJavascript($"app_result('{name}',{value});");
        }
        /// <summary>
        /// Reads JSON with proid, xaml, node, title, state, data, datas, pageid and field. When
        /// proid is given, a program is created and initialised first so that its Pro can be used.
        /// </summary>
        async void ShowPage(string value)
        {
            var dic = value.ToDictionary();
            var proid = dic.Get("proid");
            string xmal = dic.Get("xaml"), node = dic.Get("node"), title = dic.Get("title"), state = dic.Get("state");
            var data = dic.Get("data").ToDictionary();
            var datas = dic.Get("datas").ToList2();
            Page p = null;
            var nav = webView.Navigation;
            ProgramSettings pro = null;
            Models.Program pg = null;
            if (!proid.IsNull())
            {
                pg = A.Common.CreateProgram(proid);
                pg.PageID = dic.Get("pageid");
                pg.Field = dic.Get("field");
                pg.Navigation = nav;
                pg.IsOpenOnMain = false;
                await pg.InitPro();
                pro = pg.Pro;
            }
            // Inline XAML takes precedence and builds a SimpleTemplatePage. Otherwise a program's
            // page comes from its page setting for pageid, and if that setting is missing it falls
            // back to the program's own GetPage.
            if (!xmal.IsNull())
            {
                p = new Views.SimpleTemplatePage(xmal, node, data)
                {
                    Pro = pro,
                    Datas = datas,
                    Title = title
                };
            }
            else if (pg != null)
            {
                DataState ds;
                // An unparseable state leaves ds at its default value.
                Enum.TryParse(state, out ds);
                p = pro?.PageSettings.Get2(pg.PageID)?.GetPage(data,false, ds) ??
                    await pg.GetPage();
            }
            Action go = () => {
                nav.PushAsync(p);
            };
            // The page is pushed on the main thread only when one was built; with neither xaml nor
            // proid, nothing is shown.
            if (p != null)
            {
                Common.MainInvoke(go, nameof(ShowPage));
            }
        }
    }
}
