using Android.Content;
using ObdeTec.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ObdeTec.Droid.Code
{
    public class HybridWebViewRenderer : WebViewRenderer
    {
        public HybridWebViewRenderer(Context context) : base(context) { }

        protected override FormsWebViewClient GetWebViewClient() => new JavascriptWebViewClient(this);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null) return;
            Control.SetWebChromeClient(new MyWebChromeClient());
            Control.AddJavascriptInterface(new JavaScriptInterface(this) { View = Control }, "jsBridge");
            // An address set on the view (ReportPage) is posted with the view's PostDatas, now or when it is set.
            if (e.NewElement is HybridWebView wv)
            {
                wv.OnUriChanged += (s, a) => Control.PostUrl(wv.Uri, wv.PostDatas);
                if (wv.Uri != null) Control.PostUrl(wv.Uri, wv.PostDatas);
            }
        }
    }
}
