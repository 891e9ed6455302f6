/*
 * Runs a configurable navigation action for the element that triggers it. NavigationAction
 * collects the data (from an API, the caller, the control's own Data or the parent page), reshapes
 * it through DataFormat, JavaScript and InsertData, and applies the Before maps. It then lets
 * ModeAction handle the current Mode; if the mode does not stop the flow, it pushes a Page, opens
 * a program by ProID, or opens page settings or a template by PageID, XamlName or NodeName. The
 * fields _Element and nav are set at the start of each NavigationAction call. ModeAction,
 * NavigationTemp and GetTemplatePage read them, so they only work after that point.
 */
using Jint.Native.Function;
using ObdeTec.Controls.NavigationExtend;
using ObdeTec.Views;
using ObdeTec.Views.Api;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    public class Navigation : NavigationExtend.NavigationBase, IApiSetting, IControlMap
    {
        /// <summary>
        /// When set, this navigation is used instead of the triggering element's own Navigation.
        /// </summary>
        public INavigation ActionNavigation;
        NavigableElement _Element;
        /// <summary>
        /// The navigation stack resolved for the current call. It is replaced by the Home page's
        /// navigation when its stack is empty.
        /// </summary>
        INavigation nav;

        /// <summary>
        /// When false, the action shows NullDataMessage and stops if no data can be found.
        /// </summary>
        public bool IsAllowNullData { get; set; } = true;

        /// <summary>
        /// Controls whether a progress indicator keyed "NavigationAction" is opened at the start
        /// and closed in the finally block.
        /// </summary>
        public bool IsOpenProgress { get; set; } = true;

        public string JavaScript { get; set; }
        public string DataFormat { get; set; }
        public string NullDataMessage { get; set; }
        public string Title { get; set; }
        public DataState? State { get; set; }
        public ControlMapList Maps { get; set; } = new ControlMapList();
        public NavigationParameterList Parameters { get; } = new NavigationParameterList();

        public NavigationMode Mode { get; set; }
        public bool IsRefresh { get; set; }
        public bool IsBlendPageData { get; set; }
        public bool IsAllowCache { get; set; }
        public bool IsRemoveCurrentPage { get; set; }
        public View PopupView { get; set; }

        #region  各類設定參數
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        public Page Page { get; set; }

        public MyData InsertData { get; set; }
        #endregion


        /// <summary>
        /// 按鈕執行功能
        /// </summary>
        public async void NavigationAction(NavigableElement navigableElement, Dictionary<string, string> data = null)
        {
            try
            {
                if (IsOpenProgress)
                {
                    MessageBox.OpenProgress(null, "NavigationAction");
                }

                Restore();
                _Element = navigableElement;
                // This check runs before any API call and needs all four sources to be empty.
                // Returning here still passes through finally, so the progress indicator is
                // closed.
                if (!IsAllowNullData && data.IsNull() && Data.IsNull() && Datas.IsNull() && ApiSettingExtend.IsApiNull(this))
                {
                    MessageBox.Show(NullDataMessage);
                    return;
                }

                nav = ActionNavigation ?? _Element.Navigation;

                if (!ApiSettingExtend.IsApiNull(this))
                {
                    // The caller's dictionary is kept so the API result can be combined with it
                    // rather than replace it.
                    var tData = data;
                    data = (await this.GetDataAsync(data)).Blend(tData);
                    if (!IsAllowNullData && data.IsNull())
                    {
                        MessageBox.Show(NullDataMessage);
                        return;
                    }
                }
                else
                {
                    // Without an API, data falls back in this order: the argument, then the
                    // control's Data, then the parent content page's data.
                    data = data ?? Data ?? _Element.ParentContentPageData();
                }

                if (IsBlendPageData) data = data.Blend(Common.PageInfo.CurrentPage2?.Data);

                // The DataFormat template is filled from the current data and parsed back into a
                // dictionary, which replaces data completely.
                if (!WelretraCommon.Extend.IsNull(DataFormat)) data = StringFormat.Format(WelretraCommon.Extend.PackJson(DataFormat), data).ToDictionary();

                if (!WelretraCommon.Extend.IsNull(JavaScript))
                {
                    var JavaScriptRun = new MyJavaScript()
                    {
                        Element = _Element,
                        Data = data
                    };
                    var strsss = JavaScriptRun.Execute(JavaScript);
                    // A script result of "false", in any letter case, cancels navigation. A JSON
                    // result replaces data only when SetSetting returns false for it.
                    if (strsss?.ToLower() == "false") return;
                    if(strsss.IsJson())
                    {
                        var strMap = strsss.ToDictionary();
                        if(!SetSetting(strMap)) data = strMap;
                    }
                  
                }


                if (InsertData != null)
                {
                    data = data.Blend((Dictionary<string, string>)InsertData);
                }

                await this.Parameters.Check(this, data);

                Maps.SetMapValue(ControlMapState.Before, _Element, Value, data);

                // An empty navigation stack means the element is not inside a pushed page, so
                // pushes go through the Home page instead.
                if (nav.NavigationStack.Count == 0)
                {
                    nav = (Common.Home as Page).Navigation;
                }

                // ModeAction returns true when the mode handled the navigation. The default mode,
                // an exception or an unresolvable file returns false, and the page and program
                // logic below runs.
                var isStop = await ModeAction(data);
                if (isStop) return;

                if (IsOpenProgress)
                {
                    MessageBox.CloseProgress("NavigationAction");
                    // The progress indicator is closed before the push, followed by a delay taken
                    // from the NavigationDelay setting, or 500 ms when that is absent.
                    await Task.Delay(Common.Xaml.GetSettingStruct<int>("NavigationDelay") ?? 500);
                }

                if (Page != null)
                {
                    if (Page is IContentPage card) card.Data = data;
                    await nav.PushAsync(Page);
                }
                else if (ProID != null)
                {
                    var Id = Value;
                    // The record id comes from Value first, then from the "id" key of data.
                    if (Id.IsNull()) Id = data.Get<string, string>("id");
                    var program = A.Common.CreateProgram(ProID, PageID, Field);
                    program.Navigation = nav;//將Page 對向用此Button
                    program.IsOpenOnMain = false;
                    program.Maps = Maps;
                    if (State != null) program.State = State.Value;
                    // Opening by id needs both an id and a PageID. Otherwise the control's own
                    // Data is used, not the merged data dictionary.
                    if (!Id.IsNull() && !PageID.IsNull())
                    {
                        await program.OpenFormId(Id);
                    }
                    else if (!Data.IsNull())
                    {
                        await program.OpenFormData(Data);
                    }
                    else
                    {
                        await program.Open();
                    }

                }
                else
                {
                    // Looks up PageID in the current program's page settings. When nothing is
                    // found, the template branch below is tried instead.
                    PageSettings pg = Common.CurrentPro?.PageSettings.Get2(PageID);
                    if (pg != null)
                    {
                        // An explicit State also records the current page as the return page.
                        // Without one, an ApiUrl chooses Edit when AppExtend.IsUpdateApi accepts
                        // it and New otherwise.
                        if (State != null)
                        {
                            pg.State = State.Value;
                            pg.Parent.ReturnPage = Common.PageInfo.CurrentPage;
                        }
                        else if (!pg.ApiUrl.IsNull())
                        {
                            pg.State = AppExtend.IsUpdateApi(pg.ApiUrl) ? DataState.Edit : DataState.New;
                        }
                        pg.PrePageID = Common.PageInfo.CurrentPage2?.PageID;

                        // The local variables named nav shadow the field, so the push must go
                        // through this.nav.
                        if (Datas.IsNull() && IsAllowNullData)
                        {
                            // For a single record, the source order is Data, then the merged data,
                            // then the current page's data.
                            var dat = Data ?? data ?? Common.PageInfo.CurrentPage2?.Data;
                            var nav = pg.GetPage(dat, IsAllowCache, State);
                            if (nav.Maps == null) nav.Maps = Maps;
                            await this.nav.PushAsync(nav);
                        }
                        else if (!Datas.IsNull())
                        {
                            // A list of records (Datas) always opens with caching turned off.
                            var nav = pg.GetPage(Datas, false, State);
                            nav.Datas = Datas;
                            if (nav.Maps == null) nav.Maps = Maps;
                            await this.nav.PushAsync(nav);
                        }
                        else
                        {
                            MessageBox.Show(NullDataMessage);
                            return;
                        }

                    }
                    else if (!XamlName.IsNull() || !NodeName.IsNull())
                    {
                        await NavigationTemp(data);
                    }
                }
                // The current page is removed only after the new page has been pushed, so the
                // stack never becomes empty in between.
                if (IsRemoveCurrentPage)
                {
                    var page = _Element.ParentContentPage();
                    if (page != null) this.nav.RemovePage(page);
                }

                Maps.SetMapValue(ControlMapState.After, _Element, Value, data);

            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown. Because the method is async void,
                // callers cannot observe failures.
                ex.WriteError();
            }
            finally
            {
                if (IsOpenProgress)
                {
                    MessageBox.CloseProgress("NavigationAction");
                }

            }
        }

        /// <summary>
        /// Handles the navigation modes. Every handled case returns true even when it does nothing,
        /// for example a Query without PageID or a Popup without PopupView, so the caller still
        /// stops.
        /// </summary>
        async Task<bool> ModeAction(Dictionary<string, string> data)
        {
            try
            {
                switch (Mode)
                {
                    case NavigationMode.ReturnToRoot:
                        await this.nav.PopToRootAsync();
                        break;
                    case NavigationMode.Template:
                        await NavigationTemp(data);
                        break;
                    case NavigationMode.Query:
                        if (PageID.IsNull()) break;
                        var qData = Common.CurrentPro?.PageSettings.Get2(PageID);
                        if (qData == null) break;

                        // An existing QueryPage for this PageID is reused. A new one keeps itself
                        // alive and, on submit, writes the triggering element's parent page data
                        // back into the page settings.
                        var page = IContentPage.GetPage<QueryPage>(PageID);
                        if (page == null)
                        {
                            page = new QueryPage(PageID);
                            page.OnSubmit = () =>
                            {
                                var dat = _Element.ParentContentPageData();
                                qData.SetValues(dat, false);
                            };
                            page.IsKeep = true;
                        }
                        await this.nav.PushAsync(page);

                        break;
                    case NavigationMode.Pop:
                        IContentPage pp = null;
                        // When several open pages share the PageID, the last one in
                        // IContentPage.Pages is the one returned to.
                        if (!PageID.IsNull()) foreach (var pp2 in IContentPage.Pages) if (pp2.PageID == PageID) pp = pp2;
                        if (pp != null) await Common.ReturnToPage(pp);  //該PageID已存在
                        else await this.nav.PopAsync();
                        break;
                    case NavigationMode.Modal:
                        await this.nav.PushModalAsync(GetTemplatePage(data));
                        break;
                    case NavigationMode.GridModal:
                        // The ContentModal blocks as a modal only when State is DataState.Modal.
                        new ContentModal(_Element, data) { Title = Title, XamlName = XamlName, NodeName = NodeName, IsModal = State == DataState.Modal }.Show();
                        break;
                    case NavigationMode.Popup:
                        if (PopupView == null) break;
                        new MyPopup(PopupView).Show();
                        break;
                    case NavigationMode.PopupTemplate:
                        new MyPopup(new SimpleTemplate(this.XamlName, NodeName, data)).Show();
                        break;
                    case NavigationMode.Url:
                        {
                            var url = GetUrl();
                            if (url != null) await Xamarin.Essentials.Launcher.OpenAsync(url);
                        }
                        break;
                    case NavigationMode.HtmlPage:
                        {
                            var url = GetUrl();
                            if (url != null) await this.nav.PushAsync(new HtmlPage(url) { Title = Title, Maps = Maps.SetMaper(_Element) });
                        }
                        break;
                    case NavigationMode.OpenFile:
                        if (Value.IsNull()) break;
                        string url2 = StringFormat.Format(Value, data);
                        ApiFile api = null;
                        // A value that parses as a number or a Guid, such as "42", is treated as a
                        // stored file id and resolved through ApiFile. Any other value is opened
                        // directly as a URL or path.
                        if (double.TryParse(url2, out double value) || Guid.TryParse(url2, out Guid gValue))
                        {
                            api = await ApiFile.ParseAsync(url2);
                            url2 = api?.Url;
                            if (url2.IsNull())
                            {
                                MessageBox.Show("檔案數據錯誤，無法打開");
                                // Returning false here lets NavigationAction continue with its
                                // page logic after the error message.
                                return false;
                            }
                        }
                        Common.WriteLine(url2);
                        FileManage.OpenFile(url2, api?.FileName, nav, Title);

                        break;
                    case NavigationMode.ReturnToList:
                        // The list page is refreshed before returning to it, so it shows current
                        // data.
                        Common.PageInfo.ListPage?.RefreshData();
                        await Common.ReturnToList(this.nav);
                        break;
                    default:
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
            return false;
        }


        /// <summary>
        /// Opens the XAML template named by XamlName and NodeName, with the mode choosing a modal,
        /// a grid modal or a normal push.
        /// </summary>
        async Task NavigationTemp(Dictionary<string, string> data)
        {
            var page = this.ParentIContentPage();

            // A missing XamlName is taken from the parent page's XAML and stored in the property,
            // so later calls keep it.
            if (XamlName.IsNull()) XamlName = page?.Xaml?.XamlName;
            if (XamlName.IsNull()) return;

            // If the parent page already shows this same template, the control pops back to it
            // instead of pushing a duplicate.
            if (page?.ParentPage is SimpleTemplatePage page3 && page3.XamlName == XamlName && page3.NodeName == NodeName)
            {
                page3.Maps ??= Maps;
                await this.nav.PopAsync();
                return;
            }

            switch (Mode)
            {
                case NavigationMode.Modal:
                    await this.nav.PushModalAsync(GetTemplatePage(data));
                    break;
                case NavigationMode.GridModal:
                    new ContentModal(_Element, data) { Title = Title, XamlName = XamlName, NodeName = NodeName, IsModal = State == DataState.Modal }.Show();
                    break;
                default:
                    await this.nav.PushAsync(GetTemplatePage(data));
                    break;
            }
        }

        /// <summary>
        /// Builds a template page that shares this control's Datas, Title and Maps and inherits the
        /// parent page's Pro.
        /// </summary>
        SimpleTemplatePage GetTemplatePage(Dictionary<string, string> data)
        {
            return new SimpleTemplatePage(XamlName, NodeName, data)
            {
                Pro = this.ParentIContentPage()?.Pro,
                Datas = Datas,
                Title = Title,
                Maps = Maps,
            };
        }

        string GetUrl()
        {
            // The URL source is Value, or the API when Value is null. It is filled from the
            // control's own Data, or from the parent page's data when Data is empty.
            return StringFormat.Format((Value ?? this.GetApi()).SignParse(),
                Data.IsNull() ? this.ParentContentPageData() : Data);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Maps takes this control's parent only when it has none yet, so a parent set earlier
            // is kept.
            if (Maps.Parent is null) Maps.Parent = this.Parent;
        }
    }
}
