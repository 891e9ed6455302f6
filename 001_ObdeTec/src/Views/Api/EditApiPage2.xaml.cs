/*
 * Drives an add-or-edit form for one page described in Pro.PageSettings, either as one form or as
 * a list of repeatable copies of that page. The constructor drops field controls left from earlier
 * use, calls Init and subscribes to a per-page message that adds a copy. Init rebuilds the layout,
 * adds the forms and sets which buttons show. Next validates the forms and opens the following
 * page with the merged Data. Save validates, stores the data through SaveDatas and SaveData, then
 * opens a success or next page and takes itself off the navigation stack. Pro.PageSettings and
 * Pro.Fields are shared and changed here, with copies keyed by page id plus a number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static WelretraCommon.Extend;
using static WelretraCommon.Essentials.Common;
using Newtonsoft.Json;
using ObdeTec.Resources;
using Newtonsoft.Json.Linq;
using ObdeTec.Controls;
using System.Xml.Linq;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// 新增或修改資料的頁面
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditApiPage2 : IContentPage
    {
        #region 數值
        /// <summary>
        /// Backing field for OnSubmit. Assigning it directly skips the button changes that the
        /// property setter makes.
        /// </summary>
        public Action _OnSubmit;
        /// <summary>
        /// 完成最後頁面時，要執行的動作
        /// </summary>
        public Action OnSubmit
        {
            get
            {
                return _OnSubmit;
            }
            // Setting a submit action switches the current BtnNext and BtnSave references to
            // save-only mode. When it is set, BtnSave_Clicked calls it in place of the built-in
            // save.
            set
            {
                _OnSubmit = value;
                BtnNext.IsVisible = false;
                BtnSave.IsVisible = true;
            }
        }

        /// <summary>
        /// 回到前一頁時要執行的動作
        /// </summary>
        public Action<Dictionary<string, string>> OnRefresh;

        /// <summary>
        /// 存檔完成後是否返回列表
        /// </summary>
        public bool IsReturnToList;
        /// <summary>
        /// 為前一步的按鈕
        /// </summary>
        public Button PreButton
        {
            // These return whatever button the field holds now. LoadXaml may replace those fields
            // with buttons from a page template.
            get { return BtnPre; }
        }
        /// <summary>
        /// 為下一步的按鈕
        /// </summary>
        public Button NextButton
        {
            get { return BtnNext; }
        }
        /// <summary>
        /// 存檔的按鈕
        /// </summary>
        public Button SaveButton
        {
            get { return BtnSave; }
        }
        #endregion
        #region 方法
        public EditApiPage2()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If PageID has no entry in Pro.PageSettings, the constructor stops after
        /// InitializeComponent: no form is built and no message subscription is made.
        /// </summary>
        public EditApiPage2(ProgramSettings pro, string pageid, Dictionary<string, string> data = null) : base(pro, pageid, data)
        {
            InitializeComponent();
            if (Pro.PageSettings.ContainsKey(PageID) == false)
            {
                return;
            }
            //重置字段
            var field = Pro.Fields.Get2(PageID);
            if (field != null)
            {
                // Clears the Control reference on every field of this page before Init builds the
                // form again.
                field.Values.Each(f => f.Control = null);
            }
            this.Init();
            // Listens on the key Page_{pageid}. Only MethodName "AddPage" does anything, adding a
            // new repeat copy. If handling throws, the error is logged and the subscription is
            // removed, so later messages no longer reach this page.
            MyMessagingCenter.Subscribe(this, $"Page_{pageid}", (MessagingCenterModel ca) =>
            {
                try
                {
                    switch (ca.MethodName)
                    {
                        case "AddPage":
                            this.AddPage(null, true);
                            break;
                    }

                }
                catch (Exception e)
                {
                    e.WriteError();
                    MyMessagingCenter.Remove(this, $"Page_{pageid}");
                }
                
            });//呼叫Messaging中心
        }
        /// <summary>
        /// Runs as async void, so callers cannot await it. Errors are logged, and the "Init"
        /// progress indicator opened below is closed in finally on every path.
        /// </summary>
        public override async void Init()
        {
            try
            {
                //讀取Xaml設定
                await Task.Delay(10);
                // Clearing the content and RepeatPages only empties the list. Copies added earlier
                // under keys such as D2 stay in Pro.PageSettings and Pro.Fields, and AddPage's
                // numbering skips over them.
                ContentView.Children.Clear();
                LoadXaml();
                var page = Pro.PageSettings[PageID];
                page.RepeatPages.Clear();
                PageTitle.Text = page.PageName;
                MessageBox.OpenProgress(null, "Init");
                //建立All頁面
                if (page.IsRepeat)
                {
                    // With add set to false, the original page is shown as entry 1 without being
                    // cloned.
                    AddPage(PageID, false);
                    // The add-a-row button appears only when the page state is New. Edit mode
                    // shows just the existing entry.
                    if (page.State == DataState.New)
                    {
                        // The button layout is looked up first in the program's XAML, then in the
                        // common page XAML. A default Button is built only when neither has a
                        // "RepeatButton".
                        var btnNew = Pro.Xaml.XamlView("RepeatButton");
                        if (btnNew == null)
                        {
                            btnNew = Common.PageXaml.XamlView("RepeatButton");
                        }
                        var newV = Pro.Xaml.GetText("NewRepeat", "+ 新增一筆");
                        if (btnNew == null)
                        {
                            btnNew = new Button
                            {
                                Text = newV,
                                BackgroundColor = GlobalStyle.MainColor,
                                TextColor = GlobalStyle.ButtonTextColor,
                                CornerRadius = 5,
                                HeightRequest = 40,
                                HorizontalOptions = LayoutOptions.CenterAndExpand
                            };
                        }
                        else
                        {
                            btnNew.SetProperty("Text", newV);
                        }
                        // Each click appends one more cloned copy of this page.
                        btnNew.Clicked(() => AddPage(null, true));
                        ContentView.Spacing = 20;

                        BottomButtons.Children.Add(btnNew);
                    }

                }
                else
                {
                    // A non-repeating page gets one NormalForm built from its settings, with no
                    // title bar or delete button.
                    var normalForm = new Controls.NormalForm();
                    ContentView.Children.Add(normalForm);
                    normalForm.BuildForm(Pro.PageSettings.Get2(PageID), null);
                }
                // Button visibility is set only after the content and any repeat button are in
                // place.
                SetPermission(page);
                IsOnReady();
            }
            catch (Exception e)
            {
                e.WriteError();
            }
            finally
            {
                MessageBox.CloseProgress("Init");
            }
        }


        /// <summary>
        /// 設定名細部分觸發點是否能操作
        /// </summary>
        private void SetPermission(PageSettings p)
        {
            if (p.IsInsertOrUpdate)
            {
                BtnNext.IsVisible = false;
                BtnSave.IsVisible = true;
            }
            else if (!p.NextPageID.IsNull())
            {
                BtnNext.IsVisible = true;
            }
            else
            {
                BtnNext.IsVisible = false;
                if (!p.ApiUrl.IsNull())
                {
                    //兩個interface不能顯示，要由下一頁的insert或update控制
                    if (p.ApiUrl.EndsWith("create") || p.ApiUrl.EndsWith("update"))
                    {
                        BtnSave.IsVisible = true;
                    }
                }
            }
            if (!p.PrePageID.IsNull())
            {
                BtnPre.IsVisible = true;
            }
            //設定資料未授權的狀態
            if ((Pro.State == DataState.New && !Pro.ApiPermission.AllowAdd) ||
                (Pro.State == DataState.Edit && !Pro.ApiPermission.AllowUpd))
            {
                BtnSave.IsVisible = false;
                if (!p.NextPageID.IsNull() && !p.IsInsertOrUpdate)
                {
                    BtnNext.IsVisible = true;
                    // Example: an update page with a next page and no update right gets a Next
                    // button labelled 返回列表. Clicking it returns to the list instead of moving
                    // forward.
                    if (!Pro.ApiPermission.AllowUpd && p.IsUpdate)
                    {
                        BtnNext.Text = "返回列表";
                        // The normal handler is detached first, so the click only returns to the
                        // list and does not also validate and navigate.
                        BtnNext.Clicked -= BtnNext_Clicked;
                        BtnNext.Clicked += (s, e) =>
                        {
                            Common.ReturnToList(Navigation);
                        };
                    }
                }
            }
        }
        /// <summary>
        /// With add set to true, it clones the page's settings and fields under a new id and shows
        /// them as a new framed form. With add set to false, it shows the page itself as entry 1.
        /// </summary>
        private async void AddPage(string pageid = null, bool add = true)
        {
            try
            {
                if (pageid == null)
                {
                    pageid = this.PageID;
                }
                var p = Pro.PageSettings[pageid];
                int num;
                string cPageid;
                if (add)
                {
                    // Number 1 is the original page, so a new copy starts at the count of copies
                    // plus 2 and moves up past any key already in use. Example: page "D" with one
                    // copy tries "D3", and uses "D4" if "D3" still exists.
                    num = p.RepeatPages.Count + 2;
                    while (Pro.PageSettings.ContainsKey(pageid + num))
                    {
                        num++;
                    }
                    cPageid = pageid + num;
                    var cp = p.Clone;
                    cp.PageID = cPageid;
                    Pro.PageSettings.Add(cPageid, cp);
                    p.RepeatPages.Add(cp);
                    // Every field is cloned under the new page id, so each copy keeps its own
                    // field settings and controls.
                    Pro.Fields[cPageid] = new Dictionary<string, FieldSettings>();
                    foreach (var f in Pro.Fields[pageid].Values)
                    {
                        var cf = f.CloneField(cPageid);
                        Pro.Fields[cPageid].Add(cf.Field, cf);
                    }
                }
                else
                {
                    num = 1;
                    cPageid = pageid;
                }

                var sl = new StackLayout();


                var hSl = new StackLayout() { Orientation = StackOrientation.Horizontal };
                hSl.Children.Add(new BoxView { WidthRequest = 3, Color = GlobalStyle.MainColor, HeightRequest = 30 });
                // The title is the page name plus the entry number, for example the name followed
                // by 3 for the third entry.
                hSl.Children.Add(new Label { Text = p.PageName + num, VerticalOptions = LayoutOptions.Center });
                var rp = p.RepeatPages;
                // A delete button is added only while the page has copies. In Init the list was
                // just cleared, so entry 1 never gets one.
                if (rp.Count != 0)
                {
                    var imgBtn = new ImageButton
                    {
                        Source = "x_circle",
                        BackgroundColor = Color.Transparent,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = 20,
                        WidthRequest = 20
                    };
                    imgBtn.Clicked += (s, e) =>
                    {
                        // After confirmation, the copy's layout, its RepeatPages entry, its
                        // settings and its field dictionary are all removed, so it is not
                        // validated or saved later.
                        MessageBox.Confirm(null, AppResources.confirmdelete, () =>
                        {
                            ContentView.Children.Remove(sl);
                            rp.Remove(Pro.PageSettings[cPageid]);
                            Pro.PageSettings.Remove(cPageid);
                            Pro.Fields.Remove(cPageid);
                        });
                    };
                    hSl.Children.Add(imgBtn);
                }
                sl.Children.Add(hSl);

                var normalForm = new Controls.NormalForm();
                normalForm.BuildForm(Pro.PageSettings.Get2(cPageid), null);
                var f2 = new Frame()
                {
                    CornerRadius = 10,
                    BorderColor = Color.Gray,
                    Padding = 5,
                    HasShadow = false,
                    Content = normalForm
                };
                sl.Children.Add(f2);
                ContentView.Children.Add(sl);
                // New copies are scrolled into view, except on iOS.
                if (rp.Count != 0 && !Common.CurrentApp.IsIOS)
                {
                    await this.Scroll.ScrollToAsync(sl, ScrollToPosition.End, true);
                }
                // For each field named in MapFields, the value is copied into the new copy from
                // the entry before it: the second-to-last copy, or the original page when this is
                // the first copy. Example: with copies [D2, D3], values go from D2 into D3.
                if (rp.Count > 0 && !p.MapFields.IsNull())
                {
                    var cc = rp.Count > 1 ? rp[rp.Count - 2] : p;
                    var cDatas = p.Parent.GetFormDatas(cc.PageID);
                    var pDatas = new Dictionary<string, string>();
                    foreach (var f in p.MapFields)
                    {
                        pDatas[f] = cDatas.Get(f).Value();
                    }
                    rp.Last().SetValues(pDatas, false);
                }
            }
            catch (Exception e)
            {
                e.WriteError();
            }
        }
        private void BtnPre_Clicked(object sender, EventArgs e)
        {
            // Goes back by popping this page off the navigation stack.
            Navigation.PopAsync();
        }
        private void BtnNext_Clicked(object sender, EventArgs e)
        {
            try
            {

                // The current page is validated first, then each repeat copy. The first failure
                // stops navigation.
                var isCheck = Pro.CheckDatas();
                if (!isCheck)
                {
                    return;
                }
                //全部資料都有檢核過才轉到下一頁
                if (Pro.PageSetting.IsRepeat)
                {
                    foreach (var p in Pro.PageSetting.RepeatPages)
                    {
                        isCheck = Pro.CheckDatas(p.PageID);
                        if (!isCheck)
                        {
                            return;
                        }
                    }
                }

                // The current page's form values are blended into Data, and Data is then passed to
                // the next page.
                Data = Data.Blend(Pro.GetFormDatas(PageID));

                var np = Pro.PageSettings[PageID].NextPage;
                // The next page is given this page as its previous page and this page's state.
                np.PrePageID = PageID;
                np.State = Pro.PageSetting.State;
                // If the page returned for true is already attached to a parent, it is requested
                // again with false.
                var page = np.GetPage(Data, true);
                if (page.Parent != null)
                {
                    page = np.GetPage(Data, false);
                }
                if (page != null)
                {
                    // Only an EditApiPage gets the Pre button forced visible and this page's
                    // OnRefresh. Any other page type is pushed as it is.
                    if (page is EditApiPage eap2)
                    {
                        eap2.PreButton.IsVisible = true;
                        eap2.OnRefresh = this.OnRefresh;
                    }
                    Navigation.PushAsync(page as Xamarin.Forms.Page);
                }

            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }
        public async void BtnSave_Clicked(object sender, EventArgs e)
        {
            try
            {
                var page = Pro.PageSettings[PageID];
                var np = page.NextPage;
                //判斷該頁的資料狀態，實作上不會為新增
                if (page.State == DataState.Edit && page.IsInsert && np != null)
                {
                    var isCheck = Pro.CheckDatas();
                    if (!isCheck)
                        return;
                    await this.Navigation.PushAsync(np.GetPage(Data, true) as Xamarin.Forms.Page);
                    return;
                }
                // A grouped page with no ApiUrl of its own uses the ApiUrl of the first page in
                // its group.
                if (!page.Group.IsNull() && page.ApiUrl.IsNull())
                {
                    page.ApiUrl = page.GroupPages.One()?.ApiUrl;
                }
                MessageBox.OpenProgress(null, "BtnSave_Clicked");
                var IsCheck = true;
                // The BeforeSave event and validation run through Common.TaskRun. Because of &&,
                // validation is skipped when the event returns false. Returning on failure still
                // closes the progress indicator in finally.
                await Common.TaskRun(() =>
                {
                    IsCheck = Pro.Event.RunEvent(EventType.BeforeSave) && Pro.CheckDatas();
                });
                if (!IsCheck)
                {
                    return;
                }

                // A caller-supplied submit action replaces saving, events and navigation entirely.
                if (OnSubmit != null)
                {
                    OnSubmit();
                    return;
                }
                if (!await SaveDatas())
                    return;
                Pro.Event.RunEvent(EventType.AfterSave, ResultData);
                page.RunCustomEvents(EventType.AfterSave, ResultData.Data);
                //移除該群組的其他頁面
                page.GroupPages.Each(p2 => { IContentPage.Remove(p2.PageID); });
                page.State = DataState.Edit;

                if (np == null)
                {
                    // With no next page, a SuccessPage is shown with this page as its ParentPage.
                    // Otherwise the next page opens in New state with the saved result blended
                    // into Data.
                    await Navigation.PushAsync(new SuccessPage(PageSetting, Data) { ParentPage = this });
                }
                else
                {
                    np.State = DataState.New;
                    var sPage = np.GetPage(Data.Blend(ResultData.Data), false);
                    sPage.RefreshData();
                    await Navigation.PushAsync(sPage as Xamarin.Forms.Page);
                }
                // After a short wait, this page is removed from the navigation stack, so going
                // back from the pushed page skips it.
                await Task.Delay(500);
                Navigation.RemovePage(this);
                if (IsReturnToList)
                {
                    Common.ReturnToList();
                }
            }
            catch (Exception ex)
            {
                // Any exception during the save path is logged and shown as the generic
                // save-failure message.
                ex.WriteError();
                MessageBox.Show(AppResources.savefail);
            }
            finally
            {
                MessageBox.CloseProgress("BtnSave_Clicked");
            }
        }
        /// <summary>
        /// 一般存檔
        /// group裡的其他page會一併存檔
        /// </summary>
        /// <returns></returns>
        private async Task<bool> SaveDatas(Dictionary<string, string> datas = null)
        {
            try
            {
                if (datas == null)
                {
                    datas = Pro.GetFormDatas(true, true);

                }
                var page = Pro.PageSettings[PageID];
                var currentDatas = new List<Dictionary<string, string>>();
                //單筆資料新增或修改
                if (Datas.IsNull())
                {


                    // Form values were read above, so SaveData is told not to read them again for
                    // the current page.
                    ResultData = await SaveData(page, datas, false);
                    if (ResultData.IsSuccess)
                    {
                        page.Data = ResultData.Data;
                        if (!page.Group.IsNull())
                        {
                            // A grouped page also stores its saved record under the group name in
                            // Pro.GroupDatas.
                            Pro.GroupDatas[page.Group] = page.Data;
                        }

                    }
                    else
                    {
                        return false;
                    }
                    currentDatas.Add(ResultData.Data);
                    //群組頁面
                    foreach (var p in page.GroupPages)
                    {
                        if (p.IsRepeat)
                        {
                            //有重複page
                            foreach (var p2 in p.RepeatPages.ToList())
                            {
                                if (p2 != page)
                                {
                                    // Each copy is saved with its own form values blended over the
                                    // shared datas, and its result is merged into ResultData.
                                    var ds = await SaveData(p2, datas);
                                    if (ds.IsSuccess)
                                    {
                                        ResultData.Merge(ds);
                                        currentDatas.Add(ds.Data);
                                        p.RepeatPages.Remove(p2);
                                        Pro.PageSettings.Remove(p2.PageID);
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    //多筆資料新增
                    foreach (var d in Datas)
                    {
                        //處理FO下的Parent datas
                        foreach (var f in Pro.Fields[PageID].Values)
                        {
                            // Fields whose default comes from the parent take their value from the
                            // row. The key is found with OriginalDefaultValue.Default(f.Field).
                            // The same datas dictionary is reused, so each row overwrites these
                            // entries.
                            if (f.DefaultType == DefaultType.Parent)
                            {
                                datas[f.Field] = d.Get(f.OriginalDefaultValue.Default(f.Field));
                            }
                        }
                        var data = d.Blend(datas);
                        var er = await page.Trigger.RunTriggersAsync(TriggerType.BeforeSave, data);
                        if (!er.IsSuccess)
                        {
                            return false;
                        }
                        // This path calls A.Request.SaveDatas directly rather than SaveData, so it
                        // shows its own error on failure.
                        var er1 = await A.Request.SaveDatas(Pro, data, PageID);
                        if (er1.IsSuccess)
                        {
                            await page.Trigger.RunTriggersAsync(TriggerType.AfterSave, er1.Data.Blend(data, WelretraCommon.BlendMode.Default));
                            currentDatas.Add(er1.Data);
                        }
                        else
                        {
                            ShowSaveError(er1.ErrorMsg);
                            return false;
                        }

                    }
                    // After all rows are saved, the list page is refreshed if there is one.
                    Common.PageInfo.ListPage?.RefreshData();
                }
                // When the saved page or a page in its group has id "Head", the list page's
                // current record becomes the first saved record.
                if (page.PageID == "Head" || page.GroupPages.Where(gp => gp.PageID == "Head").Count() > 0)
                {
                    var cPage = Common.PageInfo.ListPage;
                    if (cPage != null)
                    {
                        cPage.CurrentData = currentDatas.One();
                        if (cPage.PageSetting != null)
                            cPage.PageSetting.Data = cPage.CurrentData;
                    }
                }
                // Only when ResultData is still null does it become a wrapper around every record
                // saved in this call.
                ResultData = ResultData ?? new ApiDatas { Datas = currentDatas };

                return true;
            }
            catch (Exception e)
            {
                e.WriteError();
                return false;
            }
        }
        /// <summary>
        /// With isGetFormData set, the page's own form values are blended into data. Pages named in
        /// CombinePage are combined in next, then BeforeSave triggers may veto the save or add
        /// values. The result always carries this page's PageID, even when p is a repeat copy.
        /// </summary>
        private async Task<ApiDatas> SaveData(PageSettings p, Dictionary<string, string> data, bool isGetFormData = true)
        {
            ApiDatas response=null;
            try
            {
                if (isGetFormData)
                {
                    data = data.Blend(Pro.GetFormDatas(p.PageID, false, true));
                }

                if (!p.CombinePage.IsNull())
                {
                    // CombinePage is a comma-separated list of page ids. Ids without settings are
                    // skipped.
                    var cpages = p.CombinePage.Split(',');

                    foreach (var cp in cpages)
                    {
                        if (Pro.PageSettings.Get2(cp) != null)
                        {
                            var formData = Pro.GetFormDatas(cp, false);
                            data = formData.Blend(data);
                        }
                    }
                }
                var beforeE = await p.Trigger.RunTriggersAsync(TriggerType.BeforeSave, data);
                if (!beforeE.IsSuccess)
                {
                    // A veto returns a failure with no message, so the default save-error text is
                    // shown below.
                    return new ApiDatas() { IsSuccess = false };
                }
                if (beforeE.IsSuccess && !beforeE.Data.IsNull())
                {
                    data = data.Blend(beforeE.Data, WelretraCommon.BlendMode.Default);
                }

                //執行存檔
                response = await A.Request.SaveDatas(Pro, data, PageID);
                if (response.IsSuccess)
                {
                    await p.Trigger.RunTriggersAsync(TriggerType.AfterSave, response.Data.Blend(data, WelretraCommon.BlendMode.Default));
                }
                response.PageID = PageID;
            }
            catch (Exception e)
            {

                e.WriteError();
                // An exception becomes a failed result that carries the exception message and its
                // full text.
                response = new ApiDatas() { IsSuccess = false, ErrorMsg = e.Message, ErrorDetail = e.ToString() };
            }
            // Every failure is reported here once, so callers only need to return false.
            if (response?.IsSuccess == false)
            {
                ShowSaveError(response.ErrorMsg);
            }
            return response;
        }

        /// <summary>
        /// When Pro.Xaml has an "EditPage" template, it is formatted with Data and replaces the
        /// compiled content. The named elements are looked up again and the click handlers attached
        /// to the new buttons. Without a template, the compiled controls stay in use.
        /// </summary>
        private void LoadXaml()
        {
            try
            {
                var edit = Pro.Xaml.GetPageXaml("EditPage");

                if (!edit.IsNull())
                {
                    Content = AppExtend.XamlView(edit.Format(Data));
                    Scroll = (this.Content).FindByName<ScrollView>("Scroll");
                    BtnNext = (this.Content).FindByName<Button>("BtnNext");
                    BtnPre = (this.Content).FindByName<Button>("BtnPre");
                    BtnSave = (this.Content).FindByName<Button>("BtnSave");
                    ContentView = (this.Content).FindByName<StackLayout>("ContentView");
                    BottomButtons = (this.Content).FindByName<StackLayout>("BottomButtons");
                    BtnPre.Clicked += BtnPre_Clicked;
                    BtnNext.Clicked += BtnNext_Clicked;
                    BtnSave.Clicked += BtnSave_Clicked;
                }
                // An element named PageID plus "Save" under Texts replaces the save button's text
                // and removes its image. Example: page "Head" reads "HeadSave". A numeric Width
                // attribute sets the button width, and a non-numeric one is ignored.
                var saveXaml = Pro.Xaml?.Root?.Element("Texts")?.Element(PageID + "Save");
                if (saveXaml != null && !saveXaml.Value.IsNull())
                {
                    BtnSave.Text = saveXaml.Value;
                    BtnSave.ImageSource = null;
                    var width = saveXaml.Attribute("Width")?.Value;
                    if (!width.IsNull() && double.TryParse(width, out double w))
                    {
                        BtnSave.WidthRequest = w;
                    }
                }

            }
            catch (Exception e)
            {
                e.WriteError();
            }
        }
        private void ShowSaveError(string msg)
        {
            // An empty message falls back to the configured "SaveErrorMsg" text, or to the
            // built-in default when that setting is missing.
            if (msg.IsNull())
            {
                MessageBox.Show(Common.PageXaml.GetSetting("SaveErrorMsg", "存檔錯誤，請稍後再試"));
            }
            else
            {
                MessageBox.Show(msg);
            }
        }

        #endregion

    }
}
