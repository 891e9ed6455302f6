/*
 * Shows the e-signing form pages: a list page built from the APP_FLOW layout, a detail page for
 * one form, and edit pages for a chosen signing action. OnParentSet runs Init once. Init loads the
 * layout, creates a FlowModel that points back at this page, and picks the Main layout, the
 * compiled XAML fallback, or (when IsEdit is set) the layout named after FlowType. Tapping a list
 * item runs FlowModel.ClickCommand, which calls ShowDetail. Its toolbar or command opens
 * ShowFlowSelector, which pushes a new FlowPage in edit mode carrying the same data. ShowData
 * enters the same path from outside by fetching a waiting form by its instance id.
 */
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FlowPage : IContentPage, IDataPage
    {
        // 簽核單據資料
        public FlowModel Model;

        // 工程原始資料
        public Dictionary<string, string> ProData;

        /// <summary>
        /// 決定是否為簽核單
        /// </summary>
        public bool IsEdit { get; set; }

        public FlowType FlowType { get; set; }

        /// <summary>
        /// Set after the first Init so that later parent changes do not rebuild the layout or
        /// replace Model.
        /// </summary>
        private bool IsInited;

        public FlowPage()
        {
        }

        /// <summary>
        /// 設定本頁呈現格式。
        /// </summary>
        public override async void Init()
        {
            // Runs from OnParentSet as async void, so OnParentSet returns at the first await and
            // the rest completes later.
            base.Init();
            // 表單格式
            if (Xaml?.Doc == null)
                Xaml = await XamlSettings.CreateAsync("APP_FLOW");
            // 初始化Model.
            Model = new FlowModel() { Parent = this };
            if(IsEdit)
            {
                // Written into Data before the layout is built so the layout for the action can
                // bind to it; the layout itself is looked up by the enum name, e.g.
                // FlowType.Diagram uses the "Diagram" section.
                Data["FlowType"] = FlowType.ToString();
                var page = Xaml.XamlView(FlowType.ToString(), Data, false, false);
                if (page != null)
                    Content = page;
            }
            else
            {
                // 找到等待簽核單與已經簽核單
                var page = Xaml.XamlView("Main", Data, false, false);
                // When the layout has no Main section, the compiled XAML is used instead; both
                // branches register this page as the current list page.
                if (page != null)
                {
                    Content = page;
                    Common.PageInfo.ListPage = this;
                }
                else
                {
                    // 初始化Container物件
                    InitializeComponent();
                    // 紀錄目前使用的清單頁面物件
                    Common.PageInfo.ListPage = this;
                }
            }
            // 簽核清單
            BindingContext = Model;
            Title = "電子簽核";
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (IsInited)
                return;
            Init();
            IsInited = true;
        }

        /// <summary>
        /// 顯示簽核單。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="nav"></param>
        /// <param name="isWait"></param>
        public async void ShowDetail(Dictionary<string, string> data, INavigation nav = null, bool isWait=false)
        {
            // 若無傳入導航物件，使用預設值。
            if (nav == null)
                nav = Navigation;
            // 建立頁面
            NormalPage page = new NormalPage();
            // The detail page shares the caller's dictionary, so values it changes are visible
            // through the same reference here.
            page.Data = data;
            page.Title = Xaml.GetText("DetailTitle").Default("簽核明細");
            // 表單格式修正
            page.Xaml = Xaml;
            // 取得專案Id
            var proId = data.Get("proId");
            // 專案與簽核單的取得順序。根據 ListLayout.GetProData中的順序。
            Common.WriteLine($"Flow Data: {data.Serialize(Newtonsoft.Json.Formatting.None)}");
            // 開啟簽核相關功能的選單
            page.Model.Command = new Command(() => ShowFlowSelector(data, isWait || Model?.FlowType == "Wait", nav));
            // 表單資料來源為簽核單的資料列
            page.Model.Data = data;
            // 開啟簽核單
            await nav.PushAsync(page);
            // 透過簽核單呈現畫面。
            if (!await page.LoadXaml(proId))
            {
                // 若無指定的簽核單，改用預設格式。
                proId = "Detail";
                // Falling back also changes proId, so the toolbar below is then looked up as
                // "DetailToolbar" instead of, for example, "P01Toolbar" for proId "P01".
                page.LoadXaml(proId);
            }
            // 設定Toolbar
            var toolbar = Xaml.Root?.Element(proId + "Toolbar")?.FirstNode?.ToString().XamlView();
            // A section named proId + "Toolbar" replaces the default button; only its first child
            // node is turned into the view.
            if (toolbar != null)
            {
                toolbar.BindingContext = page.Model;
                page.TitleView.AddView(toolbar);
            }
            // 加入打開Flow設定的選單
            else
            {
                // Without a custom toolbar, this button opens the same selector as
                // page.Model.Command.
                page.TitleView.SetRightToolButton("app_setting", () =>
                    ShowFlowSelector(data, isWait || Model?.FlowType == "Wait", nav));
            }
        }

        /// <summary>
        /// 顯示簽核功能的選單。
        /// </summary>
        /// <param name="data"></param>
        /// <param name="isWait"></param>
        /// <param name="nav"></param>
        private void ShowFlowSelector(Dictionary<string, string> data, bool isWait, INavigation nav = null)
        {
            // 若無傳入導航物件，使用預設值。
            if (nav == null)
                nav = Navigation;
            // 若是待辦單
            if (isWait)
            {
                // 顯示可執行的簽核功能
                MessageBox.ActionSheet("請選擇", (index, text) =>
                {
                    if (index < 0)
                        return;
                    // The sheet index picks the FlowType member at the same position in the enum's
                    // declaration order, so the button labels must stay in that order.
                    var type = (FlowType)Enum.Parse(typeof(FlowType), Enum.GetNames(typeof(FlowType))[index]);
                    var page = new FlowPage() { Title = text, Data = data, IsEdit = true, FlowType = type };
                    nav.PushAsync(page);
                }, "通過", "駁回", "加簽", "會簽", "作廢", "撤回", "簽核記錄", "過程圖");
            }
            // 已辦單
            else
            {
                // Finished forms get only the first option; unfinished ones also get the second.
                var aray = new List<string> { "簽核記錄" };
                // 沒有完成單的話有過程圖檢視功能
                if (data.Get("status") != "Finished")
                    aray.Add("過程圖");
                // 顯示檢視簽核記錄的功能
                MessageBox.ActionSheet("請選擇", (index, text) =>
                {
                    if (index < 0)
                        return;
                    // Index 0 opens the record view as FlowType.None; the only other possible
                    // index, 1, opens the diagram.
                    var page = new FlowPage() { Title = text, Data = data, IsEdit = true,
                        FlowType = index == 0 ?
                                        FlowType.None : FlowType.Diagram };
                    nav.PushAsync(page);
                }, aray.ToArray());
            }
        }

        /// <summary>
        /// 刷新清單
        /// </summary>
        /// <param name="data"></param>
        /// <returns>刷新工作</returns>
        public override Task RefreshData(Dictionary<string, string> data=null)
        {
            // The data argument is not used; the refresh is sent to the control named "List"
            // inside the current Content.
            new ControlMap() { ControlName = "List", MethodName = "Refresh" }.SetMapValue(Content);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 刷新當前顯示內容
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public override Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            new ControlMap() { ControlName = "List", MethodName = "RefreshCurrent" }.SetMapValue(Content);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 將跳轉到指定簽核單 ID 的功能，作為供外部開啟簽核單之用。
        /// </summary>
        /// <param name="r"></param>
        /// <param name="nav"></param>
        /// <returns></returns>
        public async Task ShowData(ShowDataRequest r, INavigation nav = null)
        {
            // Returns when r is null, because null != false is true, or when the id is empty.
            if (r?.Id.IsNull() != false)
                return;
            // 1.6.3 實作 J 使用工作流程 ID (Instanceid) 取得資料。
            var list = await A.Request.GetListAsync($"workflow/flow/getWait?instanceId={r.Id}");
            if (list.IsNull())
                return;
            // 顯示簽核單，並且要求目前簽核 
            ShowDetail(list[0], nav??Common.PageInfo.LastPage.Navigation, true);
        }
    }

    /// <summary>
    /// 簽核單資料來源。
    /// </summary>
    public class FlowModel : IModel
    {
        /// <summary>
        /// Set by FlowPage.Init; ClickCommand relies on it to open the detail page.
        /// </summary>
        public FlowPage Parent;

        /// <summary>
        /// 資料來源的API連結。
        /// </summary>
        public string Api { get; set; }

        public string FlowType { get; set; }

        /// <summary>
        /// 點擊後跳轉動作
        /// </summary>
        public Command ClickCommand
            => new Command((m) =>
            {
                // Items that do not implement IModel are ignored.
                var item = m as IModel;
                if (item == null)
                    return;
                // 簽核單為內容可以修改的表單
                Parent.ShowDetail(item.Data);
            });

    }
}
