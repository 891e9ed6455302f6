/*
 * Shows a program's records as a tree-style list and opens pages for adding or editing them. The
 * constructor registers the page globally, stores the settings and page ID, then runs Init. Init
 * wires the query panel, picks the page setting, loads an optional XAML layout, and queries unless
 * a tab hosts the page. Query fetches the rows through A.Request and builds a TreeModel over
 * ListLayout. The add and open actions push another page and register AfterSave handlers that
 * reload the list or the current record.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon.Essentials;
using ObdeTec.Controls;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// 主单列表式页
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TreeErectPage : IContentPage, IListPage
    {
        /// <summary>
        /// Holds the "TreeItem" template text that LoadXaml reads from Pro.Xaml.
        /// </summary>
        public string ItemXaml;
        /// <summary>
        /// A new TreeModel replaces this on every Query.
        /// </summary>
        TreeModel Model;
        public ITabButton Tab { get; set; }

        /// <param name="pro">程序设置项</param>
        /// <param name="pageid">页面ID,</param>
        public TreeErectPage(ProgramSettings pro, string pageid = "Tree")
        {
            InitializeComponent();
            // The page is registered as both the current page and the list page before Init runs,
            // so code reached from Init can already find it.
            Common.PageInfo.CurrentPage = this;
            Common.PageInfo.ListPage = this;
            Pro = pro;
            PageID = pageid;
            Init();
        }

        /// <summary>
        /// 加载初始化
        /// </summary>
        public override void Init()
        {
            try
            {
                base.Init();
                // The query panel callback ignores its argument and reruns Query without filter
                // data.
                QueryPage.SetQuery(this, (qp) =>
                {
                    Query(null);
                }, TopLayout);
                // When the ID is still the default "Tree" and no setting exists for it, the page
                // falls back to the "List" setting.
                if (PageID == "Tree" && !Pro.PageSettings.ContainsKey(PageID))
                {
                    SetPageID("List");
                }

                // LoadXaml may replace Content and rebind BtnNew, so it has to run before the
                // visibility check below.
                LoadXaml();

                var w = Pro.GetPageSetting(PageIDType.Head);
                // Because && binds tighter than ||, the button hides when there is no head
                // setting, or when that setting has no fields and is not an XmlTemplate list.
                if (BtnNew != null && (w == null || w.Fields.Values.Count == 0 && w.ListType != ListType.XmlTemplate))
                {
                    BtnNew.IsVisible = false;
                }

                IsOnReady();

                // The page queries at once only when no tab button hosts it.
                if (Tab == null)
                {
                    Query(null);
                }

            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }

        }


        /// <summary>
        /// 新增
        /// </summary>
        private void BtnNew_Click(object sender, EventArgs e)
        {
            // Clearing the current record makes the head page open empty.
            Pro.PageSetting.Data = CurrentData = null;
            var w = Pro.GetPageSetting(PageIDType.Head);
            if (w == null) return;
            Pro.GroupDatas.Clear();
            w.State = DataState.New;
            Navigation.PushAsync(w.GetPage(new Dictionary<string, string>(), false));
            // Once the new record is saved, NewEvent selects it and refreshes the list.
            Pro.Event.AddEvent(EventType.AfterSave, NewEvent);
        }

        /// <summary>
        /// 新增数据后，刷新数据
        /// </summary>
        private void NewEvent(ApiDatas r)
        {
            var ds = r.Datas;
            // An empty save result leaves the list unchanged.
            if (ds == null || ds.Count == 0) return;
            CurrentData = ds[0];
            RefreshData(ds[0]);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
            Pro?.Clear(true);
        }

        #region 数据显示
        /// <summary>
        /// 显示数据
        /// </summary>
        public async Task Query(Dictionary<string, string> queryData = null)
        {
            try
            {
                // The progress indicator opens under the key "Query", and the finally block closes
                // that same key even when the request throws.
                MessageBox.OpenProgress(null, "Query");
                Pro.ApiDatas = await A.Request.QueryDatasAsync(Pro, PageID, queryData, false);
                ListLayout.Children.Clear();
                Datas = Pro.ApiDatas.Datas;
                // Error details are shown only when Common.IsDebug is set.
                if (Common.IsDebug && !Pro.ApiDatas.IsSuccess)
                {
                    MessageBox.Show(Pro.ApiDatas.ErrorDetail);
                }
                Tab?.ReadCount();

                var fs = Pro.Fields.Get2(PageID);

                // Without fields for this page ID no tree is built, but AfterQuery still fires.
                if (fs != null)
                {
                    var f = fs.Values.One();
                    Model = new TreeModel
                    {
                        IsTop = true,
                        Page = this,
                        Layout = ListLayout,
                        Field = f,
                        Datas = Datas
                    };
                    Model.List();
                }
                Pro.Event.RunEvent(EventType.AfterQuery, null);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("Query"); //建议不能误删除关闭
            }
        }

        /// <summary>
        /// 打开转向页
        /// </summary>
        public void OpenPage(List<Dictionary<string, string>> ds)
        {

            // The target page is the setting's NextPage, or otherwise the "Show" setting. If
            // neither exists, nothing opens.
            PageSettings p = Pro.PageSetting.NextPage;
            if (p == null)
            {
                p = Pro.PageSettings.Get2("Show");
            }
            if (p == null) return;
            Pro.GroupDatas.Clear();
            // The first row becomes the current record, while the whole list is passed to GetPage.
            Pro.PageSetting.Data = CurrentData = ds[0];
            p.State = DataState.Edit;
            Navigation.PushAsync(p.GetPage(ds, true));
            // After a save, only the current record is reloaded, not the whole list.
            Pro.Event.AddEvent(EventType.AfterSave, d =>
            {
                Refresh_Current();
            });

        }

        /// <summary>
        /// 打开转向页
        /// </summary>
        public void OpenPage(Dictionary<string, string> d)
        {
            PageSettings p = Pro.PageSetting.NextPage;
            if (p == null)
            {
                p = Pro.PageSettings.Get2("Show");
            }
            if (p == null) return;
            Pro.GroupDatas.Clear();
            Pro.PageSetting.Data = CurrentData = d;
            p.State = DataState.Edit;
            Navigation.PushAsync(p.GetPage(d, true));
            Pro.Event.AddEvent(EventType.AfterSave, () =>
            {
                Refresh_Current();
            });
        }



        /// <summary>
        /// The data argument is ignored. The full query restarts without being awaited, so the
        /// returned task completes before the rows arrive.
        /// </summary>
        public override Task RefreshData(Dictionary<string, string> data = null)
        {
            Query();
            Tab?.ReadCount();
            return Task.CompletedTask;
        }

        void Refresh_Current()
        {
            RefreshCurrent();
        }

        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            // A null argument refreshes CurrentData instead.
            if (data == null) { data = CurrentData; }
            var d1 = await A.Request.GetData(Pro, data, PageID, true);
            if (d1 == null) return;
            var p = Pro.PageSettings[PageID];//使目标关联页面获取到更新后的单据数据
            // Each returned key is copied into both the page setting's Data and this page's Data,
            // so linked pages see the updated values.
            foreach (var k in d1.Keys)
            {
                p.Data[k] = d1[k];
                Data[k] = d1[k];
            }
        }
        #endregion

        /// <summary>
        /// 加载样式
        /// </summary>
        private void LoadXaml()
        {
            if (Pro == null) return;
            ItemXaml = Pro.Xaml.GetPageXaml("TreeItem");
            var scr = Pro.Xaml.GetPageXaml("TreePage");
            // Without a "TreePage" template, the compiled layout and its controls stay in place.
            if (!scr.IsNull())
            {
                Content = new StackLayout().LoadFromXaml(scr.Format());
                Main = Content.FindByName<StackLayout>("Main");
                BtnNew = Content.FindByName<Controls.NewButton>("BtnNew");
                Scroll = Content.FindByName<ScrollView>("Scroll");
                TopLayout = Content.FindByName<StackLayout>("TopLayout");
                ListLayout = Content.FindByName<StackLayout>("ListLayout");
                if (BtnNew != null)
                {
                    // The click handler is attached here only to a button created from the
                    // template.
                    BtnNew.Clicked += BtnNew_Click;
                }

            }
            if (BtnNew == null) return;
            // Without add permission, the button stays hidden whatever the template sets.
            if (Pro.ApiPermission.AllowAdd)
            {
                BtnNew.Source = Pro.Xaml.GetIcon("New", "icon_addin");
                BtnNew.Text = Pro.Xaml.GetText("New", BtnNew.Text);
            }
            else
            {
                BtnNew.IsVisible = false;
            }
        }


        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Parent becomes null when the page is removed, and then the global current program is
            // cleared.
            if (Parent == null)
            {
                Common.CurrentPro = null;
            }
        }
    }
}
