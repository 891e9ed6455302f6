/*
 * Drives one step of a multi-page record editor whose forms, buttons and navigation come from the
 * page settings held in Pro. The constructor clears cached field controls and starts Init, which
 * rebuilds the layout and builds either one form or a repeatable block. Repeat copies are cloned
 * into Pro.PageSettings and Pro.Fields under the page id plus a number. SetPermission then decides
 * which buttons show. Next validates and pushes the following page with the accumulated Data. Save
 * validates and either calls OnSubmit or runs SaveDatas, which posts the page and each repeat copy
 * through SaveData, then navigates to the success page, back, or to a refreshed next page.
 */
using ObdeTec.Resources;
using WelretraCommon;
using Syncfusion.XForms.Buttons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Jint.Native;
using Xamarin.Essentials;

namespace ObdeTec.Views.Api
{
    /// <summary>
    /// 編輯網站資料
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditApiPage : IContentPage
    {
        /// <summary>
        /// Backing field for OnSubmit; assigning it directly skips the button switch that the
        /// property setter performs.
        /// </summary>
        public Action _OnSubmit = null;
        /// <summary>
        /// BtnNext_Clicked passes this on to every EditApiPage it pushes, so a chain of steps
        /// shares one callback; nothing here invokes it.
        /// </summary>
        public Action<Dictionary<string, string>> OnRefresh = null;

        /// <summary>
        /// 按下送出
        /// </summary>
        public Action OnSubmit
        {
            get
            {
                return _OnSubmit;
            }
            set
            {
                // Giving the page a submit handler makes it the final step: Next is hidden and
                // Save shown, and BtnSave_Clicked then calls this handler instead of SaveDatas.
                _OnSubmit = value;
                this.BtnNext.IsVisible = false;
                this.BtnSave.IsVisible = true;
            }
        }

        /// <summary>
        /// When true, a successful save ends by returning to the list instead of removing this page
        /// from the navigation stack.
        /// </summary>
        public bool IsReturnToList = false;

        /// <summary>
        /// LoadXaml can replace the button fields, so these getters return whichever instance is
        /// current; BtnNext_Clicked uses PreButton on the page it pushes.
        /// </summary>
        public Button PreButton
        {
            get
            {
                return BtnPre;
            }
        }

        public Button NextButton
        {
            get
            {
                return BtnNext;
            }
        }

        public Button SaveButton
        {
            get
            {
                return BtnSave;
            }
        }

        /// <summary>
        /// Builds only the XAML; no page settings are read and Init is not started.
        /// </summary>
        public EditApiPage()
        {
            InitializeComponent();
        }


        public EditApiPage(ProgramSettings pro, string pageid, Dictionary<string, string> data = null) : base(pro, pageid, data)
        {
            InitializeComponent();
            // Without a settings entry for this id the page stays as the bare XAML, with no form
            // and no message subscription.
            if (!Pro.PageSettings.ContainsKey(PageID)) return;
            Dictionary<string, FieldSettings> formFields = Pro.Fields.Get2<string, Dictionary<string, FieldSettings>>(PageID);
            if (formFields != null)
            {
                // Every field's Control is reset before Init builds the form again, so no field
                // keeps a control from an earlier build.
                formFields.Values.Each(f => f.Control = null);
            }
            // Init is async void, so the constructor returns before the form exists.
            Init();
            // Lets other code add a repeat copy by sending MethodName "AddPage" on "Page_"+pageid;
            // if handling throws, the subscription is removed and later messages are ignored.
            MyMessagingCenter.Subscribe(this, "Page_" + pageid, (MessagingCenterModel ca) =>
            {
                try
                {
                    if (ca.MethodName == "AddPage")
                    {
                        this.AddPage();
                    }
                }
                catch (Exception ex)
                {
                    WelretraCommon.Essentials.Common.WriteError(ex);
                    MyMessagingCenter.Remove(this, "Page_" + pageid);
                }
            });
        }

        public override async void Init()
        {
            try
            {
                // The short await makes the rest of Init run after the constructor has returned.
                await Task.Delay(10);
                base.Init();
                ContentView.Children.Clear();
                // LoadXaml may swap Content and every named control, so it runs before
                // ContentView, PageTitle or the buttons are used below.
                LoadXaml();
                var pageSetting = Pro.PageSettings[PageID];
                //repeatPage no need
                pageSetting.RepeatPages.Clear();
                PageTitle.Text = pageSetting.PageName;
                // The progress keyed "Init" is closed in finally, even when building the form
                // throws.
                MessageBox.OpenProgress(null, "Init");
                if (pageSetting.IsRepeat)
                {
                    // The first block uses the page's own id and settings at index 1, without
                    // cloning.
                    AddPage(PageID, false);
                    // Only a new record gets the add button; an edited record shows its blocks
                    // with no way to add more.
                    if (pageSetting.State == DataState.New)
                    {
                        // The button comes from the app XAML, then the common XAML, and a plain
                        // styled Button is built only when neither defines "RepeatButton".
                        var btnAdd = Pro.Xaml.XamlView("RepeatButton") ?? Common.PageXaml.XamlView("RepeatButton");
                        var text = Pro.Xaml.GetText("NewRepeat", "+ 新增一筆");
                        if (btnAdd == null)
                        {
                            btnAdd = new Button
                            {
                                Text = text,
                                BackgroundColor = GlobalStyle.MainColor,
                                TextColor = GlobalStyle.ButtonTextColor,
                                CornerRadius = 5,
                                HeightRequest = 40,
                                HorizontalOptions = LayoutOptions.CenterAndExpand
                            };
                        }
                        else
                        {
                            // A XAML-defined button keeps its own styling; only its text is
                            // replaced.
                            btnAdd.SetProperty("Text", text);
                        }
                        // The handler calls AddPage with its defaults, which clones PageID into a
                        // new numbered copy.
                        btnAdd.Clicked(() => { AddPage(); });
                        ContentView.Spacing = 20;
                        BottomButtons.Children.Add(btnAdd);
                    }
                }
                else
                {
                    // A non-repeat page gets a single form built straight into ContentView.
                    Pro.BuildForm(PageID, ContentView);
                }
                SetPermission(pageSetting);
                IsOnReady();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("Init");
            }

        }

        /// <summary>
        /// Page kind first picks Next or Save, then missing permission can hide Save again.
        /// Example: a New record with AllowAdd false on an IsInsertOrUpdate page first shows Save,
        /// then the permission block hides it; Next stays hidden because IsInsertOrUpdate is true,
        /// so neither button shows.
        /// </summary>
        private void SetPermission(PageSettings p)
        {
            //頭尾檔沒有nextpage
            //NextPage為null 且非更新的狀態 才會出現存檔
            if (p.IsInsertOrUpdate)
            {
                //如果當前頁面要直接送出 表示已是最後一頁  不可以按下一頁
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
                // With no next page, Save is shown only when the API url ends in "create" or
                // "update"; otherwise this method leaves Save as the XAML set it.
                if (!p.ApiUrl.IsNull() && (p.ApiUrl.EndsWith("create") || p.ApiUrl.EndsWith("update")))
                {
                    BtnSave.IsVisible = true;
                }
            }
            // Previous is only ever switched on here, never off.
            if (!p.PrePageID.IsNull()) BtnPre.IsVisible = true;
            if ((Pro.State == DataState.New && !Pro.ApiPermission.AllowAdd)
                || (Pro.State == DataState.Edit && !Pro.ApiPermission.AllowUpd))
            {
                BtnSave.IsVisible = false;
                // When saving is not allowed but a next page exists, Next is forced visible so the
                // user can still move forward.
                if (!p.NextPageID.IsNull() && !p.IsInsertOrUpdate)
                {
                    BtnNext.IsVisible = true;
                    if (!Pro.ApiPermission.AllowUpd && p.IsUpdate)
                    {
                        BtnNext.Text = "返回列表";
                        // The normal handler attached in LoadXaml is detached, so this button now
                        // only returns to the list and no longer validates or pushes the next
                        // page.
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
        /// 按下新增一筆 複製目前的頁面
        /// </summary>
        /// <param name="pageid"></param>
        private async void AddPage(string pageid = null, bool add = true)
        {
            try
            {
                // add=false renders the page itself as block 1; add=true clones a new copy whose
                // numbering follows the existing copies.
                if (pageid == null) pageid = PageID;
                PageSettings p = Pro.PageSettings[pageid];
                int index;
                string cPageid;
                if (!add)
                {
                    index = 1;
                    cPageid = pageid;//修改第一頁
                }
                else
                {
                    // Example: with no copies yet, Count is 0, so index is 2 and a page "Detail"
                    // gets copy "Detail2"; if "Detail2" is still registered from before Init
                    // cleared RepeatPages, the loop moves on to "Detail3".
                    index = p.RepeatPages.Count + 2;
                    while (Pro.PageSettings.ContainsKey(pageid + index)) index++;
                    cPageid = pageid + index;
                    // The copy gets its own settings and field map under the new id, so BuildForm,
                    // CheckDatas and GetFormDatas treat it as an independent page.
                    PageSettings np = p.Clone;
                    np.PageID = cPageid;
                    Pro.PageSettings.Add(cPageid, np);
                    p.RepeatPages.Add(np);
                    Pro.Fields[cPageid] = new Dictionary<string, FieldSettings>();
                    foreach (var pf in Pro.Fields[pageid].Values)
                    {
                        FieldSettings sf = pf.CloneField(cPageid);
                        Pro.Fields[cPageid].Add(sf.Field, sf);
                    }
                }
                var main = new StackLayout();
                StackLayout titleLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                titleLayout.Children.Add(new BoxView { WidthRequest = 3, Color = GlobalStyle.MainColor, HeightRequest = 30 });
                titleLayout.Children.Add(new Label
                {
                    Text = p.PageName + index,
                    VerticalOptions = LayoutOptions.Center
                });
                var rp = p.RepeatPages;
                // RepeatPages was cleared in Init, so the first block (add=false) has no remove
                // button; every added copy does.
                if (rp.Count > 0)
                {
                    var btnRemove = new ImageButton
                    {
                        Source = "x_circle",
                        BackgroundColor = Color.Transparent,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = 20,
                        WidthRequest = 20
                    };
                    // The handler captures this block's layout and cPageid. After confirmation it
                    // drops the copy from the screen, from RepeatPages and from both Pro
                    // dictionaries, so later checks and saves skip it.
                    btnRemove.Clicked += (s, e) =>
                    {
                        MessageBox.Confirm(null, AppResources.confirmdelete, () =>
                          {
                              
                              ContentView.Children.Remove(main);
                              rp.Remove(Pro.PageSettings[cPageid]);
                              Pro.PageSettings.Remove(cPageid);
                              Pro.Fields.Remove(cPageid);
                          });
                    };
                    titleLayout.Children.Add(btnRemove);
                }
                main.Children.Add(titleLayout);

                StackLayout formRepeatLayout = new StackLayout();
                Pro.BuildForm(cPageid, formRepeatLayout);

                Frame formBox = new Frame
                {
                    CornerRadius = 10,
                    BorderColor = Color.Gray,
                    Padding = 5,
                    HasShadow = false,
                    Content = formRepeatLayout
                };
                main.Children.Add(formBox);

                ContentView.Children.Add(main);
                // Only added copies are scrolled into view, and not on iOS.
                if (rp.Count > 0 && !Common.CurrentApp.IsIOS)
                {
                    await Scroll.ScrollToAsync(main, ScrollToPosition.Start, true);
                }
                if (rp.Count > 0 && !p.MapFields.IsNull())
                {
                    //從前一頁取得GOD 的值 帶入目前的頁面
                    PageSettings lastPage = rp.Count > 1 ? rp[rp.Count - 2] : p;
                    Dictionary<string, string> formDatas = p.Parent.GetFormDatas(lastPage.PageID);
                    Dictionary<string, string> copyData = new Dictionary<string, string>();
                    foreach (string f in p.MapFields)
                    {
                        copyData[f] = formDatas.Get(f, null, false).Value();
                    }
                    // rp.Last() is the copy added above, so only the new block receives the mapped
                    // values.
                    rp.Last().SetValues(copyData, false);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        private void BtnPre_Clicked(object sender, EventArgs e)
        {
            // The pop is not awaited; the handler returns at once.
            Navigation.PopAsync();
        }

        private void BtnNext_Clicked(object sender, EventArgs e)
        {
            try
            {
                //Check是否要檢查
                if (!Pro.CheckDatas()) { return; }
                if (Pro.PageSetting.IsRepeat)
                {
                    //檢查明細檔是否資料填寫完整
                    foreach (var p in Pro.PageSetting.RepeatPages)
                    {
                        if (!Pro.CheckDatas(p.PageID))
                        {
                            return;
                        }
                    }
                }
                //將資料塞進BuildDatas by跟上一頁的關卡欄位
                Data = Data.Blend(Pro.GetFormDatas(PageID));
                var np = Pro.PageSettings[PageID].NextPage;
                // The next page records this page as its previous one and takes over its New/Edit
                // state before it is built.
                np.PrePageID = PageID;
                np.State = Pro.PageSetting.State;
                //GetPage：若已經開過此頁回傳此頁 並更新值
                //Parent為null：已離開過則Revmove 重新取得Page
                var nextPage = np.GetPage(Data);
                if (nextPage.Parent != null)
                {
                    nextPage = np.GetPage(Data, false);
                }
                // Only an EditApiPage receives the visible Previous button and the shared
                // OnRefresh; other page types are pushed unchanged.
                if (nextPage != null)
                {
                    if (nextPage is EditApiPage page)
                    {
                        page.PreButton.IsVisible = true;
                        page.OnRefresh = OnRefresh;
                    }
                    Navigation.PushAsync(nextPage);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        public async void BtnSave_Clicked(object sender, EventArgs e)
        {
            //檢查是否填寫完整
            try
            {
                PageSettings p = Pro.PageSettings[PageID];
                PageSettings np = p.NextPage;
                // An insert page that is being edited and has a next page does not save here; it
                // validates and moves to that page.
                if (p.State == DataState.Edit && p.IsInsert && np != null)
                {
                    if (!Pro.CheckDatas()) { return; }
                    await Navigation.PushAsync(np.GetPage(Data));
                    return;
                }
                // A page without its own url falls back to its top group page's url, and the
                // fallback is stored on the settings.
                if (p.ApiUrl.IsNull()) p.ApiUrl = p.TopGroupPage?.ApiUrl;
                MessageBox.OpenProgress(null, "BtnSave_Clicked");
                bool IsCheck = true;
                // Both checks run through Common.TaskRun; && skips CheckDatas when the BeforeSave
                // event returns false.
                await Common.TaskRun(() => { IsCheck = Pro.Event.RunEvent(EventType.BeforeSave) && Pro.CheckDatas(); });
                string msgPageid = p.TopGroupPage?.PageID ?? PageID;
                // The BeforeSave message is sent even when validation failed, keyed to the top
                // group page id so grouped pages share one id.
                MyMessagingCenter.Send(EventType.BeforeSave, new MessagingCenterModel()
                {
                    PageID = msgPageid
                });
                // Returning here and at the later returns still closes the progress in finally.
                if (!IsCheck) return;
                if (OnSubmit != null)
                {
                    // A submit handler replaces saving entirely: no AfterSave events, no state
                    // change and no navigation.
                    OnSubmit();
                    return;
                }
                else if (!await SaveDatas())
                {
                    return;
                }
                Pro.Event.RunEvent(EventType.AfterSave, ResultData);
                p.RunCustomEvents(EventType.AfterSave, ResultData.Data);

                //title or head 表示有js會取header欄位的值 須Regst新的Page 否則會有object是null的Err
                p.GroupPages.Each(p2 => IContentPage.Remove(p2.PageID));
                // After a successful save the page is in Edit state, so its next save goes out as
                // an update.
                p.State = DataState.Edit;

                // Navigation has three cases: no next page shows the success page, a next page
                // that is this page's parent is popped back to, and any other next page is rebuilt
                // with the saved data.
                if (np == null)
                {
                    //最後一筆了
                    await Navigation.PushAsync(new SuccessPage(PageSetting, Data) { ParentPage = this });
                }
                else if (np.PageID == ParentPage?.PageID)
                {
                    //明細檔返回上一頁
                    await Navigation.PopAsync();
                }
                else
                {
                    // List-view pages keep their state; any other next page starts as a new
                    // record.
                    if (np.ListType != ListType.View) np.State = DataState.New;
                    // ResultData.Data is blended in so the next page receives the saved record,
                    // passed with false as in BtnNext_Clicked.
                    var refreshPage = np.GetPage(Data.Blend(ResultData.Data), false);
                    //刷新主單
                    refreshPage.RefreshData();
                    await Navigation.PushAsync(refreshPage);
                }
                // Half a second passes between the push and removing this page or returning to the
                // list.
                await Task.Delay(500);

                //表單填寫完成 可返回列表
                if (IsReturnToList)
                {
                    Common.ReturnToList();
                }
                else
                {
                    // The page is removed only while it is still attached, so a page already taken
                    // off the stack is left alone.
                    if (this != null && this.Parent != null) Navigation.RemovePage(this);
                }
                // Both messages go out only after navigation; the AfterSave message uses the same
                // page id as the BeforeSave one.
                MyMessagingCenter.Send("Save", new MessagingCenterModel { ApiDatas = ResultData });
                MyMessagingCenter.Send(EventType.AfterSave, new MessagingCenterModel
                {
                    PageID = msgPageid,
                    ApiDatas = ResultData
                });
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                // Any exception is logged and reported with the generic save-failed text.
                MessageBox.Show(AppResources.savefail);
            }
            finally
            {
                MessageBox.CloseProgress("BtnSave_Clicked");
            }
        }

        /// <summary>
        /// 送出或是存檔
        /// </summary>
        private async Task<bool> SaveDatas(Dictionary<string, string> datas = null)
        {
            // Two paths: with Datas empty, this page and all its repeat copies are saved one
            // request each; otherwise one request is sent for each row in Datas, merged with the
            // form values. Any failure returns false at once, after earlier requests have already
            // been sent.
            try
            {
                if (datas == null) datas = Pro.GetFormDatas(true, true);
                PageSettings p = Pro.PageSettings[PageID];
                List<Dictionary<string, string>> rp = new List<Dictionary<string, string>>();
                if (Datas.IsNull())
                {
                    // isGetFormData is false because datas already holds the collected form
                    // values.
                    ResultData = await SaveData(p, datas, false);
                    if (ResultData.IsSuccess)
                    {
                        p.Data = ResultData.Data;
                        // The saved record is also stored under the page's group so other pages of
                        // the group can read it.
                        if (!p.Group.IsNull()) Pro.GroupDatas[p.Group] = p.Data;
                    }
                    else
                    {
                        return false;
                    }
                    rp.Add(ResultData.Data);
                    foreach (PageSettings gp in p.GroupPages)
                    {
                        if (!gp.IsRepeat) continue;
                        // ToList takes a snapshot so copies can be removed from RepeatPages inside
                        // the loop.
                        foreach (PageSettings gp2 in gp.RepeatPages.ToList())
                        {
                            //第一頁已經儲存 跳過
                            if (gp2 == p) continue;
                            // Each copy is saved with its own form values blended into the shared
                            // datas.
                            ApiDatas rd = await SaveData(gp2, datas);
                            if (rd.IsSuccess)
                            {
                                ResultData.Merge(rd);
                                rp.Add(rd.Data);
                                //重複表單只儲存一次 ,刪除 不然會骨架一次存一次
                                gp.RepeatPages.Remove(gp2);
                                Pro.PageSettings.Remove(gp2.PageID);
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var d in Datas)
                    {
                        foreach (var fs in Pro.Fields[PageID].Values)
                        {
                            // Fields with a Parent default take their value from the current row,
                            // read under the key from OriginalDefaultValue, with the field name
                            // passed as its default. Each row overwrites the values set by the
                            // previous row.
                            if (fs.DefaultType == DefaultType.Parent)
                            {
                                datas[fs.Field] = d.Get(fs.OriginalDefaultValue.Default(fs.Field));
                            }
                        }
                        Dictionary<string, string> data = d.Blend(datas);
                        // BeforeSave triggers can stop the batch; rows already saved are not
                        // rolled back.
                        var r = await p.Trigger.RunTriggersAsync(TriggerType.BeforeSave, data);
                        if (!r.IsSuccess) return false;
                        var ad = await Request.SaveDatas(Pro, data, PageID);
                        if (ad.IsSuccess)
                        {
                            await p.Trigger.RunTriggersAsync(TriggerType.AfterSave, ad.Data.Blend(data, BlendMode.AddNew));
                            rp.Add(ad.Data);
                        }
                        else
                        {
                            ShowSaveError(ad.ErrorMsg);
                            return false;
                        }
                    }
                    // The list page is refreshed only on the batch path.
                    Common.PageInfo.ListPage?.RefreshData();
                }
                
                //群組欄位重算(頭檔)
                if (p.PageID == "Head" || p.GroupPages.Where(gp => gp.PageID == "Head").Count() > 0)
                {
                    var lp = Common.PageInfo.ListPage;
                    if (lp != null)
                    {
                        //用来更新列表页面操作菜单“立即复制”的数据源
                        lp.CurrentData = rp.One();
                        if (lp.PageSetting != null)
                        {
                            //用来更新主檔单头的数据源
                            lp.PageSetting.Data = lp.CurrentData;
                        }
                    }
                }
                // Only the batch path leaves ResultData unset. It gets the collected list there.
                if (ResultData == null)
                {
                    ResultData = new ApiDatas
                    {
                        Datas = rp
                    };
                }
                return true;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                // Exceptions are logged and reported as false; the caller then returns without
                // showing a message.
                return false;
            }
        }

        /// <summary>
        /// 送出其他頁面資料
        /// </summary>
        /// <param name="p"></param>
        /// <param name="data"></param>
        private async Task<ApiDatas> SaveData(PageSettings p, Dictionary<string, string> data, bool isGetFormData = true)
        {
            ApiDatas result;
            try
            {
                // Callers that have not already collected page p's form values set this flag, and
                // those values are blended into data.
                if (isGetFormData)
                    data = data.Blend(Pro.GetFormDatas(p.PageID, false, true));
                //有合併頁面要取需相對應的資料
                if (!p.CombinePage.IsNull())
                {
                    // CombinePage lists page ids separated by commas; ids not registered in
                    // Pro.PageSettings are skipped, and the form values of each registered page
                    // are merged with data.
                    foreach (string pid in p.CombinePage.Split(','))
                    {
                        if (Pro.PageSettings.Get2<string, PageSettings>(pid) != null)
                        {
                            var formData = Pro.GetFormDatas(pid);
                            data = formData.Blend(data); ;
                        }
                    }
                }
                var tr = await p.Trigger.RunTriggersAsync(TriggerType.BeforeSave, data);
                if (!tr.IsSuccess)
                {
                    // A failed BeforeSave trigger returns a result with no ErrorMsg, which the
                    // check at the end passes to ShowSaveError.
                    return new ApiDatas { IsSuccess = false };
                }
                if (tr.IsSuccess && !tr.Data.IsNull())
                {
                    //Runtrigger 若有回傳需要的參數 送去存檔
                    data = data.Blend(tr.Data, BlendMode.AddNew);
                }
                // The request always uses this page's PageID, even for repeat copies; p only
                // supplies the data and the triggers.
                result = await Request.SaveDatas(Pro, data, PageID);
                if (result.IsSuccess)
                {
                    // AfterSave triggers get the server result blended with the sent data.
                    await p.Trigger.RunTriggersAsync(TriggerType.AfterSave, result.Data.Blend(data, BlendMode.AddNew));
                }
                else
                {
                    ShowSaveError(result.ErrorMsg);
                }
                // Results are tagged with this page's id, whichever page p was saved.
                result.PageID = PageID;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                // An exception becomes an unsuccessful result carrying the exception's message and
                // full text.
                result = new ApiDatas() { IsSuccess = false, ErrorMsg = ex.Message, ErrorDetail = ex.ToString() };
            }
            if (result?.IsSuccess == false)
            {
                ShowSaveError(result.ErrorMsg);
            }
            return result;
        }

        /// <summary>
        /// 載入xmal
        /// </summary>
        private void LoadXaml()
        {
            try
            {
                // When custom "EditPage" XAML exists, it is formatted with Data and replaces
                // Content, and the named controls and click handlers are bound to the new views.
                string pageXaml = Pro.Xaml.GetPageXaml("EditPage");
                if (!pageXaml.IsNull())
                {
                    Content = pageXaml.Format(Data).XamlView();
                    Scroll = Content.FindByName<ScrollView>("Scroll");
                    BtnNext = Content.FindByName<Button>("BtnNext");
                    BtnPre = Content.FindByName<Button>("BtnPre");
                    BtnSave = Content.FindByName<Button>("BtnSave");
                    ContentView = Content.FindByName<StackLayout>("ContentView");
                    BottomButtons = Content.FindByName<StackLayout>("BottomButtons");
                    BtnPre.Clicked += BtnPre_Clicked;
                    BtnNext.Clicked += BtnNext_Clicked;
                    BtnSave.Clicked += BtnSave_Clicked;
                }

                // A "Texts" entry named PageID+"Save" (for example "HeadSave" for page "Head")
                // replaces the Save label and removes its image.
                XElement pageSetting = Pro.Xaml?.Root?.Element("Texts")?.Element(PageID + "Save");
                if (pageSetting != null && !pageSetting.Value.IsNull())
                {
                    BtnSave.Text = pageSetting.Value;
                    BtnSave.ImageSource = null;
                    string w = pageSetting.Attribute("Width")?.Value;
                    // Width is applied only when it parses as a double; any other value leaves the
                    // width unchanged.
                    if (!w.IsNull() && double.TryParse(w, out double width))
                    {
                        BtnSave.WidthRequest = width;

                    }
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        private void ShowSaveError(string msg)
        {
            // An empty message falls back to the "SaveErrorMsg" setting, and to the built-in text
            // when that setting is absent.
            if (msg.IsNull())
            {
                MessageBox.Show(Common.PageXaml.GetSetting("SaveErrorMsg", "存檔錯誤，請稍後再試"));
            }
            else
            {
                MessageBox.Show(msg);
            }
        }

        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            // Without data, the key comes from CurrentData, and then from Data.
            if (data == null) data = CurrentData ?? Data;
            try
            {
                Dictionary<string, string> formdatas = await Request.GetData(Pro, data, PageID);
                if (formdatas != null)
                {
                    var p = Pro.PageSettings[PageID];
                    foreach (string k in formdatas.Keys)
                    {
                        // Each returned value is written both to the page settings' Data and to
                        // this page's Data, so later saves and navigation see the reloaded values.
                        p.Data[k] = Data[k] = formdatas[k];
                    }
                    await Pro.SetValues(formdatas);
                    // Ready triggers are started but not awaited, so this method can return before
                    // they finish.
                    PageSetting?.Trigger?.RunTriggersAsync(TriggerType.Ready);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
    }
}
