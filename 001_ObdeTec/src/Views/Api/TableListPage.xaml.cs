/*
 * Shows records fetched through A.Request in a TableLayout list, loads further pages as the user
 * scrolls near the bottom, and opens a new or detail page whose saves are written back into the
 * list. The constructor registers the page in Common.PageInfo, binds Model and calls Init. Init
 * loads the XAML layout, wires the query panel and the tap and scroll handlers, then runs Query
 * when Tab is null. Pro.ApiDatas holds the current result and its paging state, which Query resets
 * and Scroll_Scrolled advances. Datas and the TableLayout rows are kept index-aligned, because
 * RefreshCurrent removes and inserts at the same index in both.
 */
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TableListPage : IContentPage, IListPage
    {
        /// <summary>
        /// When set, RefreshData calls its ReadCount after every refresh.
        /// </summary>
        public ObdeTec.Controls.ITabButton Tab { get; set; }
        /// <summary>
        /// Binding context of the page, carrying the New command and the visibility and text
        /// properties that Init and LoadXaml set.
        /// </summary>
        public ObdeTec.Models.ListPageModel Model = new ObdeTec.Models.ListPageModel();
        /// <summary>
        /// 列表界面
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="pageid"></param>
        public TableListPage(ProgramSettings pro, string pageid = "List")
        {
            InitializeComponent();
            Common.PageInfo.CurrentPage = this;
            Common.PageInfo.ListPage = this;
            Pro = pro;
            PageID = pageid;
            BindingContext = Model;
            Init();
        }
        public override void Init()
        {
            try
            {
                base.Init();
                // Assigned before LoadXaml, which may swap in a TableLayout from shared XAML and
                // assign this again at that point.
                TableLayout.PageSetting = Pro.PageSettings.Get2(PageID);
                Model.New = new Command(NewClick);

                LoadXaml();

                // The query panel's callback ignores its argument and reruns Query with no query
                // data.
                QueryPage.SetQuery(this, (qp) =>
                {
                    Query();
                }, TopLayout);


                //查询至少要有一个字段，否则IsNew和初始化不会再次被执行，所以请查ID
                var pageSetting = Pro.GetPageSetting(PageIDType.Head);
                // New stays hidden when there is no Head page setting, or when it has no fields
                // and is not an XmlTemplate list.
                if (pageSetting == null || (pageSetting.Fields.Count == 0 && pageSetting.ListType != ListType.XmlTemplate))
                {
                    Model.SetProperty("IsNewVisible", false);
                }
                TableLayout.OnClicked = Item_Click;
                TableLayout.ContentScrolled += Scroll_Scrolled;
                IsOnReady();
                //如果是Tab则不需要自动执行查询，因为要根据BadCount判断是不是需要执行查询
                if (Tab == null)
                {
                    Query();
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Time of the last page fetch. It starts at DateTime.MinValue, so the first fetch is never
        /// throttled.
        /// </summary>
        DateTime ScrollTime { get; set; }
        private async void Scroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            try
            {
                if (!(sender is ScrollView scrollContent)) return;
                // Loads more only once the user passes 80% of the scrollable range. Example:
                // ContentSize.Height 2000 and Height 800 give a range of 1200, so ScrollY must
                // reach 960. Nothing loads once the API reports the last page.
                if ((scrollContent.ContentSize.Height - scrollContent.Height) * 0.8 > e.ScrollY || Pro.ApiDatas.IsEndPage) return;
                // Allows at most one page request every 3 seconds, because scroll events fire
                // repeatedly near the threshold.
                if ((DateTime.Now - ScrollTime).TotalSeconds <= 3)
                {
                    return;
                }
                ScrollTime = DateTime.Now;
                MessageBox.OpenProgress();
                var q = Pro.GetFormDatas(PageIDType.Query);
                // PageIndex is incremented before the request, so after page 1 the request asks
                // for "2", and the new index is kept even if the request throws.
                q["page"] = (++Pro.ApiDatas.PageIndex).ToString();
                var apiDatas = await A.Request.QueryDatasAsync(Pro, PageID, q);

                Pro.ApiDatas.Merge(apiDatas);
                // Passes only the newly fetched page's rows to the table.
                BindDatas(apiDatas.Datas);
                MessageBox.CloseProgress();
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress();
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// A null record, or an empty list, triggers a full requery. Otherwise only that one row is
        /// updated. Neither call is awaited, so the returned task is already complete.
        /// </summary>
        public override Task RefreshData(Dictionary<string, string> data = null)
        {
            try
            {
                if (data == null || Datas.IsNull())
                {
                    Query();
                }
                else
                {
                    RefreshCurrent(data);
                }
                Tab?.ReadCount();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// With no data, refetches CurrentData from the API and copies each field into the page
        /// setting's Data and this page's Data. The row is then matched by "id": an existing row is
        /// replaced in place, and an unknown id is inserted at the top.
        /// </summary>
        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            try
            {
                if (data == null)
                { 
                    data = await A.Request.GetData(Pro, CurrentData, this.PageID, true);
                    if (data == null) return;
                    var ps = Pro.PageSettings[PageID];
                    if (ps.Data == null) ps.Data = new Dictionary<string, string>();
                    foreach (var k in data.Keys)
                    {
                        ps.Data[k] = data[k];
                        Data[k] = data[k];
                    }
                }
                //查询结果
                string id = data.Get("id", null, false);
                var oldDatas = Datas.Where(r => r.Get("id", null, false) == id);
                int index = 0;

                if (oldDatas != null && oldDatas.Count() > 0)
                {
                    // Example: id "5" found at index 3 is removed from both Datas and the table,
                    // then reinserted at 3, which keeps the list order stable.
                    index = Datas.IndexOf(oldDatas.First());
                    Datas.RemoveAt(index);
                    TableLayout.RemoveAt(index);
                }
                else
                {
                    var url = Pro.PageSettings.Get2(PageID)?.ApiUrl;
                    // For an id not yet listed, tries a fresh copy from the page's ApiUrl and
                    // keeps the given data if that returns null.
                    var d = A.Request.GetDataById(url, id);
                    if (d != null) data = d;
                }
                Datas.Insert(index, data);
                TableLayout.AddRow(data, index);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        #region 按钮事件
        /// <summary>
        /// Starts a new record: clears the group data, marks the Head page as New, pushes it with
        /// an empty record, and registers an AfterSave handler.
        /// </summary>
        private void NewClick()
        {
            var ps = Pro.GetPageSetting(PageIDType.Head);
            if (ps == null) return;
            Pro.GroupDatas.Clear();
            ps.State = DataState.New;
            Navigation.PushAsync(ps.GetPage(new Dictionary<string, string>()));
            Pro.Event.AddEvent(EventType.AfterSave, (r) =>
            {
                if (r == null || r.PageID.IsNull()) return;
                // Only saves from a page whose single group page is "Head" return to the list.
                // Each saved record is then refreshed into it.
                if (Pro.PageSettings.Get2(r.PageID).GroupPages.One().PageID != "Head") return;
                Common.ReturnToList(Navigation);
                r.Datas.Each(d =>
                {
                    RefreshData(d);
                });
            });
        }
        /// <summary>
        /// Prefers Model.NextPage and falls back to the first entry of the comma-separated
        /// NextPageID, so "Edit,Show" gives "Edit". The result is null when neither is set.
        /// </summary>
        private string NextPageID
        {
            get
            {
                //新增、删除后下一页ID将丢失，需要动态修改
                var pageID = Model.NextPage;
                if (pageID.IsNull())
                {
                    pageID = Pro.PageSetting.NextPageID?.Split(',')[0];
                }
                return pageID;
            }
        }
        /// <summary>
        /// 列表Item的Click事件
        /// </summary>
        /// <param name="row"></param>
        private void Item_Click(TableLayoutRowModel row)
        {
            try
            {
                PageSettings ps = Pro.PageSettings.Get2(NextPageID);
                // Falls back to the "Show" page when the next page id is not configured.
                if (ps == null) ps = Pro.PageSettings.Get2("Show");
                if (ps == null) return;
                Pro.GroupDatas.Clear();
                // All three share the same row dictionary instance, so edits made through the
                // detail page are visible to this row.
                Pro.PageSetting.Data = ps.Data = CurrentData = row.Data;
                ps.State = DataState.Edit;
                Navigation.PushAsync(ps.GetPage(row.Data));
                Pro.Event.AddEvent(EventType.AfterSave, (r) =>
                {
                    // After a save, refetches the opened row from the API and replaces it in
                    // place.
                    RefreshCurrent();
                });
                // Click triggers run without being awaited, after the navigation has started.
                PageSetting?.Trigger?.RunTriggersAsync(TriggerType.Click, row.Data);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        #endregion
        /// <summary>
        /// 查询Api
        /// </summary>
        public async Task Query(Dictionary<string, string> queryData = null)
        {
            // Opened before the try block and closed on both the success and the exception path.
            MessageBox.OpenProgress();
            try
            {
                // Replacing ApiDatas also resets the paging state that Scroll_Scrolled relies on.
                Pro.ApiDatas = await A.Request.QueryDatasAsync(Pro, PageID, queryData);
                TableLayout.Clear();
                Datas = Pro.ApiDatas.Datas;
                // API error details are shown only in debug builds. Otherwise an unsuccessful
                // query just yields whatever rows were returned.
                if (WelretraCommon.Essentials.Common.IsDebug && !Pro.ApiDatas.IsSuccess)
                {
                    MessageBox.Show(Pro.ApiDatas.ErrorDetail);
                }
                if (!Datas.IsNull()) BindDatas(Datas);
                // Fires AfterQuery even when there were no rows to bind.
                Pro.Event.RunEvent(EventType.AfterQuery);
                MessageBox.CloseProgress();
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress();
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// 绑定数据
        /// </summary>
        /// <param name="ds"></param>
        private void BindDatas(List<Dictionary<string, string>> ds)
        {
            TableLayout.BindDatas(ds);
        }
        #region 页面初始化
        /// <summary>
        /// 显示XAML
        /// </summary>
        protected async void LoadXaml()
        {
            try
            {
                // If a shared "TableListPage" XAML view exists, it replaces Content, and the named
                // elements are looked up again from it. Otherwise the compiled layout stays in
                // place.
                var tlp = Common.PageXaml.XamlView("TableListPage");
                if (tlp != null)
                {
                    Content = tlp;
                    Main = Content.FindByName<StackLayout>("Main");
                    TopLayout = Content.FindByName<StackLayout>("TopLayout");
                    TableLayout = Content.FindByName<TableLayout>("TableLayout");
                    TableLayout.PageSetting = Pro.PageSettings.Get2(PageID);
                }
                //按钮是否可见
                if (Pro.ApiPermission.AllowAdd)
                {
                    var newText = Pro?.Xaml?.GetText("New");
                    if (newText != null) Model.SetProperty("NewText", newText);
                    var newImage = Pro?.Xaml?.GetIcon("New");
                    // LoadXaml is async void, so Init continues past it at this first await.
                    // Everything after this line runs later than Init's remaining steps.
                    if (newImage != null) Model.SetProperty("NewIconSource", await FileManage.ParseImageSourceAsync(newImage));
                }
                else
                {
                    // Without add permission, the New button is hidden regardless of the text and
                    // icon settings.
                    Model.IsNewVisible = false;
                }
                if (Pro.PageSetting.ListType == ListType.ListSelector)
                {
                    Model.IsSelectorVisible = true;
                }
                //加载Controls
                var ele = Pro.Xaml.GetNode(PageID + "TopLayout");
                if (ele != null)
                {
                    View view = AppExtend.XamlView(ele.FirstNode.ToString());
                    if (view != null) TopLayout.Children.Add(view);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        #endregion
        /// <summary>
        /// 页面显示时。
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // Clears the program's cached state each time the list becomes visible again.
                Pro?.Clear(true);
                //列表页返回时，如果有标记为Badge的控件，刷新
                if (Pro?.PageSetting != null && CurrentData != null)
                {
                    // Refetches the last opened row only when the list shows Badge fields, since
                    // those values can change on the detail page.
                    if (Pro.PageSetting.Fields.Values.Where(f => f.ControlType == ControlType.Badge).Count() > 0)
                    {
                        RefreshCurrent();
                    }
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Once the page is removed from its parent, Common.CurrentPro is cleared.
            if (Parent == null) Common.CurrentPro = null;
        }
    }
}
