/*
 * Routes link taps back into the same web view and turns relative addresses into absolute ones on
 * the API root. After each page load it can size the HybridWebView to the page's content height
 * and then run a script given at construction. The renderer passed in supplies both the base
 * client and the element whose load callback and height this client drives.
 */
using Android.Graphics;
using Android.Webkit;
using ObdeTec.Controls;
using ObdeTec.Interface;
using WelretraCommon.Essentials;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using WebView = Android.Webkit.WebView;
namespace ObdeTec.Droid.Code
{
    public class JavascriptWebViewClient : FormsWebViewClient
    {
        private string _javascript;
        /// <summary>
        /// Null when the renderer's element is not a HybridWebView; the finish callback and
        /// auto-height are then skipped.
        /// </summary>
        private HybridWebView _hybridWebView;
        public JavascriptWebViewClient(HybridWebViewRenderer renderer, string javascript = null) : base(renderer)
        {
            _javascript = javascript;
            _hybridWebView = renderer.Element as HybridWebView;
        }
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            try
            {
                // The whole requested address is taken, so scheme, host and query reach the check
                // below.
                string u = request.Url.ToString();
                if (!string.IsNullOrWhiteSpace(u))
                {
                    // The lowercase prefix test lets https and upper-case HTTP addresses through
                    // unchanged; anything else, e.g. "news/1", gets a leading slash and the API
                    // root.
                    if (!u.ToLower().StartsWith("http"))
                    {
                        if (!u.StartsWith("/")) { u = "/" + u; }
                        u = ApiRequest.ApiRootUrl + u;//当地址是相对的实际地址，用服务器地址拼接
                    }
                }
                view.LoadUrl(u);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            // Returning true means the navigation is always handled here by the LoadUrl above,
            // even when that call threw and was only logged.
            return true;
        }
        /// <summary>
        /// 页面开始时
        /// </summary>
        /// <param name="view"></param>
        /// <param name="url"></param>
        /// <param name="favicon"></param>
        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
        }
        /// <summary>
        /// 页面加载完成时
        /// </summary>
        /// <param name="view"></param>
        /// <param name="url"></param>
        public override async void OnPageFinished(WebView view, string url)
        {
            try
            {
                _hybridWebView?.OnFinishLoaded();
                if (_hybridWebView != null && _hybridWebView.IsAutoHeight)
                {
                    //首次，网页完成了显示高度才会变化（显示了滚动条）
                    int n = 10;
                    // Polls at most 10 times at 100 ms, about one second, and moves on even if the
                    // height is still zero.
                    while (view.ContentHeight == 0 && n-- > 0)
                    {
                        await Task.Delay(100);
                    }
                    _hybridWebView.HeightRequest = view.ContentHeight;
                    var layout = _hybridWebView.Parent as Layout;
                    if (layout != null)
                    {
                        layout.ResolveLayoutChanges();
                    }
                }
                base.OnPageFinished(view, url);

                // The script runs only after the base handling and the height work are done.
                if (!string.IsNullOrWhiteSpace(_javascript))//此处配合看JS代码
                {
                    view.EvaluateJavascript(_javascript, null);
                }
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }
        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }
    }
}
