// Stand-in for Android.Webkit: a web view that keeps its address, clients and scripts; a loaded or posted address loads its page, and an inline page is taken as it is (kept as Html).
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Android.Graphics;
using Android.OS;

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        public WebView(Context context) : base(context) { }
        public string Url { get; private set; }
        public int ContentHeight { get; set; }
        public WebViewClient WebViewClient { get; private set; }
        public WebChromeClient WebChromeClient { get; private set; }
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();
        /// <summary>Scripts given to EvaluateJavascript, oldest first.</summary>
        public List<string> Evaluated { get; } = new List<string>();

        /// <summary>The page last loaded.</summary>
        public string Html { get; private set; }

        /// <summary>Loads the page at the address (a "javascript:" address runs in the page and keeps it).</summary>
        public void LoadUrl(string url)
        {
            // The script is not run and only Url changes to the javascript: address, while Android
            // runs it in the current page.
            if (url?.StartsWith("javascript:") == true) Url = url;
            else Load(url, null);
        }

        /// <summary>Posts the form data to the address and loads the answer, as Android's postUrl does.</summary>
        public void PostUrl(string url, byte[] postData) => Load(url, postData ?? new byte[0]);

        /// <summary>Shows the given page, as if it came from the base address.</summary>
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            WebViewClient?.OnPageStarted(this, baseUrl, null);
            Html = data;
            WebViewClient?.OnPageFinished(this, baseUrl);
        }

        void Load(string url, byte[] postData)
        {
            // Loading blocks the calling thread, and both client callbacks fire before it returns.
            // Android loads in the background and reports failures through OnReceivedError, which
            // is never called here; a failure only becomes an error page in Html.
            Url = url;
            WebViewClient?.OnPageStarted(this, url, null);
            // This device reaches only this machine; another host fails as an unknown name does on Android.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri) || !uri.IsLoopback) Html = "<html><body>net::ERR_NAME_NOT_RESOLVED</body></html>";
            else using (var http = new System.Net.Http.HttpClient())
            {
                var content = postData == null ? null : new System.Net.Http.ByteArrayContent(postData);
                if (content != null) content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
                try { Html = (content == null ? http.GetAsync(url) : http.PostAsync(url, content)).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult(); }
                catch (System.Net.Http.HttpRequestException) { Html = "<html><body>net::ERR_CONNECTION_REFUSED</body></html>"; }
            }
            WebViewClient?.OnPageFinished(this, url);
        }
        /// <summary>
        /// The script is only recorded: nothing runs and resultCallback is never called, where
        /// Android passes it the result.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => Evaluated.Add(script);
        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
        public void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;
        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;

        public class WebViewTransport : Java.Lang.Object
        {
            public WebView WebView { get; set; }
        }
    }

    public interface IValueCallback { void OnReceiveValue(Java.Lang.Object value); }

    public interface IWebResourceRequest { Android.Net.Uri Url { get; } }

    public class WebResourceError : Java.Lang.Object { }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg) => false;
    }

    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();
        public Dictionary<string, string> Cookies { get; } = new Dictionary<string, string>();
        public void RemoveAllCookie() => Cookies.Clear();
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["pdf"] = "application/pdf", ["txt"] = "text/plain", ["htm"] = "text/html", ["html"] = "text/html",
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["mp3"] = "audio/mpeg", ["mp4"] = "video/mp4", ["zip"] = "application/zip",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        };
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        public static string GetFileExtensionFromUrl(string url) => Path.GetExtension(url.Split('?', '#')[0]).TrimStart('.');
        /// <summary>
        /// Extensions outside the table give null, whereas Android's map knows many more.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension) => Types.TryGetValue(extension, out var t) ? t : null;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }
}
