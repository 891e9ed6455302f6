/*
 * Shows a query form built from a program's page settings and hands the entered values to a
 * caller-supplied action. Init resolves the program and page settings, builds the form into a
 * layout and binds a QueryModel whose Query command runs Query. Query validates the form, runs
 * save triggers on the previous page's settings around OnSubmit, then pops and broadcasts itself.
 * Scan_Clicked fills the form from a scanned code. The static SetQuery links a host page's
 * title-bar query button to a cached QueryPage and, for list pages, adds tab, month and date
 * controls that re-run the list query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Controls;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.Drawing;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// 查詢頁
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QueryPage : IContentPage
    {
        /// <summary>
        /// 要執行的功能
        /// </summary>
        public Action? OnSubmit;

        /// <summary>
        /// 本頁資料
        /// </summary>
        public Dictionary<string, string> FormData => PageSetting!.GetFormDatas();

        /// <summary>
        /// 數據模型
        /// </summary>
        public QueryModel Model = new QueryModel();

        /// <summary>
        /// 是否查詢完成回去
        /// </summary>
        public bool IsQueryPop = true;

        /// <summary>
        /// 加入一個查詢頁
        /// </summary>
        /// <param name="pro"></param>
        public QueryPage(ProgramSettings? pro = null)
        {
            // XAML elements must exist before Init, which is called last in every constructor,
            // adds items to PageTitle and sets Content.
            InitializeComponent();

            Pro = pro;
            PageID = "Query";
            Init();
        }

        /// <summary>
        /// 查詢頁
        /// </summary>
        /// <param name="pageid"></param>
        public QueryPage(string pageid)
        {
            InitializeComponent();

            PageID = pageid;
            Init();
        }

        /// <summary>
        /// 查詢頁
        /// </summary>
        /// <param name="pageSetting"></param>
        public QueryPage(PageSettings pageSetting)
        {
            InitializeComponent();

            Pro = pageSetting?.Parent;
            PageSetting = pageSetting;
            PageID = pageSetting?.PageID;
            Init();
        }

        /// <summary>
        /// 初始
        /// </summary>
        public override void Init()
        {
            // Without a program or page settings Init returns early and the page has no form; any
            // exception is logged by WriteError, not thrown.
            try
            {
                if (Pro == null)
                    Pro = Common.CurrentPro;

                if (Pro == null)
                    return;

                // The lookup by PageID runs only when no PageSettings was passed in, as with the
                // first two constructors.
                PageSetting ??= Pro.PageSettings.Get2(PageID!);
                if (PageSetting == null)
                    return;

                Title = PageSetting.PageName;
                if (WelretraCommon.Extend.IsNull(Title))
                    Title = Common.PageXaml.GetText("QueryPageTitle", "查詢");

                // A "QueryPage" XAML view, when the lookup returns one, replaces the whole page
                // content.
                var content = Common.PageXaml.XamlView("QueryPage", null);
                if (content != null)
                    Content = content;

                Layout<View>? main;
                // The form container is the "QueryPageContent" XAML view when it is a
                // Layout<View>, otherwise a StackLayout with spacing 10; BuildForm then fills it
                // with the fields of PageID.
                if (Common.PageXaml.XamlView("QueryPageContent", null) is Layout<View> l)
                    main = l;
                else
                    main = new StackLayout
                    {
                        Spacing = 10
                    };

                Pro.BuildForm(PageID!, main);
                Model.Content = main;
                Model.Query = new Command(Query);
                BindingContext = Model;

                // The scan button appears when the page property IsQueryQrcode is true or the
                // program XAML root has a QueryPageQrcode element.
                if (PageSetting.Properties.GetBool("IsQueryQrcode") == true ||
                    Pro.Xaml?.Root?.Element("QueryPageQrcode") != null)
                {
                    PageTitle.Model.Items.Add(new MyTitleView.TitleViewItemModel
                    {
                        Icon = "icon_scan",
                        Margin = new Thickness(0, 0, 5, 0),
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        Clicked = Scan_Clicked,
                    });
                }

                // Appearing triggers are started without awaiting, so IsOnReady may run before
                // they finish.
                PageSetting.Trigger?.RunTriggersAsync(TriggerType.Appearing);
                IsOnReady();
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        /// <summary>
        /// 資料
        /// </summary>
        public override Dictionary<string, string> Data
        {
            get => base.Data;
            set
            {
                // Only the same dictionary instance is skipped; a new one is merged onto the
                // current form values, stored, and written back into the form controls.
                if (Data == value)
                    return;

                var data = FormData.Blend(value);
                base.Data = data;
                Pro!.SetValues(data, PageID!);
            }
        }

        /// <summary>
        /// 查詢
        /// </summary>
        private void Query()
        {
            // Nothing runs without an OnSubmit or when CheckDatas rejects the form for PageID.
            if (OnSubmit == null || !Pro!.CheckDatas(PageID!))
                return;

            // The form values are read once, so BeforeSave and AfterSave receive the same snapshot
            // taken before OnSubmit.
            var data = FormData;
            var preContentPage = (AppExtend.PrePage(this) as IContentPage)?.PageSetting;
            preContentPage?.Trigger?.RunTriggersAsync(TriggerType.BeforeSave, data);
            OnSubmit();
            (AppExtend.PrePage(this) as IListPage)?.Tab?.ReadCount();
            preContentPage?.Trigger?.RunTriggersAsync(TriggerType.AfterSave, data);

            // The QueryPage message is sent whether or not the page pops.
            if (IsQueryPop)
                Navigation.PopAsync();

            MyMessagingCenter.Send("QueryPage", new MessagingCenterModel
            {
                Result = this
            });
        }

        /// <summary>
        /// 掃描
        /// </summary>
        private void Scan_Clicked()
        {
            // A JSON result becomes a dictionary directly; an integer such as "123" is placed into
            // the QrcodeApi template and the first returned record is used; any other text is
            // split as URL-style parameters, with the QrcodeSign characters as separators when
            // that setting exists.
            Common.GetBarcode(r =>
            {
                if (r.IsNull())
                    return;

                Dictionary<string, string?>? ds;
                if (r.IsJson())
                    ds = r.ToDictionary();
                else if (int.TryParse(r, out _))
                {
                    var url = string.Format(Common.Xaml?.Root?.Element("QrcodeApi")?.Value!, r);
                    ds = A.Request.GetList(url).One();

                }
                else
                {
                    var sign = Common.Xaml?.Root?.Element("QrcodeSign")?.Value;
                    if (sign.IsNull())
                        ds = r.GetUrlDictionary();
                    else
                        ds = r.GetUrlDictionary(sign.ToCharArray());
                }


                // An empty result or an empty parsed dictionary leaves the form unchanged.
                if (ds.IsNull())
                    return;

                Pro!.SetValues(ds!, PageID!, false);
            });
        }

        /// <summary>
        /// 設定查詢頁
        /// </summary>
        /// <param name="page"></param>
        /// <param name="queryAction"></param>
        /// <param name="layout">輔助所伴隨的按紐</param>
        public static void SetQuery(IContentPage page, Action<QueryPage> queryAction, Layout<View>? layout = null)
        {
            // Missing page, action or program leaves the page untouched.
            if (page == null || queryAction == null || page?.Pro == null)
                return;

            var pageName = "Query";
            var qs = page!.Pro!.PageSettings.Get2(pageName) as PageSettings;
            // The title query button is wired only when the "Query" page has at least one visible
            // field.
            if (qs?.Fields?.Values.Where(qf => qf.IsVisible).Count() > 0)
            {
                page.TitleView!.Query = () =>
                {
                    // A kept QueryPage is reused from the shared page list, so a reused page keeps
                    // the OnSubmit, and thus the queryAction, from the call that created it.
                    var qp = IContentPage.GetPage<QueryPage>(pageName);
                    if (qp == null)
                    {
                        qp = new QueryPage
                        {
                            PageID = pageName,
                            OnSubmit = () =>
                            {
                                queryAction(qp);
                            },
                            IsKeep = true
                        };
                        IContentPage.Pages.Add(qp);
                    }

                    // The settings' ContentPage is pointed at the page each time the button is
                    // pressed.
                    qs!.ContentPage = qp;
                    page.Navigation?.PushAsync(qp);
                };
            }

            // In offline mode only the title query button is set; no filter controls are added.
            if (OffLine.IsOffLine)
                return;

            // Filter controls are added only for list pages that pass a layout and have "Query"
            // settings.
            if (page is IListPage lp &&
                layout != null &&
                qs != null
                )
            {
                foreach (var f in qs.Fields.Values)
                {
                    View? v = null;
                    switch (f.ControlType)
                    {
                        case ControlType.TabButton:
                            // Modes "Scroll" and "ScrollCount" use TabButton2; every other mode
                            // uses TabButton with the field assigned.
                            if (f.Mode == "Scroll" || f.Mode == "ScrollCount")
                                lp.Tab = new TabButton2(f);
                            else
                                lp.Tab = new TabButton
                                {
                                    Field = f
                                };

                            lp.Tab.OnClicked = (v) => { lp.Query(null); };

                            v = lp.Tab as View;
                            lp.Tab.LoadDatased += (s, e) =>
                            {

                                // The list is queried again when the tab reports a loaded value of
                                // 0, as it is on every tab click.
                                if (e.Value == 0)
                                    lp.Query(null);
                            };
                            break;
                        case ControlType.Month:
                            // Changing month or date re-queries the list and refreshes the tab
                            // counts.
                            v = new Month(f)
                            {
                                OnMonthChange = () =>
                                {
                                    lp.Query(null);
                                    lp.Tab?.ReadCount();
                                }
                            };
                            break;
                        case ControlType.DateSlide:
                            v = new DateSlide(f)
                            {
                                OnChanged = (date) =>
                                {
                                    lp.Query(null);
                                    lp.Tab?.ReadCount();
                                }
                            };
                            break;
                    }

                    // Fields of any other control type add no view.
                    if (v != null)
                        layout.Children.Add(v);
                }
            }
        }

        /// <summary>
        /// 查詢模型
        /// </summary>
        public class QueryModel : IModel
        {
            /// <summary>
            /// 執行查詢
            /// </summary>
            public Command? Query { get; set; }

            /// <summary>
            /// 畫面元件
            /// </summary>
            public View? Content { get; set; }
        }
    }
}
