/*
 * Shows the results of an API query as a scrolling list and opens follow-up pages from it. Init
 * wires the model commands, loads any XAML overrides, sets up the query panel and runs the first
 * Query unless the page has a Tab. Query replaces Pro.ApiDatas and Datas, clears the layout and
 * binds rows, and scrolling near the bottom fetches and merges the next page. Each row is built
 * either from a "ListItem" XAML template (AddRow) or by the custom ListLayout, and RefreshCurrent
 * relies on Datas and ListLayout.Children sharing the same order. Item clicks, New and selector
 * submit each push a page and register an AfterSave handler that refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObdeTec.Controls;
using ObdeTec.Models;
using Newtonsoft.Json.Linq;
using WelretraCommon;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// 列表界面，使用自定义列
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListPage : IContentPage, IListPage
    {
        /// <summary>
        /// 美化代码
        /// </summary>
        private string _Xaml;

        /// <summary>
        /// 清单类型
        /// </summary>
        private ObdeTec.ListType ListType;

        /// <summary>
        /// 已添加的行数
        /// </summary>
        private int RowCount = 0;

        /// <summary>
        /// 是否采用格式
        /// </summary>
        private bool IsXaml;

        /// <summary>
        /// 滚输条最后时间
        /// </summary>
        private DateTime ScrollTime;

        /// <summary>
        /// Write-only: assigning a dictionary pushes a new QueryPage with that data and IsKeep set
        /// onto IContentPage.Pages, and there is no getter to read it back.
        /// </summary>
        public Dictionary<string, string> QueryData { set { IContentPage.Pages.Add(new QueryPage(Pro) { Data = value, IsKeep = true }); } }

        /// <summary>
        /// Init runs the first Query only when this is null, and RefreshData calls ReadCount on it
        /// when it is set.
        /// </summary>
        public ITabButton Tab { get; set; }

        /// <summary>
        /// 列表模型
        /// </summary>
        public ListPageModel Model = new ListPageModel();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="pro">程序设置</param>
        /// <param name="pageid">列表页键</param>
        public ListPage(ProgramSettings pro, string pageid = "List")
        {
            InitializeComponent();
            // Registers this page as both the current page and the list page in Common.PageInfo
            // before anything else runs.
            Common.PageInfo.CurrentPage = this;
            Common.PageInfo.ListPage = this;
            // Pro and PageID must be assigned before Init, because Init and LoadXaml read both of
            // them.
            Pro = pro;
            PageID = pageid;
            // The binding context is set before Init, so the commands Init assigns to Model are
            // already bound.
            BindingContext = Model;
            Init();
        }

        /// <summary>
        /// 初始化按钮查询页面，加载修改页面
        /// </summary>
        public override void Init()
        {
            try
            {
                base.Init();
                // When there is no PageSetting, ListType keeps its default value.
                if (Pro.PageSetting != null)
                {
                    ListType = Pro.PageSetting.ListType;
                }
                Model.NextPageCommand = new Command(SelectorSubmit);
                Model.New = new Command(NewClick);
                // LoadXaml is async void and runs without pausing until its first await, the New
                // icon load, so Content and the named layouts are replaced before the lines below
                // use TopLayout and ListLayout; the steps after that await may finish after Init
                // has moved on.
                LoadXaml();
                // The query panel's callback reruns Query with no explicit query data.
                QueryPage.SetQuery(this, (qp) => { Query(); }, TopLayout);
                var ps = Pro.GetPageSetting(PageIDType.Head);
                // && binds tighter than ||, so New is hidden when there is no Head setting, or
                // when Head has zero fields and is not an XmlTemplate list.
                if (ps == null || ps.Fields.Count == 0 && ps.ListType != ListType.XmlTemplate)
                {
                    Model.SetProperty("IsNewVisible", false);
                }
                ListLayout.OnClicked = Item_Click;
                Scroll.Scrolled += Scroll_Scrolled;

                IsOnReady();
                if (Tab == null)
                {
                    // Not awaited; Query handles its own progress display and errors.
                    Query();
                }
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 滚后监听，添加新数据
        /// </summary>
        private async void Scroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            var pageAdvanced = false;
            try
            {
                // Loads only once ScrollY reaches 80% of the scrollable range: with content 2000
                // and view 800 the range is 1200, so ScrollY must be at least 960. It stops
                // entirely once IsEndPage is set.
                if ((Scroll.ContentSize.Height - Scroll.Height) * 0.8 > e.ScrollY || Pro.ApiDatas.IsEndPage) { return; }
                // ScrollTime starts at DateTime.MinValue, so the first scroll that qualifies
                // always passes this check.
                if ((DateTime.Now - ScrollTime).TotalSeconds <= 3)  //3秒只请求一次
                { return; }
                // The timestamp is stamped before the request, so the 3-second window also covers
                // the time the request takes.
                ScrollTime = DateTime.Now;
                MessageBox.OpenProgress(null, "Scroll_Scrolled");
                var queryData = Pro.GetFormDatas(PageIDType.Query, false, false);
                // The page index is advanced before the request and is rolled back if the
                // request throws, so a failed load retries the same page next time.
                queryData["page"] = (++Pro.ApiDatas.PageIndex).ToString();
                pageAdvanced = true;
                var ds = await A.Request.QueryDatasAsync(Pro, PageID, queryData, false);
                Pro.ApiDatas.Merge(ds);
                // Cleared right after Merge, so an exception thrown later in BindDatas does not
                // roll back a page whose data was already merged.
                pageAdvanced = false;
                BindDatas(ds.Datas);
                MessageBox.CloseProgress("Scroll_Scrolled");
            }
            catch (Exception ex)
            {
                if (pageAdvanced) Pro.ApiDatas.PageIndex--;
                MessageBox.CloseProgress("Scroll_Scrolled");
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 添加行
        /// </summary>
        /// <param name="index">-1为最后添加</param>
        public void AddRow(Dictionary<string, string> d, int index = -1)
        {
            try
            {
                // Builds the row view from the ListItem template filled with this row's data; it
                // is only reached when IsXaml is true, so _Xaml is set.
                var v = _Xaml.XamlView(data: d);
                v.Clicked(() => Item_Click(d));

                // In selector mode the row view goes into the "Main" layout of Model.Selector, and
                // that selector view becomes the row. Nothing is added if there is no selector.
                if (ListType == ListType.ListSelector)
                {
                    var c = Model.Selector;
                    if (c == null) return;
                    var m = c.FindByName("Main") as Layout<View>;
                    m?.Children.Add(v);
                    // Each checked item's command recomputes the selected count shown on the
                    // next-page button.
                    var i = new ListPageItemModel() { Data = d, Selected = new Command(Selected) };
                    Model.AddItem(i);
                    c.BindingContext = i;
                    v = c;
                }
                // RowCount counts every row added, so rows at even counts (the first, third, ...)
                // get the AliceBlue background.
                if (RowCount++ % 2 == 0)
                {//奇数行背景
                    v.BackgroundColor = Color.AliceBlue;
                }
                // -1 appends. Any other index inserts at the same position the row holds in Datas.
                if (index == -1)
                {
                    ListLayout.Children.Add(v);
                }
                else
                {
                    ListLayout.Children.Insert(index, v);
                }
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 刷新数据
        /// </summary>
        /// <param name="data">为空则重新查询，不为空则按此数据ID更新</param>
        public override Task RefreshData(Dictionary<string, string> data = null)
        {
            try
            {
                // With no data, or no rows loaded yet, the whole list is requeried; otherwise only
                // the row with the matching id is replaced.
                if (data == null || Datas.IsNull())
                {
                    Query();
                }
                else
                {
                    RefreshCurrent(data);
                }
                if (ListType == ListType.ListSelector)
                {
                    // Recounts the checked items, since a requery or row replacement can change
                    // which items exist.
                    Selected(null);
                }
                Tab?.ReadCount();
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
            // Returns at once: neither Query nor RefreshCurrent is awaited, so callers cannot wait
            // for the reload to finish.
            return Task.CompletedTask;
        }

        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            try
            {
                // With no data passed, the row in CurrentData is fetched again and its fields are
                // copied into both the page setting's Data and this page's Data.
                if (data == null)
                {
                    data = await A.Request.GetData(Pro, CurrentData, PageID, true);
                    if (data == null) return;
                    var ps = Pro.PageSettings[PageID];
                    foreach (var key in data.Keys)
                    {
                        ps.Data[key] = data[key];
                        Data[key] = data[key];
                    }
                }
                var id = data.Get("id");
                // Rows are matched by their "id" value.
                var rs = Datas.Where(r => r.Get("id") == id);
                var index = 0;
                if (rs != null && rs.Count() > 0)
                {
                    index = Datas.IndexOf(rs.First());
                    // Items are matched by reference to the same dictionary held in Datas.
                    var oldItem = Model.Items.FirstOrDefault(i => i.Data == Datas[index]);
                    if (oldItem != null) Model.Items.Remove(oldItem);
                    Datas.RemoveAt(index);
                    // The row is removed from Datas, Model.Items and ListLayout.Children at the
                    // same index, then reinserted below at that index.
                    ListLayout.Children.RemoveAt(index);
                }
                else
                {
                    // When no row has this id, index stays 0, so the row is inserted at the top,
                    // using the data fetched by id when that lookup returns one.
                    var url = Pro.PageSettings.Get2(PageID)?.ApiUrl;

                    var d2 = A.Request.GetDataById(url, id);
                    if (d2 != null)
                    {
                        data = d2;
                    }
                }

                Datas.Insert(index, data);

                if (IsXaml)
                {
                    AddRow(data, index);
                }
                else
                {
                    ListLayout.AddItem(data, index);
                }
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }


        /// <summary>
        /// 添加键点击，将打开修改性询问
        /// </summary>
        private void NewClick()
        {
            // Needs a Head page setting. It clears group data, marks the state New and opens the
            // Head page with an empty dictionary.
            var np = Pro.GetPageSetting(PageIDType.Head);
            if (np == null) { return; }
            Pro.GroupDatas.Clear();
            np.State = DataState.New;
            Navigation.PushAsync(np.GetPage(new Dictionary<string, string>(), false));

            // After a save, this only acts when the saved page's group page is "Head". It then
            // returns to the list and refreshes each saved row, which inserts or replaces it by
            // id.
            Pro.Event.AddEvent(EventType.AfterSave, r =>
            {
                if (r == null || r.PageID.IsNull()) return;
                var p = Pro.PageSettings.Get2(r.PageID).GroupPages.One();
                if (p.PageID != "Head") return;
                Common.ReturnToList(Navigation);
                r.Datas.Each(d => RefreshData(d));
            });
        }

        /// <summary>
        /// 项选定处理，用于选择列
        /// </summary>
        /// <param name="obj"></param>
        private void Selected(object obj)
        {
            // The parameter is ignored; the button text becomes the count of checked items, e.g.
            // "3".
            Model.NextPageText = Model.Items.Where(i => i.IsChecked).Count().ToString();
        }

        /// <summary>
        /// 选定项提交
        /// </summary>
        private void SelectorSubmit()
        {
            // Collects the data of the checked items and stops when IsNull reports the list as
            // empty.
            var list = Model.Items.Where(i => i.IsChecked).Select(i => i.Data).ToList();
            if (list.IsNull()) return;
            // The target page id is NextPageID plus "Execute". If no setting exists for it, an
            // XmlTemplate setting is created and stored in Pro.PageSettings, so later submits
            // reuse it.
            var selector = NextPageID + "Execute";
            var ps = Pro.PageSettings.Get2(selector);
            if (ps == null)
            {
                ps = new PageSettings() { PageID = selector, Parent = Pro, ListType = ListType.XmlTemplate };
                Pro.PageSettings[selector] = ps;
            }

            Navigation.PushAsync(ps.GetPage(list, true));
            // A single-use AfterSave handler for that page returns to the list and requeries it.
            Pro.Event.AddEvent(EventType.AfterSave, new ProEvents.ProEventData() { IsSingle = true, PageID = selector, Action = () =>
              {
                  Common.ReturnToList(Navigation);
                  RefreshData();
              }
            });
        }

        /// <summary>
        /// 要操作的下一页
        /// </summary>
        private string NextPageID
        {
            get
            {
                // Model.NextPage takes priority; otherwise the first entry of the comma-separated
                // NextPageID is used, so "Show,Edit" gives "Show".
                var next = Model.NextPage;
                if (next.IsNull())
                {
                    next = Pro.PageSetting.NextPageID?.Split(',')[0];
                }
                return next;
            }
        }

        /// <summary>
        /// 列表项点击处理
        /// </summary>
        /// <param name="d"></param>
        private void Item_Click(Dictionary<string, string> d)
        {
            try
            {
                // Opens the next page's setting, or the Show setting if there is none. Nothing
                // happens when neither exists.
                var obj = Pro.PageSettings.Get2(NextPageID) ?? Pro.GetPageSetting(PageIDType.Show);

                if (obj == null) { return; }
                Pro.GroupDatas.Clear();
                // The chained assignment puts the same dictionary in the list setting, the target
                // setting and CurrentData; RefreshCurrent(null) later reloads the row from
                // CurrentData.
                Pro.PageSetting.Data = obj.Data = CurrentData = d;
                obj.State = DataState.Edit;
                Navigation.PushAsync(obj.GetPage(d));
                // After a save on the opened page, the clicked row is reloaded and replaced in
                // place.
                Pro.Event.AddEvent(EventType.AfterSave, r =>
                {
                    RefreshCurrent(null);
                });
                // Click triggers run after navigation starts and are not awaited.
                PageSetting?.Trigger?.RunTriggersAsync(TriggerType.Click, d);
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 查询数据
        /// </summary>
        public async Task Query(Dictionary<string, string> queryData = null)
        {
            // The progress indicator opens before the try, and both the success path and the catch
            // close it with the same "Query" key.
            MessageBox.OpenProgress(null, "Query");
            try
            {
                // The request finishes before anything is cleared, so a request that throws leaves
                // the old rows on screen.
                Pro.ApiDatas = await A.Request.QueryDatasAsync(Pro, PageID, queryData, false);
                ListLayout.Children.Clear();
                Model.Items.Clear();
                Datas = Pro.ApiDatas.Datas;
                // API errors are shown in a message only in debug builds.
                if (Essentials.Common.IsDebug && !Pro.ApiDatas.IsSuccess)
                {
                    MessageBox.Show(Pro.ApiDatas.ErrorDetail);
                }
                if (!Datas.IsNull())
                {
                    BindDatas(Datas);
                }
                Pro.Event.RunEvent(EventType.AfterQuery, null);
                MessageBox.CloseProgress("Query");
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress("Query");
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Three routes: template rows through AddRow, appending to a ListLayout that has already
        /// been initialized, or the first Init of the ListLayout with the whole list.
        /// </summary>
        private void BindDatas(List<Dictionary<string, string>> ds)
        {
            if (IsXaml)
            {
                foreach (var d in ds)
                {
                    AddRow(d);
                }
            }
            else if (ListLayout.IsInited)
            {
                foreach (var data in ds)
                {
                    ListLayout.AddItem(data);
                }
            }
            else
            {
                ListLayout.Init(ds);
            }
        }

        /// <summary>
        /// 加载XML信息里的Xaml信息
        /// </summary>
        protected async void LoadXaml()
        {
            try
            {
                // Whether a ListItem template exists decides, through IsXaml, how every row is
                // built and refreshed.
                _Xaml = Pro.Xaml.GetXaml("ListItem");
                IsXaml = !_Xaml.IsNull();
                var pageXaml = Pro.Xaml.GetPageXaml("ListPage");
                // A page-level XAML replaces Content after StringFormat.Format, and the named
                // elements are looked up again so the fields point into the new tree.
                if (!pageXaml.IsNull())
                {
                    Content = StringFormat.Format(pageXaml).XamlView();
                    Main = Content.FindByName<StackLayout>("Main");
                    TopLayout = Content.FindByName<StackLayout>("TopLayout");
                    ListLayout = Content.FindByName<ListLayout>("ListLayout");
                    Scroll = Content.FindByName<ScrollView>("Scroll");
                }
                if (Pro.ApiPermission.AllowAdd)
                {
                    Pro?.Xaml?.GetText("New")?.To(v => Model.SetProperty("NewText", v));
                    if (Pro?.Xaml?.GetIcon("New") is string icon)
                        Model.SetProperty("NewIconSource", await FileManage.ParseImageSourceAsync(icon));
                }
                else
                {
                    Model.IsNewVisible = false;
                }
                if (Pro.PageSetting?.ListType == ListType.ListSelector)
                {
                    Model.IsSelectorVisible = true;
                }
                // For the custom layout, ListLayout gets the page id, the page setting and its
                // item template.
                if (!IsXaml)//自定义列表用，需要获取列表名及下一页面
                {
                    ListLayout.PageID = PageID;
                    ListLayout.PageSetting = Pro.PageSetting;
                    AppExtend.SetItemTemplate(ListLayout, Pro.PageSetting);
                    // When no next page is configured and a "Show" setting exists, item clicks go
                    // to "Show".
                    if (Pro.PageSetting != null && Pro.PageSetting.NextPageID.IsNull() && Pro.PageSettings.ContainsKey("Show"))
                    {
                        Pro.PageSetting.NextPageID = "Show";
                    }
                }

                // An optional node named PageID + "TopLayout" has its first child parsed as XAML
                // and appended to the top area.
                Pro.Xaml.GetNode(PageID + "TopLayout")?.To(tl =>
                {
                    var view = tl.FirstNode.ToString().XamlView();
                    if (view != null) TopLayout.Children.Add(view);
                });
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // Each time the page appears, Pro is cleared. The current row is reloaded only
                // when there is a current row and the list setting has at least one Badge field.
                Pro?.Clear(true);
                //刷新数据
                if (Pro?.PageSetting != null && CurrentData != null)
                {
                    if (Pro.PageSetting.Fields.Values.Where(f => f.ControlType == ControlType.Badge).Count() > 0)
                    {
                        RefreshCurrent();
                    }
                }
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Once the page is removed from its parent, Common.CurrentPro is reset to null.
            if (Parent == null)
            {
                Common.CurrentPro = null;
            }
        }
    }
}
