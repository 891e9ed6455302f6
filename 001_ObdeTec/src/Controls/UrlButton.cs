/*
 * A button that turns its value into a URL and opens it according to its mode: in an in-app web
 * page, in a panorama or PDF viewer page, or through the system launcher. A click builds the URL
 * from the value, Data, the field format and the parent form's data, then dispatches on Mode to
 * the static helpers. The helpers are public, so other code can open panoramas, BIM views, floor
 * plans or PDFs directly. The panorama, BIM and plan helpers share one scheme for resolving paths
 * against the API root, and they inject the API token only into pages served from that root.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using ObdeTec.Resources;
using ObdeTec.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class UrlButton : MyButton
    {

        public override string Mode { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Url is only another name for Value, so setting it also runs the Value setter's layout
        /// visibility logic.
        /// </summary>
        public string Url { get => Value; set => Value = value; }
        public Dictionary<string, string> Data { get; set; }
        public UrlButton() : base()
        {
            this.Clicked += UrlButton_Clicked;
            this.IsNullValueVisible = false;
        }
        /// <summary>
        /// Mode is read from Field after the base constructor has run with the given settings.
        /// </summary>
        public UrlButton(FieldSettings fs) : base(fs)
        {
            this.Mode = Field.Mode;
            this.Clicked += UrlButton_Clicked;
            this.IsNullValueVisible = false;
        }
        /// <summary>
        /// The URL is built in this order. Data fills placeholders in the value. A non-empty field
        /// format then rebuilds the URL from Value with string.Format. An empty result falls back
        /// to the field's original default value. Last, the parent form's data is applied.
        /// </summary>
        private void UrlButton_Clicked(object sender, EventArgs e)
        {
            string url = this.Value;
            if (this.Data != null)
                url = StringFormat.Format(url, this.Data);
            if (this.Field?.Format?.IsNull() == false)
            {
                url = string.Format(Field.Format, this.Value);
            }
            if (url.IsNull())
                url = Field?.OriginalDefaultValue;

            url = StringFormat.Format(url, Field?.Parent?.GetFormDatas(false, false));

            try
            {
                // Only "Current" and the default branch use the built url. The panorama and PDF
                // branches pass the raw Value, and "BIM" and "3DModel" take no action.
                switch (Mode)
                {
                    case "Current":
                        UrlButton.ShowUrlCurrent(url, Field?.Name ?? Title, true);
                        break;
                    case "360":
                    case "Panorama":
                        ShowPanorama(this.Value, Field?.Name ?? this.Text);
                        break;
                    case "PDF":
                        ShowPdf(this.Value, Field?.Name);
                        break;
                    case "BIM":
                    case "3DModel":
                        break;
                    default:
                        UrlButton.ShowUrl(this.Field, this.Field?.Parent?.GetFormDatas(false, false), url);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors raised synchronously by any branch are logged here and are not shown to
                // the user.
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// An empty url falls back to the field's original default value. Both paths are then
        /// formatted with data, and a blank result opens nothing.
        /// </summary>
        public static void ShowUrl(FieldSettings _fs, Dictionary<string, string> data = null, string url = null)
        {
            try
            {
                if (url.IsNull() && _fs.OriginalDefaultValue != null)
                    url = StringFormat.Format(_fs.OriginalDefaultValue, data);
                else
                    url = StringFormat.Format(url, data);
                if (string.IsNullOrWhiteSpace(url))
                    return;
                // A "request:" prefix, matched case-insensitively, runs a request instead of
                // opening a page. For example, "request:abc" passes "abc", the text after the
                // 8-character prefix, to Request.Get and shows the result in a message box.
                if (url.ToLower().StartsWith("request:"))
                {
                    MessageBox.Show(Request.Get(url.Substring(8)));
                    return;
                }
                else
                    UrlButton.ShowUrl(url);
            }
            catch
            {
                MessageBox.Show(AppResources.urlerror + ":" + (url ?? string.Empty));
            }
        }
        /// <summary>
        /// Because this is async void, callers cannot await it. A failure in Launcher.OpenAsync is
        /// caught here and reported with the URL.
        /// </summary>
        public static async void ShowUrl(string url)
        {
            try
            {
                await Launcher.OpenAsync(url);
            }
            catch
            {
                MessageBox.Show(AppResources.urlerror + ":" + (url ?? string.Empty));
            }
        }
        /// <summary>
        /// A path starting with "/" gets the API root prepended, so "/a/b" becomes root + "/a/b".
        /// Navigation comes from the given view, or from the current page when no view is given.
        /// The returned WebView belongs to the pushed HtmlPage.
        /// </summary>
        public static async Task<WebView> ShowUrlCurrent(string url, string title = null, bool isHybridWebView = false, View view = null)
        {
            if (url.IsNull())
                return null;
            if (url.StartsWith("/"))
                url = ApiRequest.ApiRootUrl + url;
            INavigation na = view?.Navigation;
            if (na == null)
                na = Common.PageInfo.CurrentPage.Navigation;
            var hp = new HtmlPage() { Url = url, Title = title };
            await na.PushAsync(hp);
            return hp.WebView;
        }
        /// <summary>
        /// Waits for a configurable delay (1000 ms by default) so the page can load, then runs a
        /// script in the web view that hands it the API token. The script for each page type can be
        /// overridden in settings.
        /// </summary>
        private static async void SetToken(WebView wv, string type)
        {
            try
            {
                var xs = Common.ControlXaml;
                // A delay setting that is not an integer throws here, and the catch below logs it.
                await Task.Delay(int.Parse(xs.GetSetting("WebViewSetTokenDelay", "1000")));
                var js = xs.GetSetting("WebViewSetToken" + type, "window.jwt_access_token = '{0}'; localStorage.removeItem('jwt_access_token');localStorage.setItem('jwt_access_token','{0}');  function run() { if (window.init) init(); else setTimeout(run, 1000); } run();");
                // Replace is used instead of string.Format because the script's own braces would
                // make string.Format throw.
                js = js.Replace("{0}", ApiRequest.Token);
                // The script runs on the main thread. Errors thrown while starting the evaluation
                // are ignored.
                Common.MainInvoke(() =>
                {
                    try
                    {
                        wv.EvaluateJavaScriptAsync(js);
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Compares only the scheme, host and port, ignoring case. If either string is not an
        /// absolute URI, the result is false.
        /// </summary>
        private static bool IsApiRootUrl(string url)
        {
            if (!Uri.TryCreate(ApiRequest.ApiRootUrl, UriKind.Absolute, out var root)
                || !Uri.TryCreate(url, UriKind.Absolute, out var target))
                return false;
            return Uri.Compare(root, target, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
        /// <summary>
        /// Path resolution works as follows. A path beginning with "http" is used as is. "360/x"
        /// and "/360/x" are joined to the API root. A number such as "42" becomes root +
        /// "/360/index.html?opentype=app&amp;id=42". Any other path returns without any message.
        /// </summary>
        public static async void ShowPanorama(string path, string title = null)
        {
            if (path.IsNull())
            {
                MessageBox.Toast("沒有相關數據");
                return;
            }
            string url;
            string root = ApiRequest.ApiRootUrl;
            if (path.ToLower().StartsWith("http"))
            {
                url = path;
            }
            else if (path.StartsWith("360/"))
            {
                url = root + "/" + path;
            }
            else if (path.StartsWith("/360/"))
            {
                url = root + path;
            }
            else if (double.TryParse(path, out _))
            {
                url = root + "/360/index.html?opentype=app&id=" + path;
            }
            else
            {
                return;
            }
            if (title.IsNull())
                title = "全景圖";
            // Cookies are cleared before the page opens. The token is then injected only when the
            // URL is on the API server, so other sites never receive it.
            Common.CrossCommon.ClearCookies();
            var wv = await ShowUrlCurrent(url, title, true);
            if (IsApiRootUrl(url))
                SetToken(wv, "360");
        }
        /// <summary>
        /// Resolves paths like ShowPanorama, but under the "BIM" folder. It uses the "Bim" token
        /// script setting.
        /// </summary>
        public static async void ShowBIM(string path, string title = null)
        {
            if (path.IsNull())
            {
                MessageBox.Toast("沒有相關數據");
                return;
            }
            string url;
            string root = ApiRequest.ApiRootUrl;
            if (path.ToLower().StartsWith("http"))
            {
                url = path;
            }
            else if (path.StartsWith("BIM/"))
            {
                url = root + "/" + path;
            }
            else if (path.StartsWith("/BIM/"))
            {
                url = root + path;
            }
            else if (double.TryParse(path, out _))
            {
                url = root + "/BIM/index.html?opentype=app&id=" + path;
            }
            else
            {
                return;
            }
            if (title.IsNull())
                title = "BIM圖資";
            Common.CrossCommon.ClearCookies();
            var wv = await ShowUrlCurrent(url, title, true);
            if (IsApiRootUrl(url))
                SetToken(wv, "Bim");
        }
        /// <summary>
        /// Uses the same "360" folder rules as ShowPanorama, but a numeric id opens floorPlan.html
        /// instead of index.html. It uses the "Plan" token script setting.
        /// </summary>
        public static async void ShowPlan(string path, string title = null)
        {
            if (path.IsNull())
            {
                MessageBox.Toast("沒有相關數據");
                return;
            }
            string url;
            string root = ApiRequest.ApiRootUrl;
            if (path.ToLower().StartsWith("http"))
            {
                url = path;
            }
            else if (path.StartsWith("360/"))
            {
                url = root + "/" + path;
            }
            else if (path.StartsWith("/360/"))
            {
                url = root + path;
            }
            else if (double.TryParse(path, out _))
            {
                url = root + "/360/floorPlan.html?opentype=app&id=" + path;
            }
            else
            {
                return;
            }
            if (title.IsNull())
                title = "平面圖";
            Common.CrossCommon.ClearCookies();
            var wv = await ShowUrlCurrent(url, title, true);
            if (IsApiRootUrl(url))
                SetToken(wv, "Plan");

        }
        /// <summary>
        /// An http path is used directly. A numeric path is resolved through ApiFile.Parse; it must
        /// succeed and name a file ending in "pdf", otherwise the method stops, with a message only
        /// for a non-PDF file. Any other path is ignored.
        /// </summary>
        public static void ShowPdf(string path, string title = null)
        {
            if (path.IsNull())
                return;
            try
            {
                string fileName = null;
                string url;
                if (path.ToLower().Trim().StartsWith("http"))
                    url = path;
                else if (double.TryParse(path, out _))
                {
                    var f = ApiFile.Parse(path);
                    if (f?.IsSuccess != true)
                        return;
                    if (f.FileName.ToLower().Trim().EndsWith("pdf").Not())
                    {
                        MessageBox.Show("此文件不是Pdf");
                        return;
                    }
                    fileName = f.FileName;
                    url = f.OrgUrl;
                }
                else return;
                if (url.IsNull())
                    return;

                // The file URL is wrapped in the hosted Google Docs viewer, so the page renders
                // the PDF inside a WebView. The URL is appended as is, without escaping.
                url = "https://docs.google.com/gview?embedded=true&url=" + url;

                // When no title is given, a numeric path uses the resolved file name. An http path
                // leaves the title null.
                if (title.IsNull())
                    title = fileName;
                // A new page becomes the current page as it is built, so the page shown now is taken first.
                var navigation = Common.PageInfo.CurrentPage.Navigation;
                var wv = new CommonPage
                {
                    Title = title,
                    Content = new WebView
                    {
                        Source = new UrlWebViewSource { Url = url },
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                    },
                };
                navigation.PushAsync(wv);
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }

        }
        #region --Data--------------------------------------------------------

        /// <summary>
        /// Registers a Data bindable property with a default of null and one-way binding.
        /// </summary>
        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(UrlButton), false, null, BindingMode.OneWay);

        #endregion

        /// <summary>
        /// On form pages (add, edit or plain form), the field's layout is hidden when the new value
        /// is null according to IsNull, and shown otherwise. Without a Field, only the base value
        /// is set.
        /// </summary>
        public override string Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                if (this.Field == null)
                    return;
                var p = this.Field.Parent.ProType;
                switch (p)
                {
                    case ProType.PageFormAdd:
                    case ProType.PageFormEdit:
                    case ProType.PageForm:
                        if (this.Field.Layout != null)
                            this.Field.Layout.IsVisible = value.IsNull().Not();
                        break;
                }
            }
        }
    }
}
