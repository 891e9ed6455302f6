/*
 * Shows a web page whose address comes from the "UseHtmlUrl" setting and passes the API token to
 * it through a page script after each load. LoadDefault builds the address with GetDefaultUrl and
 * marks the page as the default one. SetUrl attaches the load handler, which calls the script init
 * with the token and retries until the page answers. If the answer is not true, a default page
 * waits, refreshes the settings and sets its address again. The page hides its navigation bar and
 * registers itself as the list page when it appears.
 */
using WelretraCommon;
using Xamarin.Forms;
using System;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using WelretraCommon.Essentials;

namespace ObdeTec.Views
{
    public class AppHtmlPage : HtmlPage
    {
        /// <summary>
        /// Set only by LoadDefault; it decides whether a failed token handshake triggers Reload.
        /// </summary>
        bool IsDefault;

        public AppHtmlPage() : base() { }

        public AppHtmlPage(string url) : base(url) { }

        // 首頁面
        public static AppHtmlPage LoadDefault()
        {
            string url = GetDefaultUrl();
            if (url != null)
            {
                UserDatas.Load();
                return new AppHtmlPage(url) { IsDefault = true };
            }

            return null;
        }

        static string GetDefaultUrl()
        {
            string url = Common.Xaml?.GetSetting("UseHtmlUrl");
            if (!url.IsNull())
            {
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = ApiRequest.ApiRootUrl + url;
                }
                
                return url;
            }
            else
            {
                return null;
            }
        }

        protected override void SetUrl()
        {
            base.SetUrl();

            if (WebView != null)
            {
                WebView.FinishLoaded += WebView_FinishLoaded;
            }
        }

        async void Reload()
        {
            // Non-default pages never reload after a failed handshake.
            if (IsDefault)
            {
                await Task.Delay(5000);
                Common.Xaml.Refresh();
                Url = GetDefaultUrl();
            }
        }

        async void WebView_FinishLoaded(object sender, EventArgs e)
        {
            string ret = null;

            // Tries at most 10 times with 500 ms before each call, about 5 s of waiting before
            // giving up.
            for (int i = 0; i < 10; i++)
            {
                await Task.Delay(500);

                ret = await WebView.EvaluateJavaScriptAsync("init('" + ApiRequest.Token + "');");

                // 傳入 Token 成功（可呼叫方法）
                if (ret != null)
                {
                    break;
                }
            }

            // A non-null answer that is not true still leads to Reload.
            if (!ret.IsTrue())
            {
                Reload();
            }
        }

        protected override void OnAppearing()
        {
            NavigationPage.SetHasNavigationBar(this, false);  // 隱藏 Navigation Bar
            base.OnAppearing();

            Common.PageInfo.ListPage = this;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
