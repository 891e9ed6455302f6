/*
 * Hosts a web page inside the app. Setting Url rewrites its placeholders and builds a
 * HybridWebView; when the page is already attached, the view goes on screen right away, otherwise
 * OnParentSet does that once the page gets a parent. Script injection after loading, lifecycle
 * notifications through Maps, and the navigation bar choice from the layout settings are wired
 * around that view. Refresh requests are passed to JavaScript functions in the loaded page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ObdeTec.Controls;
using Newtonsoft.Json;
using WelretraCommon;
using WelretraCommon.Essentials;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ObdeTec.Views
{
    public class HtmlPage : IContentPage, IControlMap
    {
        private string _Url;

        public HybridWebView WebView { get; set; }

        public virtual string Url
        {
            get
            {
                return _Url;
            }
            set
            {
                // Values that IsNull rejects leave the previous URL and view in place.
                if (value.IsNull())
                    return;
                _Url = value;
                // Each accepted URL builds a new web view.
                SetUrl();
            }
        }

        /// <summary>
        /// 在網頁讀取完成後執行的JS語法。
        /// </summary>
        public string EvaluateJavaScript { get; set; }

        /// <summary>
        /// Only ever set to false here, so scripts are injected only when a caller sets it to true
        /// before the URL is applied; once a filter match clears it, it stays false for later URLs.
        /// </summary>
        public Boolean IsEvaluateJs { get; set; }

        public HtmlPage()
        {
        }

        public HtmlPage(string url)
        {
            // Runs before the page has a parent, so the view is built now but shown only in
            // OnParentSet.
            Url = url;
        }

        protected virtual void SetUrl()
        {
            try
            {
                if (Url.IsNull())
                    return;
                // 取代常數
                var url = Url.Replace("{Root}", ApiRequest.ApiRootUrl).Replace("{ApiServer}", ApiRequest.ApiServerUrl)
                                            .Format();
                // 符合條件則使用 Webview 預設執行環境。
                foreach (var aray in Common.Xaml.GetSetting("UrlEvaluateFilter", string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Any prefix listed in the ';'-separated UrlEvaluateFilter setting turns off
                    // script injection for this page. Empty entries are skipped, so an empty
                    // setting matches no url.
                    if (url.StartsWith(aray))
                    {
                        IsEvaluateJs = false;
                        break;
                    }
                }
                // 自訂執行環境
                WebView = new HybridWebView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Uri = url,
                };
                // 設定載入完成後執行的動作
                if (IsEvaluateJs)
                    WebView.FinishLoaded += (a, b) =>
                    {
                        if (!EvaluateJavaScript.IsNull())
                            WebView.EvaluateJavaScriptAsync(EvaluateJavaScript);
                    };
                // Pages not yet attached get their content later in OnParentSet.
                if (Parent != null)
                    SetContent();
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
            {
                // iOS的頁面返回按鈕是透過NavigationBar帶出來的。所以調整NavigationBar的顯示方式
                if ((Xaml?.GetSetting(PageID + "_NavigationBar", null)).IsFalse())
                {
                    // The handlers below hide the bar again each time the page appears and restore
                    // it when the page leaves, so pages shown after this one keep their bar.
                    NavigationPage.SetHasNavigationBar(this, false);
                    Appearing += (a, b) => NavigationPage.SetHasNavigationBar(this, false);
                    Disappearing += (a, b) => NavigationPage.SetHasNavigationBar(this, true);
                }
                else
                {
                    // 先設定Title，取得自訂標題。只有java有機會先設定Title後設定TitleView
                    NavigationPage.SetTitleView(this, new MyTitleView { Text = Title });
                }
                Maps?.SetMapValue(ControlMapState.ParentSet, this);
                // 設定Url
                SetContent();
            }
        }

        /// <summary>
        /// 設定顯示內容。
        /// </summary>
        private void SetContent()
        {
            try
            {
                if (WebView != null)
                    Content = WebView;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                try
                {
                    // Fallback uses the raw Url, without the placeholder replacement done in
                    // SetUrl.
                    Content = new WebView
                    {
                        Source = new UrlWebViewSource { Url = Url }
                    };
                }
                catch { }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
            // 必須在轉跳頁面到 HomeHtml 頁面之前決定 Common.IsFixedHome 屬性。
            Common.IsFixedHome = true;
            Maps?.SetMapValue(ControlMapState.Appearing, this);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Common.IsFixedHome = false;
            Maps?.SetMapValue(ControlMapState.Disappearing, this);
        }

        /// <summary>
        /// 重新整理畫面。
        /// </summary>
        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            // The dictionary is passed as compact JSON, so {"id":"5"} becomes the call
            // refreshCurrent({"id":"5"});.
            await WebView.EvaluateJavaScriptAsync($"refreshCurrent({data.Serialize(Formatting.None)});");
        }

        public override async Task RefreshData(Dictionary<string, string> data = null)
        {
            // Same as RefreshCurrent but calls the page's refreshPage function.
            await WebView.EvaluateJavaScriptAsync($"refreshPage({data.Serialize(Formatting.None)});");
        }
    }
}
