/*
 * Binds a Xamarin.Forms content page to a program's settings through its page ID. Setting the ID
 * subscribes the page to messaging. The Data setter routes values into a per-group shared
 * dictionary and mirrors them into the page settings entry. Lifecycle overrides keep the program's
 * current page and page ID in step, run appearing events and control-map updates, and on the first
 * parent set load control maps and a toolbar view from the XAML settings. A static Pages list
 * records pages that gain a parent and serves lookups by page ID and the ParentPage fallback.
 * Refresh and show methods fetch data through request calls and then rerun Init or push a page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using XView = Xamarin.Forms.View;
using ObdeTec.Controls;
using Newtonsoft.Json;
using WelretraCommon;
using static WelretraCommon.Essentials.Common;
using ObdeTec.Models;
using WelretraCommon.Essentials;
using Xamarin.Essentials;

namespace ObdeTec
{
    /// <summary>
    /// 页面基础类
    /// </summary>
    public class IContentPage : IContentPageBase, IControlMap
    {
        /// <summary>
        /// 程序数据
        /// </summary>
        public ProgramSettings Pro;
        /// <summary>
        /// Pop事件提示
        /// </summary>
        public Func<Task<bool>> PopCheckAsync;
        /// <summary>
        /// 字段数据 每个字段一行
        /// </summary>
        public List<Dictionary<string, string>> Datas { get; set; } = new List<Dictionary<string, string>>();
        /// <summary>
        /// 缓存的数据
        /// </summary>
        public Dictionary<string, string> _Data;
        /// <summary>
        /// 数据
        /// </summary>
        public virtual Dictionary<string, string> Data
        {
            get
            {
                // The empty dictionary is created on first read, so the getter never returns null
                // even before any assignment.
                if (_Data == null)
                {
                    _Data = new Dictionary<string, string>();
                }
                return _Data;
            }
            set
            {
                // Without a page ID or program settings there is no settings entry to update, so
                // the value is only cached on this page.
                if (PageID.IsNull() || Pro == null)
                {
                    _Data = value;
                    return;
                }
                // The entry's PageID is overwritten with this page's ID so the settings record and
                // the page agree.
                var ps = Pro.PageSettings.GetOrNew(PageID);
                ps.PageID = PageID;
                // Pages whose settings name a group share one dictionary in Pro.GroupDatas; with
                // no group the incoming value is used as it is.
                var gid = ps.Group;
                if (gid.IsNull())
                {
                    _Data = value;
                }
                else
                {
                    if (Pro.GroupDatas.ContainsKey(gid))
                    {
                        // An existing group dictionary is combined with the incoming value through
                        // Blend, and that result becomes this page's cache; the group entry itself
                        // is not reassigned in this branch.
                        _Data = Pro.GroupDatas[gid].Blend(value, BlendMode.Right, true);
                    }
                    else { 
                        _Data = value;
                        // The first page of a group seeds the group store with the same dictionary
                        // instance, so later key writes through this page's Data are visible
                        // through the group entry.
                        Pro.GroupDatas[gid] = value;
                    }
                }
                // Every path that reaches here stores the final dictionary in the settings entry,
                // so ps.Data and Data refer to the same instance.
                ps.Data = _Data;
            }
        }
        /// <summary>
        /// 是否缓存界面
        /// </summary>
        public bool IsCache;
        /// <summary>
        /// 是否已初始化标签等
        /// </summary>
        public bool IsReady;
        /// <summary>
        /// 是否已初始化父控件
        /// </summary>
        public bool IsParentSeted;
        /// <summary>
        /// 创建的自定义控件
        /// </summary>
        public Dictionary<string, XView> CustomViews { get; set; } = new Dictionary<string, XView>();
        /// <summary>
        /// 布局的容器
        /// </summary>
        public Dictionary<string, Layout<XView>> ContentLayout = new Dictionary<string, Layout<XView>>();
        /// <summary>
        /// 是否保留
        /// </summary>
        public bool IsKeep;

        /// <summary>
        /// When RefreshCurrent is called without data, this takes priority over Data as the request
        /// input.
        /// </summary>
        public Dictionary<string, string> CurrentData;
        public Dictionary<string, string> Session;
        /// <summary>
        /// 响应结果
        /// </summary>
        public ApiDatas ResultData;
        /// <summary>
        /// 缓存的PageID
        /// </summary>
        private string _PageID;
        /// <summary>
        /// 判断是否取消touches
        /// </summary>
        public bool CancelsTouchesInView = true;
        /// <summary>
        /// 就绪事件
        /// </summary>
        public event EventHandler Readyed;
        /// <summary>
        /// 父容器设置完成事件
        /// </summary>
        public event EventHandler ParentSeted;
        /// <summary>
        /// 页面ID
        /// </summary>
        public virtual string PageID
        {
            get => _PageID;
            set
            {
                // Assigning the same ID returns early, which avoids subscribing twice under the
                // same key.
                if (_PageID == value)
                {
                    return;
                }
                _PageID = value;
                if (!PageID.IsNull())
                {
                    // The subscription key is the page ID plus "Page"; an empty ID subscribes
                    // nothing.
                    MyMessagingCenter.Subscribe(this, PageID + "Page");
                }
            }
        }

        /// <summary>
        /// 缓存的页面设置
        /// </summary>
        private PageSettings _PageSetting;
        /// <summary>
        /// 页面设置
        /// </summary>
        public PageSettings PageSetting
        {
            // An explicitly assigned setting wins; otherwise the setting is looked up by PageID on
            // each read, and the result is null when Pro is null.
            get => _PageSetting ?? Pro?.PageSettings.Get2(PageID);
            set
            {
                _PageSetting = value;
                // Assigning a setting fills PageID and Pro only while they are still unset, and
                // links the setting back to this page through ContentPage. Filling PageID here
                // also triggers its messaging subscription.
                if (value != null)
                {
                    if (PageID == null)
                    {
                        PageID = value.PageID;
                    }
                    if (Pro == null)
                    {
                        Pro = value.Parent;
                    }
                    _PageSetting.ContentPage = this;
                }
            }
        }

        /// <summary>
        /// 缓存的主视图
        /// </summary>
        private XView _MainView;
        /// <summary>
        /// 主视图
        /// </summary>
        public XView MainView
        {
            get
            {
                if (_MainView == null)
                {
                    // A ScrollView wrapper is skipped so the scrolled content counts as the main
                    // view. Because recomputation only happens while the cache is null, a direct
                    // assignment such as the one in InitBase bypasses this unwrapping.
                    if (Content is ScrollView scroll)
                    {
                        _MainView = scroll.Content;
                    }
                    else
                    {
                        _MainView = Content;
                    }
                }
                return _MainView;
            }
            set
            {
                _MainView = value;
            }
        }

        /// <summary>
        /// 缓存的Xaml设置
        /// </summary>
        private XamlSettings _Xaml;
        /// <summary>
        /// Xaml设置
        /// </summary>
        public XamlSettings Xaml
        {
            // A page without its own XAML settings uses the program's, and gets null when Pro is
            // also null.
            get => _Xaml ?? Pro?.Xaml;
            set
            {
                _Xaml = value;
            }
        }

        /// <summary>
        /// 控件映射
        /// </summary>
        public ControlMapList Maps { get; set; }

        /// <summary>
        /// 缓存的退出提示信息
        /// </summary>
        private string _PopCheckMessage;
        /// <summary>
        /// 界面退出提示信息
        /// </summary>
        public string PopCheckMessage
        {
            get => _PopCheckMessage;
            set
            {
                _PopCheckMessage = value;
                // A non-empty message replaces PopCheckAsync with a confirmation dialog showing
                // that text. A null or empty message sets PopCheckAsync to null, discarding any
                // handler assigned to it directly.
                PopCheckAsync = value.IsNull() ? null : new Func<Task<bool>>(() => MessageBox.ConfirmAsync(null, value));
            }
        }

        /// <summary>
        /// 缓存的页面模型
        /// </summary>
        private IContentPageModel _PageModel;
        /// <summary>
        /// 页面模型
        /// </summary>
        public IContentPageModel PageModel
        {
            get
            {
                if (_PageModel == null)
                {
                    // The default model is created on first read, already pointing back at this
                    // page.
                    _PageModel = new IContentPageModel { Page = this };
                }
                return _PageModel;
            }
            set
            {
                // Null assignments are ignored, so the getter never yields null; an assigned model
                // is re-pointed at this page.
                if (value != null)
                {
                    value.Page = this;
                    _PageModel = value;
                }
            }
        }

        /// <summary>
        /// 获取响应结束
        /// </summary>
        public virtual async Task IsOnReady()
        {
            try
            {
                // Polls for at most 100 × 500 ms, which is about 50 seconds, for the program to
                // finish setting its values and every field set of this page to report IsReady,
                // then goes on regardless.
                for (int i = 0; i < 100; i++)
                {
                    // ir starts true when there is no program or it is not running; any field set
                    // that is not ready then clears it for this round.
                    var ir = Pro?.IsRunning != true;
                    // With no fields registered for the PageID, only the program's IsRunning holds
                    // the loop.
                    Pro?.Fields.Get2(PageID)?.Values.Each(fs => { if (!fs.IsReady) { ir = false; } });
                    if (ir)
                    {
                        break;
                    }
                    await Task.Delay(500);
                }
                // Ready triggers run after the wait whether or not it ended early or timed out.
                // RunTriggersAsync is not awaited, so IsReady and Readyed follow without waiting
                // for the triggers.
                this.PageSetting?.Trigger?.Apply(t =>
                {
                    t.Page = this.PageSetting;
                    t.RunTriggersAsync(TriggerType.Ready);
                });
                IsReady = true;
                // Readyed is raised with null sender and arguments; the handler attached in
                // ShowData only relies on the event firing.
                Readyed?.Invoke(null, null);
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }
        /// <summary>
        /// 所有界面
        /// </summary>
        public static List<IContentPage> Pages { get; } = new List<IContentPage>();

        /// <summary>
        /// 调用初始化界面
        /// </summary>
        public IContentPage()
        {
            // Every constructor ends in InitBase; this one leaves Pro null, so InitBase's settings
            // lookup does nothing.
            InitBase();
        }
        /// <summary>
        /// 程序数据初始化
        /// </summary>
        /// <param name="pro"></param>
        public IContentPage(ProgramSettings pro)
        {
            Pro = pro;
            InitBase();
        }
        /// <summary>
        /// 初始化的 页面数据和程序数据 并分配PageID
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="pageid"></param>
        /// <param name="data"></param>
        public IContentPage(ProgramSettings pro, string pageid, Dictionary<string, string> data)
        {
            Pro = pro;
            // PageID and Pro are set before Data because the Data setter needs both to route
            // values into the page settings and group store. The program's current PageID is
            // updated as well.
            Pro.PageID = PageID = pageid;
            Data = data;
            InitBase();
        }
        /// <summary>
        /// 初始化的 页面数据和程序数据 并分配PageID
        /// </summary>
        /// <param name="pro"></param>
        /// <param name="pageid"></param>
        /// <param name="datas"></param>
        public IContentPage(ProgramSettings pro, string pageid, List<Dictionary<string, string>> datas)
        {
            Pro = pro;
            Pro.PageID = PageID = pageid;
            // Only Datas is set here, so GetData and AddCustomControls fall back to its first row.
            Datas = datas;
            InitBase();
        }
        /// <summary>
        /// 界面初始化
        /// </summary>
        private void InitBase()
        {
            try
            {
                // MainView is assigned directly, which fixes its cached value at whatever Content
                // is during construction. The page is also registered as the current page at this
                // point.
                MainView = Content;
                Common.PageInfo.CurrentPage = this;
                PageModel.Page = this;
                // The settings entry for this PageID, if present, is linked to this page.
                Pro?.PageSettings.Get2(PageID)?.Apply(ps =>
                {
                    ps.ContentPage = this;
                });
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }

        /// <summary>
        /// 初始化页面
        /// </summary>
        public virtual void Init()
        {
            // Passing null reuses the current PageID, reapplying title, colour and exit prompt. A
            // top line is then inserted only when the content has a layout named "Main".
            SetPageID(null);
            (Content?.FindByName("Main") as Layout<XView>)?.Apply(l =>
            {
                AddTopLine(l);
            });
        }

        /// <summary>
        /// 初始化界面信息
        /// </summary>
        /// <param name="pageType"></param>
        public void SetPageID(PageIDType pageType)
        {
            // The enum member's name is used as the page ID string.
            SetPageID(pageType.ToString());
        }
        /// <summary>
        /// 初始化界面信息
        /// </summary>
        /// <param name="pageid"></param>
        public void SetPageID(string pageid = null)
        {
            try
            {
                if (pageid == null)
                {
                    pageid = PageID;
                }
                // With no program or an empty ID, nothing is changed, not even PageID.
                if (Pro == null || pageid.IsNull())
                {
                    return;
                }
                Pro.PageID = PageID = pageid;
                var ps = Pro.PageSettings.Get2(pageid);
                if (ps != null)
                {
                    // An already assigned setting is kept; the looked-up one only fills an empty
                    // slot.
                    if (PageSetting == null)
                    {
                        PageSetting = ps;
                    }
                    // The page with ID "Main" keeps its own title instead of the settings'
                    // PageName.
                    if (pageid != "Main")
                    {
                        Title = ps.PageName;
                    }
                }
                var xaml = Pro.Xaml;
                if (xaml != null)
                {
                    xaml.SetPageColor(this, pageid);//设置界面的背景色
                    // The XAML message is read only when none was set. It comes from the root
                    // element named pageid plus "PopCheckMessage"; a missing element yields null,
                    // which clears PopCheckAsync.
                    if (PopCheckMessage == null)
                    {
                        //界面退出提示信息
                        PopCheckMessage = xaml.Root?.Element(pageid + "PopCheckMessage")?.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }
        /// <summary>
        /// 界面出现事件
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
            // Gestures are turned off on every page except Common.Home and turned back on in
            // OnDisappearing.
            if (Common.Home != this)
            {
                Common.IsGestureEnabled = false;
            }
            try
            {
                if (!PageID.IsNull())
                {
                    // The appearing notice is sent before the Pro check, so pages without a
                    // program still announce themselves under PageID plus "Appearing".
                    MyMessagingCenter.Send(PageID + "Appearing", new MessagingCenterModel { Result = this });
                }
                if (Pro == null)
                {
                    return;
                }
                // The program, its current PageID and its settings link are made to point at the
                // page that is now visible.
                Common.CurrentPro = Pro;
                Pro.PageID = PageID;
                Pro.PageSettings.Get2(PageID)?.Apply(ps =>
                {
                    ps.ContentPage = this;
                });
                Pro.Event.RunEvent(EventType.Appearing);
                // The control-map update is started with the current Data but not awaited.
                Maps?.SetMapValueAsync(ControlMapState.Appearing, this, null, Data);
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }
        /// <summary>
        /// 界面消失
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Common.IsGestureEnabled = true;
            // Control maps get a Disappearing pass with the same Data; gestures are re-enabled
            // first for any page.
            Maps?.SetMapValueAsync(ControlMapState.Disappearing, this, null, Data);
        }
        /// <summary>
        /// 父容器改选 初始化Toolbar标题按钮等
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Losing the parent drops the page from Pages unless IsKeep is set. Each time a parent
            // is set the page is appended, and ParentPage reads that list by position.
            if (Parent == null)
            {
                if (!IsKeep)
                {
                    Pages.Remove(this);
                }
            }
            else
            {
                Pages.Add(this);
                // XAML control maps, root elements named PageID plus "ControlMap", are loaded only
                // until the first parent set has completed.
                if (!IsParentSeted && !PageID.IsNull())
                {
                    var maps = Xaml?.Root?.Elements(PageID + "ControlMap");
                    if ((maps?.Count() ?? 0) > 0)
                    {
                        if (Maps == null)
                        {
                            Maps = new ControlMapList();
                        }
                        foreach (var map in maps)
                        {
                            // Elements that do not convert to a ControlMap are skipped.
                            var cm = map.ToObject<ControlMap>();
                            if (cm != null)
                            {
                                Maps.Add(cm);
                            }
                        }
                    }
                }
                // This runs on every parent gain; only maps without a parent are given this page,
                // so maps already owned elsewhere keep their parent.
                Maps?.Apply(map =>
                    {
                        if (map.Parent == null)
                        {
                            map.Parent = this;
                        }
                    });
            }
            // The state value is "True" when attaching and "False" when detaching, so maps run on
            // both transitions.
            Maps?.SetMapValueAsync(ControlMapState.ParentSet, this, (Parent != null).ToString(), Data);
            // Everything below runs once per page, on the first call that gets this far, including
            // calls where the page is detaching.
            if (IsParentSeted)
            {
                return;
            }
            (Pro?.Xaml ?? Xaml)?.Apply(xaml =>
            {
                if (!PageID.IsNull())
                {
                    // A toolbar view named PageID plus "Toolbar" is added to the title view;
                    // reading TitleView creates one when the navigation bar has none.
                    xaml.XamlView(PageID + "Toolbar")?.Apply(view =>
                        {
                            //设置界面标题的头按钮
                            TitleView?.AddView(view);
                        });
                }
                PageModel?.LoadDatas();
            });
            // The event and the ParentSet message fire before the flag is set, so handlers still
            // see IsParentSeted as false.
            ParentSeted?.Invoke(this, EventArgs.Empty);
            MyMessagingCenter.Send(EventType.ParentSet, new MessagingCenterModel { Data = Data, PageID = PageID });
            IsParentSeted = true;
        }

        /// <summary>
        /// 是否已创建标签等
        /// </summary>
        private bool IsAddTopLined;
        /// <summary>
        /// 添加头顶线
        /// </summary>
        protected void AddTopLine(Layout<XView> layout = null)
        {
            // After a line has been inserted, further calls return at once. The flag is set only
            // when a "TopLine" view exists, so a missing view lets later calls retry.
            if (IsAddTopLined)
            {
                return;
            }
            // A null or parentless layout is replaced by Content when Content is a StackLayout;
            // otherwise nothing is added.
            if (layout?.Parent == null)
            {
                layout = Content as StackLayout;
            }
            if (layout == null)
            {
                return;
            }
            Common.Xaml.XamlView("TopLine")?.Apply(view =>
            {
                layout.Children.Insert(0, view);
                view.SetProperty("Color", GlobalStyle.LineColor);
                IsAddTopLined = true;
            });
        }

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual async Task RefreshData(Dictionary<string, string> data = null)
        {
            try
            {
                // Without settings for this PageID the page only reinitialises.
                var ps = Pro?.PageSettings.Get2(PageID);
                if (ps == null)
                {
                    Init();
                    return;
                }
                // With no ApiUrl, or when IsUpdateApi reports so, nothing is fetched; only a
                // different data dictionary replaces Data before Init. Passing the current
                // dictionary or null changes nothing and skips Init.
                if (ps.ApiUrl.IsNull() || AppExtend.IsUpdateApi(ps.ApiUrl, false))
                {
                    if (data != null && Data != data)
                    {
                        // Data is assigned through its setter, so group blending may apply before
                        // ps.Data receives the result.
                        ps.Data = Data = data;
                        Init();
                    }
                    return;
                }
                // Placeholders in ApiUrl are filled from the given data or, when none is passed,
                // from the list page's CurrentData.
                var url = StringFormat.Format(ps.ApiUrl, data ?? Common.PageInfo.ListPage.CurrentData, null, null);
                // Any cached response stored under this exact URL is dropped so the request below
                // does not reuse it.
                ApiRequest.CacheDatas.Remove(url);
                var list = await A.Request.GetListAsync(url, ApiMethod.Get);
                // An empty or null result leaves Data untouched and Init is not called.
                if (list.IsNull())
                {
                    return;
                }
                // Only the first returned row becomes the page data.
                ps.Data = Data = list[0];
                Init();
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            try
            {
                if (data == null)
                {
                    // Input falls back from the argument to CurrentData to Data.
                    data = CurrentData ?? Data;
                }
                var ndata = await A.Request.GetData(Pro, data, PageID, true);
                if (ndata == null)
                {
                    return;
                }
                // The indexer is used here rather than Get2, which is the lookup used elsewhere in
                // this class.
                var ps = Pro.PageSettings[PageID];
                foreach (var key in ndata.Keys)
                {
                    // Returned keys overwrite matching entries in both dictionaries while other
                    // keys are kept; when ps.Data and Data are the same instance, the write simply
                    // repeats on one entry.
                    ps.Data[key] = Data[key] = ndata[key];
                }
                Init();
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }
        /// <summary>
        /// 增加自定义内容 如标签字段 可编辑动态内容字段 如一行一列列表字段等
        /// </summary>
        /// <param name="layout"></param>
        public virtual void AddCustomControls(Layout<XView> layout)
        {
            // Custom controls are built at most once per page.
            if (IsCustomControlsBuilded)
            {
                return;
            }
            // Tag text is formatted from the first row of Datas when it has rows, otherwise from
            // Data.
            var data = Datas?.Count > 0 ? Datas[0] : Data;
            foreach (var item in Pro.Field.Values)
            {
                try
                {
                    // Fields shown in a grid are left out of the layout.
                    if (item.IsShowGrid)
                    {
                        continue;
                    }
                    XView view = null;
                    switch (item.ControlType)
                    {
                        case ControlType.Tag:
                            var tag = new Tag(item);
                            tag.FormatText(data);
                            view = tag;
                            break;
                        case ControlType.Template:
                            view = new Template(item);
                            break;
                        case ControlType.Line:
                            // A line field becomes a one-unit-high BoxView coloured through the
                            // field's GetColor with gray as the fallback.
                            view = new BoxView { HeightRequest = 1, BackgroundColor = item.GetColor(0, Color.Gray).Value };
                            break;
                        default:
                            break;
                    }
                    if (view != null)
                    {
                        layout.Children.Add(view);
                        // Only fields that produced a view are added and marked IsVirtualField;
                        // other control types are skipped.
                        item.IsVirtualField = true;
                    }
                }
                catch (Exception ex)
                {
                    // Each field has its own try block, so one failing field does not stop the
                    // rest.
                    WriteError(ex);
                }
            }
            IsCustomControlsBuilded = true;
        }
        /// <summary>
        /// 自定义控件是否已初始化
        /// </summary>
        private bool IsCustomControlsBuilded;

        /// <summary>
        /// 获取数据  
        /// 由高 >> 低:自定义List数组 <<------------->> 默认Data数组 ----------------------->>------------->>------------------
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetData(string pageid = null)
        {
            // Candidates are tried in order: Data, the first row of Datas, the settings data for
            // pageid, then the page's or its content's IModel. A later candidate is used only when
            // IsNull holds for the previous result. The settings step uses the pageid argument,
            // which defaults to this PageID.
            if (pageid.IsNull())
            {
                pageid = PageID;
            }
            var data = Data;
            if (data.IsNull())
            {
                data = Datas.One();
            }
            if (data.IsNull())
            {
                data = Pro?.PageSettings.Get2(pageid)?.Data;
            }
            if (data.IsNull())
            {
                if (this.BindingContext is IModel model)
                {
                    data = model.Data;
                }
                else if ((Content?.BindingContext) is IModel model2)
                {
                    data = model2.Data;
                }
            }
            return data;
        }
        /// <summary>
        /// 父界面
        /// </summary>
        private IContentPage _ParentPage;
        /// <summary>
        /// 父界面
        /// </summary>
        public virtual IContentPage ParentPage
        {
            get
            {
                try
                {
                    // The parent is derived from Pages by position: the entry just before this
                    // page's first occurrence. For example, with Pages [A, B, C], C gets B. The
                    // first page or an unlisted page keeps null. A found value is cached, and a
                    // cached value equal to this page is recomputed.
                    if (_ParentPage == null || _ParentPage == this)
                    {
                        var i = Pages.IndexOf(this);
                        if (i > 0)
                        {
                            _ParentPage = Pages[i - 1];
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLine(ex.ToString());
                }
                return _ParentPage;
            }
            set
            {
                this._ParentPage = value;
            }
        }

        /// <summary>
        /// 显示一条数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public virtual async Task ShowData(string id, string pageid = null, string dataPageid = null)
        {
            // An empty id shows nothing.
            if (id.IsNull())
            {
                return;
            }
            if (Pro == null)
            {
                // Without a program the call is retried once Readyed fires; each such call before
                // the page is ready attaches its own handler.
                if (!IsReady)
                {
                    Readyed += (s, e) => { _ = ShowData(id, pageid, dataPageid); };
                }
                return;
            }
            if (dataPageid.IsNull())
            {
                // The data page defaults to the list page's ID.
                dataPageid = Common.PageInfo.ListPage?.PageID;
            }
            var dps = Pro.PageSettings.Get2(dataPageid);
            if (dps == null)
            {
                return;
            }
            // The record is fetched by id through the data page's settings.
            var data = await A.Request.GetData(Pro, new Dictionary<string, string> { { "id", id } }, dps.PageID, true);
            PageSettings ps;
            // The target page is the explicit pageid, else the data page's NextPage, else the
            // "Show" page; if none exists nothing is pushed.
            if (!pageid.IsNull())
            {
                ps = Pro.PageSettings.Get2(pageid);
            }
            else
            {
                ps = dps.NextPage;
            }
            if (ps == null)
            {
                ps = Pro.PageSettings.Get2("Show");
            }
            if (ps == null)
            {
                return;
            }
            await Navigation.PushAsync(ps.GetPage(data, true));
        }

        /// <summary>
        /// 查找界面
        /// </summary>
        /// <param name="pageid">界面ID</param>
        /// <param name="tar">查找目标 null将设为当前程序的主界面</param>
        /// <returns></returns>
        public static ContentPage FindPage(string pageid, object tar = null)
        {
            // The search is recursive and starts from the application's main page. It walks
            // navigation stacks and tab children and returns the first match in that order.
            if (tar == null)
            {
                tar = Application.Current.MainPage;
            }
            switch (tar)
            {
                case NavigationPage pages:
                    foreach (var item in pages.Navigation.NavigationStack)
                    {
                        if (item != null)
                        {
                            var r = FindPage(pageid, item);
                            if (r != null)
                            {
                                return r;
                            }
                        }
                    }
                    break;
                // This case must come before the plain ContentPage case because an IContentPage is
                // also a ContentPage. It matches either the PageID or the type name.
                case IContentPage page:
                    if (page.PageID == pageid || page.GetType().Name == pageid)
                    {
                        return page;
                    }
                    break;
                case ContentPage cpage:
                    if (cpage.GetType().Name == pageid)
                    {
                        return cpage;
                    }
                    break;
                case TabbedPage tpage:
                    foreach (var item in tpage.Children)
                    {
                        if (item != null)
                        {
                            var r = FindPage(pageid, item);
                            if (r != null)
                            {
                                return r;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            return null;
        }
        /// <summary>
        /// 根据返回的数据设置PageID
        /// </summary>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public static T GetPage<T>(string pageid) where T : IContentPage => GetPage(pageid) as T;

        /// <summary>
        /// Returns the first page in Pages with this ID; an empty or null ID returns null.
        /// </summary>
        public static IContentPage GetPage(string pageid)
        {
            if (!pageid.IsNull())
            {
                foreach (var item in Pages)
                {
                    if (item.PageID == pageid)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// 根据返回的数据设置PageID 返回所有
        /// </summary>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public static List<IContentPage> GetPages(string pageid)
        {
            // Unlike GetPage, a null ID is not rejected here, so it collects every listed page
            // whose PageID is null.
            var ps = new List<IContentPage>();
            foreach (var item in Pages)
            {
                if (item.PageID == pageid)
                {
                    ps.Add(item);
                }
            }
            return ps;
        }
        /// <summary>
        /// 包含并查找
        /// </summary>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public static bool ContainsPage(string pageid)
        {
            return GetPage(pageid) != null;
        }
        /// <summary>
        /// 删除指定界面
        /// </summary>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public static bool Remove(string pageid)
        {
            // The loop runs over a copy, and only the first matching page is removed.
            foreach (var item in Pages.ToArray())
            {
                if (item.PageID == pageid)
                {
                    return Pages.Remove(item);
                }
            }
            return false;
        }
        /// <summary>
        /// 移除界面
        /// </summary>
        public static void ClearPages()
        {
            // The copy lets pages be removed while iterating; pages with IsKeep stay listed.
            foreach (var item in Pages.ToArray())
            {
                if (!item.IsKeep)
                {
                    Pages.Remove(item);
                }
            }
        }
    }

    /// <summary>
    /// Adds per-page control data storage, a custom title view and messaging cleanup to
    /// ContentPage; IContentPage's OnParentSet calls into its OnParentSet first.
    /// </summary>
    public class IContentPageBase : ContentPage
    {
        /// <summary>
        /// 界面图片编辑的缓存
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> ControlDatas { get; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Caches the title view once it has been found or created.
        /// </summary>
        private Views.MyTitleView _TitleView;
        /// <summary>
        /// 界面标题
        /// </summary>
        public Views.MyTitleView TitleView
        {
            get
            {
                if (_TitleView == null)
                {
                    // An existing MyTitleView in the navigation bar is reused, and none gets a new
                    // one showing the current Title. Any other kind of view leaves the cache null,
                    // so every read retries and returns null.
                    var v = NavigationPage.GetTitleView(this);
                    switch (v)
                    {
                        case Views.MyTitleView mtv:
                            _TitleView = mtv;
                            break;
                        case null:
                            _TitleView = new Views.MyTitleView { Text = this.Title };
                            NavigationPage.SetTitleView(this, _TitleView);
                            break;
                        default:
                            break;
                    }
                }
                return _TitleView;
            }
        }

        /// <summary>
        /// 标题变化时修改主标题
        /// </summary>
        /// <param name="propertyName"></param>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Reading TitleView here may create the title view; empty titles do not overwrite its
            // text.
            if (propertyName == nameof(Title) && !Title.IsNull() && TitleView != null)
            {
                TitleView.Text = Title;
            }
        }
        /// <summary>
        /// 父容器改变时
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                // Messaging subscriptions are cleared whenever the page is detached; IContentPage
                // runs this before its own removal from Pages.
                MyMessagingCenter.ClearUp();
            }
        }
    }
}
