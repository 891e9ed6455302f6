using Android.Content;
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
        }
    }
}
