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
            // An address set on the view is loaded, now or when it is set; with the view's PostDatas (ReportPage) it is posted.
            if (e.NewElement is HybridWebView wv)
            {
                void Load() { if (wv.PostDatas == null) Control.LoadUrl(wv.Uri); else Control.PostUrl(wv.Uri, wv.PostDatas); }
                wv.OnUriChanged += (s, a) => Load();
                if (wv.Uri != null) Load();
            }
        }
    }
}
