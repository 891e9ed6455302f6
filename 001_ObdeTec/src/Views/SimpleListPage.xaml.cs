/*
 * Shows a page's records as either a table or a list, chosen by its page settings, and loads
 * further pages as the user scrolls. Init loads the view, picks the layout and fetches the first
 * page from the request URL formatted with Data. Scroll_Scrolled then requests the next page
 * index, merges the result into the kept _ApiDatas and passes only the new rows to the same layout
 * through BindDatas.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SimpleListPage : IContentPage
    {
        /// <summary>
        /// Last response, kept so that scrolling can read IsEndPage, advance PageIndex and merge
        /// later pages into it; it stays null until the first request succeeds.
        /// </summary>
        WelretraCommon.ApiDatas _ApiDatas;
        /// <summary>
        /// Time of the last paging request, used to allow at most one request every three seconds.
        /// </summary>
        DateTime ScrollTime;

        public SimpleListPage() {
            InitializeComponent();
        }

        public SimpleListPage(PageSettings pageSetting, Dictionary<string, string> data) {
            Pro = pageSetting.Parent;
            PageID = pageSetting.PageID;
            PageSetting = pageSetting;
            Data = data;
            // This constructor builds the page at once, so the settings and Data must be assigned
            // before Init reads them.
            Init();
        }

        public override async void Init() {
            Common.PageInfo.CurrentPage = this;
            // When an external XAML view is loaded, the named controls are looked up in it, so
            // that Scroll, TableLayout and ListLayout refer to the controls inside the loaded
            // content.
            if (XamlSettingsExtend.LoadXamlView(this)) {
                this.Scroll = this.Content.FindByName<ScrollView>(nameof(this.Scroll));
                this.TableLayout = this.Content.FindByName<ObdeTec.Controls.TableLayout>(nameof(this.TableLayout));
                this.ListLayout = this.Content.FindByName<ObdeTec.Controls.ListLayout>(nameof(this.ListLayout));
            }
            else {
                this.InitializeComponent();
            }
            if (PageSetting == null) return;
            this.Title = PageSetting.PageName;
            if (PageSetting.ListType == ListType.Table) {
                this.TableLayout.IsVisible = true;
                this.ListLayout.IsVisible = false;
                this.TableLayout.PageSetting = PageSetting;
            }
            else {
                this.TableLayout.IsVisible = false;
                this.ListLayout.IsVisible = true;
                this.ListLayout.PageSetting = PageSetting;
                this.ListLayout.PageID = PageSetting.PageID;
            }
            MessageBox.OpenProgress(null, "Init");
            try {
                var sss = await A.Request.GetAsync(StringFormat.Format(PageSetting.ApiUrl,Data), "GET");
                _ApiDatas = sss;
                this.Datas = _ApiDatas.Datas;
                if (!Datas.IsNull()) {
                    this.BindDatas(Datas);
                }
                MessageBox.CloseProgress("Init");
            }
            catch (Exception ex) {
                MessageBox.CloseProgress("Init");
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Table layouts receive rows through BindDatas and list layouts through AddItems; after a
        /// scroll, only the newly fetched page is passed in.
        /// </summary>
        void BindDatas(List<Dictionary<string, string>> datas) {
            if (PageSetting.ListType == ListType.Table) {
                this.TableLayout.BindDatas(datas);
                return;
            }
            this.ListLayout.AddItems(datas);
        }

        async void Scroll_Scrolled(object sender, ScrolledEventArgs e) {
            try {
                // Paging starts once the scroll passes 80% of the scrollable range. With content
                // 2000 high in an 800-high view, 0.8 × 1200 = 960, so ScrollY 1000 proceeds. The
                // null-aware check also stops paging while no response is held or once the last
                // page is reached.
                if ((this.Scroll.ContentSize.Height - this.Scroll.Height) * 0.8 > e.ScrollY || _ApiDatas?.IsEndPage!=false) return;
                if ((DateTime.Now - ScrollTime).TotalSeconds <= 3) return;
                ScrollTime = DateTime.Now;
                MessageBox.OpenProgress(null, "Scroll_Scrolled");
                // PageIndex is advanced in place before the request, so the kept response names
                // the page being fetched.
                WelretraCommon.ApiDatas sss = await A.Request.GetAsync(StringFormat.Format(PageSetting.ApiUrl, Data), new WelretraCommon.AgentModels.AgentRequest.Object<int>(++_ApiDatas.PageIndex));
                _ApiDatas.Merge(sss);
                this.Datas = _ApiDatas.Datas;
                BindDatas(sss.Datas);
                MessageBox.CloseProgress("Scroll_Scrolled");

            }
            catch (Exception ex) {
                MessageBox.CloseProgress("Scroll_Scrolled");
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
    }

}
