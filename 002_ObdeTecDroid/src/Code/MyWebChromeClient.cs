/*
 * Handles pages that open new windows by giving WebView a temporary view for each one. The address
 * that view starts to load is shown through UrlButton, and the temporary view is then disposed.
 */
using Android.Graphics;
using Android.OS;
using Android.Webkit;
using ObdeTec.Controls;
using System.Threading.Tasks;

namespace ObdeTec.Droid.Code
{
    public class MyWebChromeClient : WebChromeClient
    {
        public WebView OpenWebView;
        public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
        {
            var newView = new WebView(view.Context);
            newView.SetWebViewClient(new MyWebViewClient(this));
            WebView.WebViewTransport transport = (WebView.WebViewTransport)resultMsg.Obj;
            transport.WebView = newView;
            resultMsg.SendToTarget();
            // Kept so the inner client can dispose this view once it has read the address.
            this.OpenWebView = newView;

            // True tells WebView the new window was created and passed back in the message.
            return true;
        }

        public class MyWebViewClient : WebViewClient
        {
            MyWebChromeClient _Parent;
            string Url;
            bool IsDelay;
            public MyWebViewClient(MyWebChromeClient c)
            {
                _Parent = c;

            }
            public override void OnPageStarted(WebView view, string url, Bitmap favicon)
            {
                base.OnPageStarted(view, url, favicon);
                // Later starts during the wait overwrite this, so the address read after the delay
                // is the latest one.
                Url = url;
                OpenPage();
            }

            private async void OpenPage()
            {
                //第2次刷新才显示上个页面。（试过几种写法）
                if (IsDelay) return;
                IsDelay = true;
                await Task.Delay(1000);
                if (_Parent.OpenWebView == null) return;
                UrlButton.ShowUrlCurrent(Url, null, false, null);
                _Parent.OpenWebView.Dispose();
                _Parent.OpenWebView = null;
                IsDelay = false;
            }
        }
    }
}
