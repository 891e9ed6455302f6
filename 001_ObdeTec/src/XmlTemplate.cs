/*
 * Builds a Xamarin.Forms view from an XML page definition and connects it to data, events, data
 * sources and visibility rules. A constructor picks the XML root, from XamlSettings, an element, a
 * file name or a ProgramSettings page id. Init then renders the page as the single child of this
 * layout, merges host values and optionally fetched data into Data, and publishes a PageModel as
 * the binding context. After that, Init reads the Events, DataSource and Permission nodes.
 * BindingEvents attaches handlers that end in RunEvent, which dispatches on each Event value.
 * BindingDatas fills list-like views through GetDatas and DataFormat and records the results in
 * DataSources, which the Limit and More permission rules consult. GetView resolves names inside
 * the first child and then among Pro's field controls, so most steps depend on Init having added
 * that child first.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using Newtonsoft.Json.Linq;
using Syncfusion.ListView.XForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using ObdeTec.Controls;
using ObdeTec.Models;
using ObdeTec.Views;
using TabView = ObdeTec.Controls.TabView;

namespace ObdeTec
{
    public class XmlTemplate : StackLayout
    {
        /// <summary>
        /// Holds the parsed document and its root; Init renders through Xaml.XamlView. Event,
        /// data-source, template and host lookups fall back to Xaml.Root when the page root lacks
        /// the element.
        /// </summary>
        public XamlSettings Xaml;
        /// <summary>
        /// Key of the page element, defaulting to "Main"; passed to XamlView and GetXaml and used
        /// for page settings lookups in Pro.
        /// </summary>
        public string PageID = "Main";
        /// <summary>
        /// Page element whose children (Events, DataSource, Permission, HostSetting, IsUseCache,
        /// RefreshDataApi, HtmlFormat) configure the page; when null, Init stops right after
        /// setting the binding context.
        /// </summary>
        public XElement Root;
        /// <summary>
        /// Current page data: replaced or merged by Init, LoadHostData, SetData, GetData and
        /// Refresh, and used to fill placeholders in URLs, titles and templates.
        /// </summary>
        public Dictionary<string, string> Data;
        /// <summary>
        /// Every dictionary given to the ProgramSettings constructor, of which Data is the first;
        /// GetDatas and RunApi fall back to copies of these rows when no API or ParameterApi is
        /// configured.
        /// </summary>
        public List<Dictionary<string, string>> Datas;
        /// <summary>
        /// Set by Init from the mere presence of the IsUseCache and IsShowRunTime elements; their
        /// content is not read. IsUseCache switches GetDatas to its cached path.
        /// </summary>
        public bool IsUseCache, IsShowRunTime;

        /// <summary>
        /// Resolved in Init from the page root, falling back to the document root (the XamlSettings
        /// constructor also sets Events); BindingDatas and BindingEvents return at once while these
        /// are null.
        /// </summary>
        XElement DataSource, Events;
        /// <summary>
        /// Commands grouped by view name, then keyed by the Name child ("_" when absent), filled by
        /// BindingEvents for "Command" entries; GetDatas hands the group named like a DataSource
        /// element to every item model, and Init runs BindingEvents before BindingDatas so the
        /// group exists by then.
        /// </summary>
        Dictionary<string, Dictionary<string, Command<DynamicModel>>> Commands = new Dictionary<string, Dictionary<string, Command<DynamicModel>>>();
        /// <summary>
        /// When set, page settings, triggers, form building, field controls and pre-save checks
        /// come from it; when null, RunTriggers uses TriggerList and RunApi skips the checks.
        /// </summary>
        public ProgramSettings Pro;
        /// <summary>
        /// Hosting page; RunEvent takes Navigation from it when set, and "Pop" closes it when it is
        /// a MyPopup.
        /// </summary>
        Page _ParentPage;
        public Page ParentPage
        {
            set
            {
                _ParentPage = value;
            }
            get
            {
                return _ParentPage;
            }
        }
        /// <summary>
        /// Binding context of this view, carrying Data, Datas, Xaml, page-level commands and
        /// properties such as AllSelect/UnAllSelect.
        /// </summary>
        public PageModel PageModel = new PageModel();
        /// <summary>
        /// Item lists produced by BindingDatas keyed by view name; only non-empty results are
        /// stored, and the Limit/More permission rules read them.
        /// </summary>
        Dictionary<string, List<DynamicModel>> DataSources = new Dictionary<string, List<DynamicModel>>();
        /// <summary>
        /// Used by Clone; builds nothing, so the caller sets the fields and then calls Init.
        /// </summary>
        public XmlTemplate()
        {

        }

        /// <summary>
        /// An empty rootName uses the whole document root, otherwise the named child; Events is
        /// resolved here so events can be bound without running Init, and no view is rendered.
        /// </summary>
        public XmlTemplate(XamlSettings xs, string rootName = null)
        {
            Xaml = xs;
            Root = rootName.IsNull() ? Xaml.Root : Xaml.Root?.Element(rootName);
            Events = Root?.Element("Events") ?? Xaml?.Root?.Element("Events");
        }

        /// <summary>
        /// Loads the named XML through Init(string) with the given data.
        /// </summary>
        public XmlTemplate(string xamlName, Dictionary<string, string> data = null)
        {
            Data = data;
            Init(xamlName);
        }

        /// <summary>
        /// Wraps the element in a XamlSettings whose Root is the element itself, then Init renders
        /// PageID ("Main") from it.
        /// </summary>
        public XmlTemplate(XElement el, Dictionary<string, string> data = null)
        {
            Data = data;
            Root = el;
            Xaml = new XamlSettings() { Doc = el.Document, Root = el };
            Init();
        }

        /// <summary>
        /// The only constructor that sets Pro and runs InitPro after Init; any exception is logged
        /// and reported with a short toast instead of escaping.
        /// </summary>
        public XmlTemplate(ProgramSettings pro, string pageid, params Dictionary<string, string>[] data)
        {
            try
            {
                Pro = pro;
                PageID = pageid;
                // With a non-empty params array the first dictionary becomes Data and all are
                // copied into Datas; for two dictionaries, Data is the first and Datas holds both.
                if (!data.IsNull())
                {
                    Data = data[0];
                    Datas = new List<Dictionary<string, string>>(data);
                }
                Xaml = pro.Xaml;
                // Root is the element named PageID under the document root and may be null.
                Root = Xaml?.Root?.Element(PageID);
                // Init is async void and not awaited: InitPro runs once Init reaches its refresh
                // request or finishes. The rendered child is added before that point, so InitPro
                // can find layouts, but Data may not yet hold the refreshed row.
                Init();
                InitPro();

            }
            catch (Exception e)
            {
                Common.WriteError(e.ToString());
                MessageBox.Toast("Setting Error", ToastLength.Short);
            }

        }

        /// <summary>
        /// A non-empty name loads that XML and uses its whole root; otherwise the current Xaml is
        /// rendered again.
        /// </summary>
        public void Init(string xamlName)
        {
            if (!xamlName.IsNull())
            {
                Xaml = new XamlSettings(xamlName, true);
                Root = Xaml?.Root;
            }
            Init();
        }

        /// <summary>
        /// Async void, so callers cannot await it and every exception is caught and logged here;
        /// the order below matters because rendering must precede lookups, and data must be final
        /// before binding.
        /// </summary>
        public async void Init()
        {
            try
            {
                // Progress is keyed "Init", and each exit path below closes it with the same key.
                MessageBox.OpenProgress(null, "Init");
                // Clearing is needed because GetView searches only the first child; a second Init
                // replaces the earlier rendering.
                Children.Clear();
                View content = Xaml.XamlView(PageID, Data, true, false);
                // A null rendering means nothing to bind, so Init ends before touching Data or the
                // binding context.
                if (content == null) { MessageBox.CloseProgress("Init"); return; }
                content.VerticalOptions = LayoutOptions.FillAndExpand;
                Children.Add(content);
                // Host values are merged before the refresh URL is formatted, so its placeholders
                // can use them.
                LoadHostData();
                // RefreshDataApi in the page root takes precedence over the page setting's ApiUrl.
                var refreshApi = Root?.Element("RefreshDataApi")?.Value ?? Pro?.PageSettings?.Get2(PageID)?.ApiUrl;
                // URLs ending in "create" or "update" are not requested; for example
                // ".../order/update" leaves Data unchanged.
                if (!refreshApi.IsNull() && !refreshApi.EndsWith("create") && !refreshApi.EndsWith("update"))
                {
                    // The URL is formatted with Data and only the first returned row is kept,
                    // replacing Data when it is non-empty.
                    var dic = (await A.Request.GetListAsync(refreshApi.Format(Data)))?.One();
                    if (!dic.IsNull())
                    {
                        Data = dic;
                    }
                    // Image, text and HTML field rules of the root are applied to Data, and then
                    // the page's XAML receives the values.
                    DataFormat(Root, new DynamicModel() { Data = Data });
                    XamlSettings.BindingData(Xaml.GetXaml(PageID), Data);
                }
                if (Common.PageInfo.CurrentPage2 != null)
                {
                    // When a secondary current page exists, the parent content page's data is
                    // blended with Data.
                    Data = this.ParentContentPageData().Blend(Data);
                }
                PageModel.Data = Data;
                Datas.Each(d => PageModel.Datas.Add(d));
                PageModel.Xaml = Xaml;
                // Assigned after Data is final so bindings see refreshed and host values.
                this.BindingContext = PageModel;

                // Without a root there are no events, data sources or permissions to bind.
                if (Root == null)
                {
                    MessageBox.CloseProgress("Init");
                    return;
                }
                IsUseCache = Root.Element("IsUseCache") != null;
                IsShowRunTime = Root.Element("IsShowRunTime") != null;
                // Appearing triggers run on each later Appearing of the current page and twice
                // during Init, here and after data binding below.
                if (Common.PageInfo.CurrentPage != null)
                    Common.PageInfo.CurrentPage.Appearing += (s, e) => RunTriggers(TriggerType.Appearing);
                RunTriggers(TriggerType.Appearing);

                DataSource = Root.Element("DataSource") ?? Xaml.Root.Element("DataSource");
                Events = Root.Element("Events") ?? Xaml.Root.Element("Events");
                BindingEvents();
                BindingDatas();
                RunTriggers(TriggerType.Appearing);
                // A current page implementing IContentPage delays permissions until its Readyed
                // event; any other page applies them at once.
                if (Common.PageInfo.CurrentPage is IContentPage page) page.Readyed += (s, e) => BindingPermissions();
                else BindingPermissions();
                ResolveLayoutChanges();
                MessageBox.CloseProgress("Init");
            }
            catch (Exception e)
            {
                Common.WriteError(e);
                MessageBox.CloseProgress("Init");
            }
        }

        /// <summary>
        /// Links Pro's settings for PageID to the rendered view; it does nothing without settings
        /// and logs any error.
        /// </summary>
        private void InitPro()
        {
            try
            {
                var ps = Pro?.PageSettings?.Get2(PageID);
                if (ps == null) return;
                if (Children.Count > 0)
                {
                    // A layout named after the page id receives the whole generated form, and its
                    // State property, when a DataState, is copied into the page settings first.
                    Layout<View> currentLayout = Children[0].FindLayout(PageID);
                    if (currentLayout != null)
                    {
                        if (currentLayout.GetProperty("State") is DataState state)
                            ps.State = state;
                        Pro.BuildForm(PageID, currentLayout, true);
                    }
                    else
                    {
                        // Without that layout each field is matched to a view of the same name: an
                        // IControl is linked both ways, a layout receives the field's layout, and
                        // a button gets a click action.
                        foreach (FieldSettings fs in ps.Fields.Values)
                        {
                            try
                            {
                                View view = GetView(fs.Field);
                                if (view is IControl)
                                {
                                    IControl ic = view as IControl;
                                    ic.Field = fs;
                                    fs.Control = ic;
                                }
                                else if (view is Layout<View>)
                                {
                                    (view as Layout<View>).AddView(fs.GetLayout());

                                }
                                else if (view is Button || view is IconButton)
                                {
                                    view.Clicked(async (s, e) =>
                                    {
                                        // OpenProgram first pops to the root page and then opens
                                        // the program named by NextField.
                                        if (fs.Event == MobileEvent.OpenProgram)
                                        {
                                            await ps.ContentPage.Navigation.PopToRootAsync();
                                            await Program.Open(fs.NextField);
                                        }
                                        else
                                        {
                                            if (!fs.SqlScript.IsNull())
                                            {
                                                // A copy of Data (or an empty dictionary) is blended
                                                // with the parent form's values so SqlScript
                                                // placeholders resolve, while Data itself is left as
                                                // is.
                                                Dictionary<string, string> dFormat = new Dictionary<string, string>(Data ?? new Dictionary<string, string>());
                                                dFormat.Blend(fs.Parent.GetFormDatas());
                                                string sqlscript = fs.SqlScript.Format(dFormat);
                                                // Only PUT and POST send a request, and Mode must
                                                // match an ApiMethod name; a response that does not
                                                // parse as a dictionary shows a toast and stops
                                                // before navigation.
                                                if (fs.Mode == "PUT" || fs.Mode == "POST")
                                                {
                                                    var urlParams = sqlscript.GetUrlParams();
                                                    var method = (ApiMethod)Enum.Parse(typeof(ApiMethod), fs.Mode);
                                                    if ((await A.Request.PostAsync(sqlscript, method, urlParams.ToArray())).JsonToDictionary() == null)
                                                    {
                                                        MessageBox.Toast("執行失敗", ToastLength.Short);
                                                        return;
                                                    }
                                                }

                                            }
                                            // Navigation happens only when NextField names an
                                            // existing page setting; with NextField "Detail"
                                            // missing, the click ends after the request.
                                            if (fs.NextField.IsNull() || !Pro.PageSettings.ContainsKey(fs.NextField)) return;
                                            var cpage = Pro.PageSettings[fs.NextField].GetPage(Data);
                                            await ps.ContentPage.Navigation.PushAsync((Page)cpage);
                                        }
                                    });
                                }
                            }
                            catch (Exception e)
                            {
                                Common.WriteError(e);
                            }
                        }
                        // Then the page-id layout gets the full form, or when absent, the values
                        // from Data are written into the fields directly.
                        var lyt = GetView(ps.PageID) as Layout<View>;
                        if (lyt != null)
                            Pro.BuildForm(ps.PageID, lyt, true);
                        else
                            Pro.SetValues(Data, ps.PageID, true);
                    }
                    // Runs only when a rendered child exists, after fields are attached.
                    ResolveLayoutChanges();
                }
                // Appearing triggers of the page settings run even when nothing was rendered.
                ps?.Trigger?.RunTriggersAsync(TriggerType.Appearing);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }
        /// <summary>
        /// Picks the element named after the current host under HostSetting, from the page root
        /// first and then the document root, and copies each child's name and value into Data. For
        /// example, a child &lt;ImgRoot&gt;x&lt;/ImgRoot&gt; sets Data["ImgRoot"] to "x" and
        /// overwrites any earlier value.
        /// </summary>
        private void LoadHostData()
        {
            try
            {
                var host = ApiRequest.Host;
                XElement el = Root?.Element("HostSetting")?.Element(host)
                              ?? Xaml?.Root?.Element("HostSetting")?.Element(host);
                if (el == null || !el.HasElements) return;
                // Data is created on demand so host values can be stored even when the page
                // received none.
                if (Data == null) Data = new Dictionary<string, string>();
                el.Elements().Each(cel =>
                {
                    Data[cel.Name.ToString()] = cel.Value;
                });
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }



        /// <summary>
        /// Each child of Events is named after a view (or a command group) and its Type child
        /// chooses how it is attached. Errors are logged per element so one bad entry does not stop
        /// the rest.
        /// </summary>
        public void BindingEvents()
        {
            if (Events == null || !Events.HasElements) return;
            foreach (XElement el in Events.Elements())
            {
                try
                {
                    string eventViewName = el.Name.ToString();
                    switch (el.Element("Type")?.Value)
                    {
                        // Commands are stored rather than attached; GetDatas gives them to item
                        // models, and executing one passes that item's model to RunEvent.
                        case "Command":
                            var dcommand = Commands.GetOrNew(eventViewName);
                            dcommand[el.Element("Name")?.Value ?? "_"] = new Command<DynamicModel>(async (d) =>
                            {
                                await RunEvent(el, d);
                            });
                            break;
                        // Page-level command on PageModel; an AllSelect event starts the toggle
                        // flags in the "select all" state that the AllSelect case later flips.
                        case "PageCommand":
                            PageModel.Commands[el.Element("Name")?.Value ?? eventViewName] = new Command<DynamicModel>(async (d) =>
                            {
                                await RunEvent(el, d);
                            });
                            if (el.Element("Event")?.Value == "AllSelect")
                            {
                                PageModel.Property["AllSelect"] = true;
                                PageModel.Property["UnAllSelect"] = false;
                            }
                            break;
                        // Only a TabView gets a handler; any other view named here is left without
                        // one.
                        case "Changed":
                            var VIEW = GetView(eventViewName);
                            
                            if (VIEW is TabView)
                            {
                                (VIEW as TabView).Changed += async (s, e) =>
                                    {
                                        await RunEvent(el);
                                    };
                            }
                            break;
                        // An SfListView passes ItemData; other views are probed by reflection for
                        // an ItemTapped event with ItemTappedEventArgs. The event runs without
                        // being awaited, and items that are not DynamicModel arrive as null.
                        case "ItemTapped":
                            var lv = GetView(eventViewName);
                            if (lv is SfListView)
                            {
                                (lv as SfListView).ItemTapped += (s, e) =>
                                {
                                    RunEvent(el, e.ItemData as DynamicModel).ConfigureAwait(false);
                                };
                                break;
                            }
                            var lve = lv.GetType().GetEvent("ItemTapped");

                            if (lve != null)
                                lve.AddEventHandler(lv, new EventHandler<ItemTappedEventArgs>((s, e) =>
                                {
                                    RunEvent(el, e.Item as DynamicModel).ConfigureAwait(false);
                                }));
                            break;
                        // Attaches to any event named by the Event child, but the handler is a
                        // plain EventHandler, so events with another delegate type throw and are
                        // logged by the catch below.
                        case "Event":
                            var view = GetView(eventViewName);
                            var ename = el.Element("Event")?.Value;
                            var ev = view.GetType().GetEvent(ename);
                            if (ev == null) break;
                            ev.AddEventHandler(view, new EventHandler((s, e) =>
                            {
                                RunEvent(el).ConfigureAwait(false);
                            }));
                            break;
                        // No or unknown Type: a carousel binds a click to each child view as it is
                        // added, using that child's own item, while vs keeps a re-added view from
                        // being bound twice.
                        default:
                            view = GetView(eventViewName);
                            if (view is CarouselView cv)
                            {
                                XElement evEl = Events.Element(eventViewName);
                                if (evEl == null) break;
                                List<View> vs = new List<View>();
                                cv.ChildAdded += (s, e) =>
                                {
                                    if (e.Element is View v && !vs.Contains(v))
                                    {
                                        vs.Add(v);
                                        var d = (e.Element as BindableObject).BindingContext as DynamicModel;
                                        BindingEvent(evEl, v, d);
                                    }
                                };
                            }
                            else if (view is SfListView)
                            {
                                XElement evEl = Events.Element(eventViewName);
                                if (evEl == null) break;
                                (view as SfListView).ItemTapped += (s, e) =>
                                {
                                    try
                                    {
                                        var d = e.ItemData as DynamicModel;
                                        if (d == null || evEl.Element("Type") != null) return;
                                        RunEvent(evEl, d).ConfigureAwait(false);
                                    }
                                    catch (Exception ee)
                                    {
                                        Common.WriteError(ee);
                                    }
                                };
                            }
                            else
                            {
                                // Any other view gets a click that runs the event without item
                                // data.
                                BindingEvent(el, view);
                            }
                            break;
                    }

                }
                catch (Exception e)
                {
                    Common.WriteError(e);
                }
            }
        }

        /// <summary>
        /// Wraps a plain dictionary so both overloads share one binding path.
        /// </summary>
        public void BindingEvent(XElement el, View view, Dictionary<string, string> data)
        {
            BindingEvent(el, view, new DynamicModel() { Data = data });
        }
        /// <summary>
        /// The model is captured when binding, and the click runs RunEvent through MainInvoke on
        /// the main thread; a null element or view binds nothing.
        /// </summary>
        public void BindingEvent(XElement el, View view, DynamicModel data = null)
        {
            try
            {
                if (el == null || view == null) return;
                view.Clicked(() =>
                {
                    Common.MainInvoke(async () =>
                    {
                        await RunEvent(el, data);
                    }, "BindingEvent");
                });
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        /// <summary>
        /// Runs each Event child of el in order and returns false on an exception or when a
        /// required setting is missing, otherwise true. Its data is the item's data, else
        /// PageModel.Data, else the first of PageModel.Datas.
        /// </summary>
        public async Task<bool> RunEvent(XElement el, DynamicModel dm = null)
        {
            try
            {
                if (el == null) return true;
                MessageBox.OpenProgress(null, "RunEvent");
                // Popups set ParentPage, so their events navigate from the popup; otherwise the
                // current page is used.
                var navigation = (ParentPage ?? Common.PageInfo.CurrentPage).Navigation;
                Dictionary<string, string> d = dm?.Data;
                d = d ?? (PageModel.Data ?? PageModel.Datas.One());
                // Guarantees the model has data: a missing model wraps d, and an empty one
                // receives d. A tapped item with data is used as is, while a page command with no
                // model gets PageModel.Data.
                if (d != null)
                {
                    if (dm == null)
                    {
                        dm = new DynamicModel() { Data = d };
                    }
                    else if (dm.Data.IsNull())
                    {
                        dm.Data = d;
                    }
                }
                // An Event child with its own children is run recursively with the same model, so
                // one element can chain steps.
                foreach (XElement ev in el.Elements("Event"))
                {
                    if (ev.HasElements)
                    {
                        await RunEvent(ev, dm);
                        continue;
                    }
                    // Settings such as Value, Title, Target and Template are read from el, not
                    // from the Event child, so all Event children of one element share them.
                    switch (ev.Value)
                    {
                        case "Navigation":
                            await new NavigationData()
                            {
                                Xt = this,
                                Element = el,
                                Model = dm,
                                Navigation = navigation,
                            }.Push();
                            break;
                        case "ShowUrl":
                            ObdeTec.Controls.UrlButton.ShowUrl(el.Element("Value")?.Value.Format(d));
                            break;
                        case "ShowUrlCurrent":
                            ObdeTec.Controls.UrlButton.ShowUrlCurrent(el.Element("Value")?.Value.Format(d), el.Element("Title")?.Value.Format(d));
                            break;
                        case "ShowHtmlCurrent":
                            await navigation.PushAsync(new ObdeTec.Views.CommonPage()
                            {
                                Title = el.Element("Title")?.Value.Format(d),
                                Content = new WebView()
                                {
                                    Source = new HtmlWebViewSource
                                    {
                                        Html = el.Element("Value")?.Value.Format(d),
                                    },
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.FillAndExpand
                                }
                            });
                            break;
                        // Renders the named template's XAML, formatted with d, into a new
                        // CommonPage with its own PageModel; a missing Template name returns false
                        // and later Event children do not run.
                        case "Template":
                            var templet = el.Element("Template")?.Value;
                            if (templet.IsNull()) return false;

                            CommonPage cpage = new ObdeTec.Views.CommonPage()
                            {
                                Title = el.Element("Title")?.Value.Format(d)
                            };
                            string vs1 = Xaml.GetXaml(templet).Format(d);
                            cpage.BindingContext = new PageModel() { Data = d };

                            cpage.Content = AppExtend.XamlView(vs1);

                            await navigation.PushAsync(cpage);

                            break;
                        case "Return":
                        // Inside a popup this closes the popup; otherwise it pops the navigation
                        // stack.
                        case "Pop":
                            var cpage2 = ParentPage as MyPopup;
                            if (cpage2 != null)
                            {
                                cpage2.Close();
                            }
                            else
                                await navigation.PopAsync();
                            break;
                        case "ReturnToList":
                            Common.ReturnToList(navigation);
                            break;
                        case "RefreshListPage":
                            Common.PageInfo.ListPage.RefreshData();
                            break;
                        case "ReturnToRoot":
                        case "PopToRoot":
                            await navigation.PopToRootAsync();
                            break;
                        // Toggles selection on the target SfListView: when all are selected it
                        // clears them, otherwise it selects all. With 5 items and 5 selected, the
                        // selection is cleared and AllSelect becomes true. Count is read by
                        // reflection, so any ItemsSource with a Count property works.
                        case "AllSelect":
                            var svName = el.Element("Target")?.Value;
                            var xview = GetView(svName);
                            var sv = xview as SfListView;
                            if (sv == null) break;
                            var source = sv.ItemsSource;
                            int allCount = (int)source.GetType().GetProperty("Count").GetValue(source);
                            if (sv.SelectedItems.Count == allCount)
                            {
                                sv.SelectedItems.Clear();
                                dm.Property["AllSelect"] = true;
                                dm.Property["UnAllSelect"] = false;
                            }
                            else
                            {
                                sv.SelectAll();
                                dm.Property["AllSelect"] = false;
                                dm.Property["UnAllSelect"] = true;
                            }
                            dm.Changed();
                            break;
                        // RunApi is async void, so later Event children start before the request
                        // finishes.
                        case "RunApi":
                            RunApi(el, dm);
                            break;
                        case "RefreshDatas":
                            BindingDatas();
                            break;
                        // Pops the current page and pushes a new page built from a clone sharing
                        // Pro, Data, Xaml and Root; the clone is rendered again by page2.Init.
                        case "Refresh":
                            await navigation.PopAsync();
                            var page2 = new XmlTemplatePage() { Template = Clone() };
                            page2.Init();
                            await navigation.PushAsync(page2);
                            break;
                        // Sets a named property on the target view by reflection, with the string
                        // converted by PropertyValue; a missing target returns false, and an
                        // unknown property is skipped.
                        case "Property":
                            var fvName = el.Element("Target")?.Value;
                            var fxview = GetView(fvName);
                            if (fxview == null) return false;
                            var pName = el.Element("Name")?.Value;
                            PropertyInfo in1 = fxview.GetType().GetProperty(pName);
                            var value1 = PropertyValue(el);
                            if (in1 == null) break;
                            in1.SetValue(fxview, value1);
                            break;
                        // Uses a template element under Root when one matches, otherwise loads XML
                        // named by Target; setting ParentPage lets a Pop event inside the popup
                        // close it.
                        case "Popup":
                            MyPopup popup = null;
                            var tempName = el.Element("Template")?.Value;
                            XmlTemplate cTemp;
                            if (!tempName.IsNull() && this.Root.Element(tempName) != null)
                            {
                                cTemp = new XmlTemplate(Root.Element(tempName), d.ToDic<string>());
                            }
                            else
                            {
                                cTemp = new XmlTemplate(el.Element("Target")?.Value, d.ToDic<string>());
                            }
                            popup = new MyPopup(cTemp)
                            {
                                IsModal = el.Element("IsModal") != null
                            };
                            cTemp.ParentPage = popup;
                            popup.Show(navigation);
                            break;
                        case "PopModal":
                            await navigation.PopModalAsync();
                            break;
                        // Writes one formatted value into PageModel.Data; a missing Field returns
                        // false.
                        case "PageModel":
                            var flName = el.Element("Field")?.Value;
                            if (flName.IsNull()) return false;
                            PageModel.Data[flName] = el.Element("Value")?.Value.Format(d);
                            break;
                        // With a Type and an http URL the file is downloaded into a "temp" folder
                        // as a GUID name plus that extension, such as "<guid>.pdf", and the local
                        // copy is opened; otherwise the path is opened directly. A failed write
                        // returns false.
                        case "Open":
                            var path = el.Element("Value")?.Value.Format(d);
                            var stype = el.Element("Type")?.Value;
                            if (!stype.IsNull() && path != null && path.ToLower().StartsWith("http"))
                            {
                                var tempPath = FileManage.FilePath("temp");
                                if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
                                var data = A.Request.DownLoadFromUrl(path);
                                path = Path.Combine(tempPath, Guid.NewGuid().ToString() + "." + stype);
                                FileStream aFile = null;
                                try
                                {
                                    aFile = new FileStream(path, FileMode.CreateNew);
                                    aFile.Write(data, 0, data.Length);
                                }
                                catch
                                {
                                    return false;
                                }
                                finally { aFile?.Close(); }

                            }
                            FileManage.Open(path);
                            break;
                        case "MessageShow":
                            MessageBox.Show(el.Element("Value")?.Value.Format(d));
                            break;
                        // Formats Value with d, converts it to a dictionary and blends it into
                        // Data.
                        case "SetData":
                            Dictionary<string, string> sdData = el.Element("Value")?.Value.Format(d).ToDictionary();
                            Data = Data.Blend(sdData);
                            break;
                        // Merges the values of views listed in Field children, plus Pro form data,
                        // into Data.
                        case "GetData":
                            Data = Data.Blend(GetValues(el));
                            break;
                    }
                }
                // Closed once after all Event children ran, matching the key opened above.
                MessageBox.CloseProgress("RunEvent");
                return true;
            }
            catch (Exception e)
            {
                Common.WriteError(e);
                MessageBox.CloseProgress("RunEvent");
                return false;
            }
        }

        /// <summary>
        /// With Pro, the page-setting triggers run with Data; otherwise the root's triggers run
        /// through TriggerList. Neither is awaited.
        /// </summary>
        public void RunTriggers(TriggerType type)
        {
            if (Pro != null)
            {
                Pro.PageSettings.Get2(PageID)?.Trigger?.RunTriggersAsync(type, Data);
                return;
            }
            TriggerList.RunTriggers(type, Root, Data);
        }

        /// <summary>
        /// Builds one request dictionary per row, sends each to the API and reports the outcome; a
        /// DataFrom child hands everything to RunApiFromControl instead.
        /// </summary>
        async void RunApi(XElement el, DynamicModel data)
        {
            try
            {
                if (el.Element("DataFrom")?.Value != null)
                {
                    RunApiFromControl(el, data);
                    return;
                }
                var api = el.Element("Api")?.Value;
                // The API falls back to Pro's ApiUrl2, and a missing API ends silently.
                if (api.IsNull() && Pro != null) api = Pro.PageSetting.ApiUrl2;
                if (api.IsNull()) return;
                var eld = el.Element("Data")?.Value;
                Dictionary<string, string> pdata;
                // The base payload is the item data blended with Data, or Data alone, copied into
                // a new dictionary so the merges below write to the copy.
                if (data != null)
                    pdata = data.Data.Blend(Data);
                else
                    pdata = Data;
                if (pdata != null) pdata = new Dictionary<string, string>(pdata);

                // Rows come from the ParameterApi result, else copies of Datas, else the single
                // base payload; three rows in Datas produce three requests.
                List<Dictionary<string, string>> ls = new List<Dictionary<string, string>>();
                var papi = el.Element("ParameterApi")?.Value;
                if (!papi.IsNull())
                {
                    ls = await A.Request.GetListAsync(papi.Format(pdata));
                }
                else
                {
                    ls = Datas?.Select(r => r == null ? null : new Dictionary<string, string>(r)).ToList();
                    if (ls.IsNull())
                        ls = new List<Dictionary<string, string>>() { pdata };
                }
                var values = GetValues(el);
                ls.Each(dt => dt = dt.Blend(values));
                // The Data child, formatted per row, maps keys to control names with an optional
                // "@" prefix; each value is read from Pro's field control, else from the view's
                // Value property. For example {"qty":"@Qty"} sends the Qty control's value, or the
                // literal "@Qty" when no control matches. OnlyNodeData clears the row so only
                // mapped keys remain.
                if (eld != null)
                {
                    bool isOnlyNodeData = el.Element("OnlyNodeData") != null;
                    ls.Each(d =>
                    {
                        var d3 = eld.Format(d).Deserialize();
                        d3.Keys.Each(k =>
                        {
                            string key = d3[k];
                            if (key.StartsWith("@"))
                            {
                                key = key.Substring(1);
                            }

                            if (Pro != null)
                            {
                                var field = Pro.PageSetting.Fields.Get2(key);
                                if (field != null)
                                {
                                    var v2 = field.Control as IControl;
                                    if (v2 != null)
                                    {
                                        d3[k] = v2.Value;
                                        return;
                                    }
                                }
                            }
                            {
                                var view = GetView(key);
                                if (view != null)
                                {
                                    var pinfo = view.GetType().GetProperty("Value");
                                    if (pinfo != null)
                                    {
                                        var r = pinfo.GetValue(view)?.ToString();
                                        d3[k] = r;
                                    }
                                }
                            }
                        });
                        if (isOnlyNodeData) d.Clear();
                        // The mapped values are blended into the row, overwriting keys already
                        // present.
                        d.Blend(d3, true);
                    });
                }

                // With Pro, BeforeSave events and CheckDatas run on a background task, and either
                // returning false cancels every request.
                if (Pro != null)
                {
                    var IsCheck = true;
                    await Common.TaskRun(() => IsCheck = Pro.Event.RunEvent(EventType.BeforeSave) && Pro.CheckDatas());
                    if (!IsCheck) return;
                }
                // Every row is sent even after a failure; isSuccess turns false at the first
                // failure, and errorMsg keeps the last one. Rows ok, fail "A", fail "B" give false
                // and "B".
                bool isSuccess = true;
                string errorMsg = null;
                await Common.TaskRun(() =>
                {
                    foreach (var d in ls)
                    {
                        var re = ApiDatas.Parse(A.Request.RequestUrl(api, d, el.Element("Method")?.Value));
                        if (isSuccess) isSuccess = re.IsSuccess;
                        if (!re.IsSuccess) errorMsg = re.ErrorMsg;
                    }
                });
                // Success shows SuccessMsg/SuccessToast and runs SuccessEvent children; failure
                // uses the Empty messages, with errorMsg replacing EmptyMsg.
                if (isSuccess)
                {
                    ShowMessage(el, MessageType.Success);
                    NextEvent(el, data, "SuccessEvent");
                }
                else ShowMessage(el, MessageType.Empty, errorMsg);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        /// <summary>
        /// Variant of RunApi whose rows come from the items selected in the SfListView named by
        /// DataFrom, with the same checks, sending and reporting.
        /// </summary>
        async void RunApiFromControl(XElement el, DynamicModel data)
        {
            try
            {
                var api = el.Element("Api")?.Value;
                if (api.IsNull() && Pro != null) api = Pro.PageSetting.ApiUrl2;
                if (api.IsNull()) return;

                List<Dictionary<string, string>> fds = new List<Dictionary<string, string>>();
                var values = GetValues(el);
                // Recomputed on each call: item data, then Data, then field values, combined
                // through Blend; it is used when there is no list source and for the Data mapping
                // below.
                Dictionary<string, string> dataCombine() => data != null ? data.Data.Blend(Data).Blend(values) : Data.Blend(values);

                var fromName = el.Element("DataFrom")?.Value;
                // Each selected item gives one row; a name that does not resolve to an SfListView
                // leaves no rows.
                if (!fromName.IsNull())
                {
                    var listview = GetView(fromName) as SfListView;
                    if (listview != null)
                        listview.SelectedItems.Each(i =>
                        {
                            var d = i as DynamicModel;
                            fds.Add(d.Data.Blend(values).Blend(Data));
                        });
                }
                else if (el.Element("OnlyNodeData") == null)
                {
                    fds.Add(dataCombine());
                }
                else
                {
                    fds.Add(values);
                }
                // No rows, for example nothing selected, shows the Empty messages and sends
                // nothing.
                if (fds.IsNull())
                {
                    ShowMessage(el, MessageType.Empty);
                    return;
                }
                List<Dictionary<string, string>> ls = new List<Dictionary<string, string>>();
                var papi = el.Element("ParameterApi")?.Value;
                // Each row is expanded into the rows that ParameterApi returns for it.
                if (!papi.IsNull())
                {
                    foreach (var dp in fds ?? new List<Dictionary<string, string>>())
                    {
                        ls.AddRange(await A.Request.GetListAsync(papi.Format(dp)));
                    }
                }
                else
                {
                    ls = fds;
                }
               

                // The mapping is built once from dataCombine and blended, overwriting, into every
                // row. A key without a control keeps its formatted value, and a view whose Value
                // is empty does not overwrite it.
                var eld = el.Element("Data")?.Value;
                if (eld != null)
                {
                    var d2 = dataCombine();
                    var eld2 = eld.Format(d2).Deserialize();
                    eld2.Keys.Each(k =>
                    {
                        string key = eld2[k];
                        {
                            var f = Pro?.PageSetting.Fields.Get2(key);
                            if (f != null && f.Control is IControl i)
                            {
                                eld2[k] = i.Value;
                                return;
                            }
                        }

                        var view = GetView(key);
                        if (view != null)
                        {
                            var value = view.GetType().GetProperty("Value")?.GetValue(view)?.ToString();
                            if (!value.IsNull())
                                eld2[k] = value;
                        }

                    });
                    // With no rows the mapping alone is sent as one request.
                    if (ls.IsNull())
                        ls.Add(eld2);
                    else
                        for (int i = 0; i < ls.Count; i++)
                        {
                            ls[i] = ls[i].Blend(eld2, true);
                        }
                }
                if (Pro != null)
                {
                    bool IsCheck = true;
                    await Common.TaskRun(() => IsCheck = Pro.Event.RunEvent(EventType.BeforeSave) && Pro.CheckDatas());
                    if (!IsCheck) return;
                }

                bool isSuccess = true;
                string errorMsg = null;
                await Common.TaskRun(() =>
                {
                    foreach (var d in ls)
                    {
                        var re = ApiDatas.Parse(A.Request.RequestUrl(api, d, el.Element("Method")?.Value));
                        if (isSuccess) isSuccess = re.IsSuccess;
                        if (!re.IsSuccess) errorMsg = re.ErrorMsg;
                    }
                });
                if (isSuccess)
                {
                    ShowMessage(el, MessageType.Success);
                    NextEvent(el, data, "SuccessEvent");
                }
                else ShowMessage(el, MessageType.Empty, errorMsg);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        /// <summary>
        /// For each child named nodeName: one with children runs as an event element, and one whose
        /// value names an Events child runs that element. Otherwise a copy of el runs with its
        /// first Event value replaced, so SuccessEvent "Pop" reruns this element's settings with
        /// Pop as the first event.
        /// </summary>
        public void NextEvent(XElement el, DynamicModel data, string nodeName)
        {
            el.Elements(nodeName).Each(se =>
            {
                if (se.HasElements) RunEvent(se, data).ConfigureAwait(false);
                else if (Events.Element(se.Value) != null)
                    RunEvent(Events.Element(se.Value), data).ConfigureAwait(false);
                else
                {
                    XElement xe = new XElement(el);
                    xe.Element("Event").Value = se.Value;
                    RunEvent(xe, data).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Fills each view named by a DataSource child according to its Type. The async lambdas are
        /// not awaited by Each, so elements load concurrently; count tracks finished ones, and the
        /// progress closes when the last one finishes.
        /// </summary>
        public void BindingDatas()
        {
            if (DataSource == null || !DataSource.HasElements) return;
            MessageBox.OpenProgress(null, "BindingDatas");
            try
            {
                DataSources.Clear();
                var els = DataSource.Elements();
                int count = 0;
                els.Each(async el =>
                {
                    List<DynamicModel> ds = null;
                    string viewName = el.Name.ToString();
                    try
                    {
                        bool isNoDataHide = el.Element("NoDataHide") != null;
                        // A missing Type child throws, but the catch below still lets that element
                        // be counted.
                        switch (el.Element("Type").Value)
                        {
                            // With NoDataHide an empty result hides the carousel before items are
                            // assigned, and SetAutoChange is applied after.
                            case "CarouselView":
                                var cview = GetView(viewName);
                                if (cview is CarouselView cs)
                                {
                                    ds = await GetDatas(el, Data);
                                    if (isNoDataHide && ds.IsNull()) cs.IsVisible = false;
                                    cs.ItemsSource = ds;
                                    cs.SetAutoChange();
                                }
                                break;
                            // Replaces the layout's children with one view per item, rendered from
                            // the template named Field plus the item's value: Field "Img" with Img
                            // = "A" uses template "ImgA". Items with an empty value are skipped.
                            case "Template":
                                ds = await GetDatas(el, Data);
                                var tempView = GetView(viewName);
                                var layout = tempView as Layout<View>;
                                if (layout == null) break;
                                layout.Children.Clear();

                                var field = el.Element("Field")?.Value;
                                if (field.IsNull()) break;
                                ds.Each(d =>
                                {
                                    string filepath = d.Data.Get(field);

                                    if (filepath.IsNull()) return;
                                    var imageView = Xaml.XamlView(field + filepath, d.Data);
                                    if (imageView != null)
                                        layout.Children.Add(imageView);
                                });
                                break;

                            // With NoDataHide an empty result hides the list; fillListView then
                            // assigns the items.
                            case "SfListView":
                                var listview = GetView(viewName);
                                if (listview is SfListView)
                                {
                                    ds = await GetDatas(el, Data);
                                    if (isNoDataHide && ds.IsNull()) listview.IsVisible = false;
                                    fillListView(listview as SfListView);
                                }
                                break;
                            // Any other view receives the items through an ItemsSource property
                            // found by reflection, if it has one.
                            default:
                                var view = GetView(viewName);
                                if (view == null) break;
                                ds = await GetDatas(el, Data);
                                var property = view.GetType().GetProperty("ItemsSource");
                                property?.SetValue(view, ds);
                                break;
                        }
                        // With a numeric Height, two items per row are assumed: 5 items at Height
                        // 100 request ceil(5/2)*100 = 300. An unparseable Height sets no height.
                        void fillListView(SfListView listview)
                        {
                            var height = 180;
                            if (int.TryParse(el.Element("Height")?.Value, out height))
                                listview.HeightRequest = Math.Ceiling(ds.Count / 2.0) * height;
                            listview.IsScrollBarVisible = false;
                            listview.ItemsSource = ds;
                        }
                    }
                    catch (Exception e)
                    {
                        Common.WriteError(e);
                    }
                    // Counted even after an error, so the progress still closes when every element
                    // has finished.
                    count += 1;
                    // Only non-empty results are recorded, so the permission rules see an empty
                    // source as missing.
                    if (!ds.IsNull())
                    {
                        DataSources[viewName] = ds;
                    }
                    if (count == els.Count())
                    {
                        MessageBox.CloseProgress("BindingDatas");
                    }
                });
            }
            catch (Exception e)
            {
                MessageBox.CloseProgress("BindingDatas");
                Common.WriteError(e);
            }
        }

        /// <summary>
        /// Item source order: an inline Datas element, else an Api URL (falling back to the current
        /// program's ApiUrl), else copies of Datas. Each row becomes a formatted DynamicModel, and
        /// any failure returns null, which the callers' IsNull checks handle.
        /// </summary>
        public async Task<List<DynamicModel>> GetDatas(XElement el, Dictionary<string, string> apiData = null)
        {
            try
            {
                // A null argument uses Data itself; a given dictionary is blended with Data before
                // it fills the URL.
                if (apiData == null)
                {
                    apiData = Data;
                }
                else
                {
                    apiData.Blend(Data);
                }

                List<Dictionary<string, string>> source = null;
                List<DynamicModel> dmSource = new List<DynamicModel>();
                Dictionary<string, Command<DynamicModel>> com = Commands.Get2(el.Name.ToString());
                if (el.Element("Datas") is XElement dataEl)
                {
                    source = dataEl.Value.ConvertList();
                }
                else
                {
                    var api = el.Element("Api")?.Value;
                    if (api.IsNull()) api = Common.CurrentPro?.PageSetting?.ApiUrl;
                    if (api.IsNull())
                    {
                        if (!Datas.IsNull()) 
                        {
                            source = new List<Dictionary<string, string>>();
                            foreach (var item in Datas)
                            {
                                Dictionary<string, string> dic = new Dictionary<string, string>();
                                foreach (var key in item.Keys)
                                {
                                    dic[key] = item[key];
                                }
                                source.Add(dic);
                            }
                        }
                    }
                    else
                    {
                        var apiUrl = api.Format(apiData);
                        // With caching, a hit returns the cached JSON at once and refreshes it in
                        // the background, so shown data can be one load old; a miss requests the
                        // URL and stores the result.
                        var cacheName = "XD_" + apiUrl;
                        string json;
                        if (IsUseCache)
                        {
                            json = await Cache.GetPropertieAsync(cacheName);
                            if (json.IsNull())
                            {
                                json = await A.Request.GetAsync(apiUrl);
                                Cache.SetPropertieAsync(cacheName, json);
                            }
                            else
                            {
                                Common.TaskRun(() => {
                                    Cache.SetPropertieAsync(cacheName, A.Request.Get(apiUrl));
                                });
                            }
                        }
                        else
                        {
                            json = await A.Request.GetAsync(apiUrl);
                        }
                        source = json.JsonToList();
                    }
                }
                // Each model gets the command group named like this element, then the element's
                // formatting rules.
                source.Each(dic =>
                {
                    var dm = new DynamicModel() { Data = dic, Commands = com };
                    DataFormat(el, dm);

                    dmSource.Add(dm);
                });
                return dmSource;
            }
            catch (Exception e)
            {
                Common.WriteError(e);
                return null;
            }
        }

        /// <summary>
        /// Applies an element's ImageField, TextField and HtmlField rules to one model. Image rules
        /// run as async lambdas that are not awaited, so Image is set later and announced through
        /// Changed.
        /// </summary>
        public void DataFormat(XElement el, DynamicModel d)
        {
            el.Elements("ImageField").Each(async ef =>
            {
                // Image choice: a stream, else an http URL, else a path starting with "/", else
                // "nopic" when no URL exists; any other URL leaves Image unchanged.
                var apifile = await ApiFile.ParseAsync(d.Data.Get(ef.Value));
                if (apifile.Stream != null)
                {
                    d.Image = ImageSource.FromStream(() => apifile.Stream);
                }
                else if (!apifile.Url.IsNull())
                {
                    var url = apifile.Url.ToLower().Trim();
                    if (url.StartsWith("http"))
                        d.Image = apifile.Url;
                    else if (url.StartsWith("/"))
                        d.Image = ImageSource.FromFile(apifile.Url);
                }
                else
                {
                    d.Image = "nopic";
                }
                d.Changed("Image", "Data");
            });
            // A JSON value is reduced to the property named by the Name attribute, or "name":
            // {"name":"A"} gives "A". With several TextField children the last one wins.
            el.Elements("TextField").Each(ef =>
            {
                var text = d.Data.Get(ef.Value);
                if (text.IsJson())
                    text = JToken.Parse(text)[ef.Attribute("Name")?.Value ?? "name"].Value();
                d.Text = text;
            });
            // The element's HtmlFormat overrides the root's; "{0}" receives the value and the
            // result is formatted with the item data, while values already starting with "<html"
            // are kept.
            var htmlFormat = el.Element("HtmlFormat")?.Value ?? Root?.Element("HtmlFormat")?.Value;
            if (!htmlFormat.IsNull())
            {
                el.Elements("HtmlField").Each(ef =>
                {
                    var value = d.Data.Get(ef.Value);
                    if (value.IsNull() || value.ToLower().Trim().StartsWith("<html")) return;
                    d.Data[ef.Value] = htmlFormat.Replace("{0}", value).Format(d.Data);
                });
            }
        }

        /// <summary>
        /// Applies Permission rules from the page root, else the document root. When a rule's
        /// condition holds, the named view's IsVisible is set to the IsVisible child (false if
        /// missing or unparseable); otherwise visibility is untouched. Rules run as unawaited async
        /// lambdas.
        /// </summary>
        public void BindingPermissions()
        {
            if (Root == null) return;
            var perNodes = Root.Elements("Permission");
            if (perNodes.IsNull()) perNodes = Root.Document.Root.Elements("Permission");
            perNodes.Each(async el =>
            {
                try
                {
                    Xamarin.Forms.View v = GetView(el.Element("Name").Value);
                    if (v == null) return;
                    var type = el.Element("Type")?.Value;
                    bool.TryParse(el.Element("IsVisible")?.Value, out bool isVisible);
                    switch (type)
                    {
                        // Equal and UnEqual compare a Data field's string with Value.
                        case "Equal":
                            if (Data.Get(el.Element("Field")?.Value) == el.Element("Value")?.Value) v.IsVisible = isVisible;
                            break;
                        case "UnEqual":
                            if (Data.Get(el.Element("Field")?.Value) != el.Element("Value")?.Value) v.IsVisible = isVisible;
                            break;
                        // Limit tests count <= Value and More tests count > Value, using
                        // DataSources, then the field's Datas, or an Api list. A null count makes
                        // both tests false, so an empty list, which is never stored, falls through
                        // to the field check.
                        case "Limit":
                        case "More":
                            var target = el.Element("Target")?.Value;
                            int limit;
                            if (int.TryParse(el.Element("Value")?.Value, out limit) && !target.IsNull())
                            {
                                var api = el.Element("Api")?.Value;
                                if (api.IsNull())
                                {
                                    if (type == "Limit")
                                    {
                                        var ds = DataSources.Get2(target);
                                        if (ds?.Count <= limit)
                                            v.IsVisible = isVisible;
                                        else if (Pro?.PageSetting?.Fields?.Get2(target)?.Datas?.Count <= limit)
                                            v.IsVisible = isVisible;
                                    }
                                    else
                                    {
                                        var ds = DataSources.Get2(target);
                                        if (ds?.Count > limit)
                                            v.IsVisible = isVisible;
                                        else if (Pro?.PageSetting?.Fields?.Get2(target)?.Datas?.Count > limit)
                                            v.IsVisible = isVisible;
                                    }

                                }
                                else
                                {
                                    var datas = await A.Request.GetListAsync(api.Format(Data));
                                    if (type == "Limit")
                                    {
                                        if (datas != null && datas.Count <= limit)
                                            v.IsVisible = isVisible;
                                    }
                                    else
                                    {
                                        if (datas != null && datas.Count > limit)
                                            v.IsVisible = isVisible;
                                    }
                                }
                            }
                            break;
                        // Any other type applies when Pro's configuration for ProID is truthy.
                        default:
                            var pro = Common.CurrentPro;
                            if (pro?.GetConfig(el.Element("ProID").Value).IsTruly() == true) v.IsVisible = isVisible;
                            break;
                    }
                }
                catch (Exception e)
                {
                    Common.WriteError(e);
                }
            });

        }

        /// <summary>
        /// Converts Value according to the property Name: a TypeName gives an enum, "Is…" a
        /// boolean, "Source" an image from the URL, "…Color" a hex color, and anything else the raw
        /// string. Name IsVisible with "true" yields true; errors are logged and return null.
        /// </summary>
        public static object PropertyValue(XElement el)
        {
            object value = null;
            try
            {
                var pName = el.Element("Name")?.Value;
                var ptype = el.Element("Type")?.Value;
                var typename = el.Element("TypeName")?.Value;
                var pvalue = el.Element("Value")?.Value;
                if (!typename.IsNull())
                {
                    if (ptype == "Enum")
                    {
                        value = Enum.Parse(Type.GetType(typename), pvalue);
                    }
                    else
                    {
                        value = Enum.Parse(Type.GetType(typename), pvalue);
                    }
                }
                else if (pName.StartsWith("Is"))
                {
                    value = Convert.ToBoolean(pvalue);
                }
                else if (pName == "Source")
                {
                    value = ImageSource.FromUri(new Uri(ApiFile.Parse(pvalue).Url));
                }
                else if (pName.EndsWith("Color"))
                {
                    value = Color.FromHex(pvalue);
                }
                else
                {
                    value = pvalue;
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return value;
        }

        /// <summary>
        /// Same conversion rules from plain strings, with Source resolved through
        /// FileManage.ParseImageSource.
        /// </summary>
        public static object PropertyValue(string propertyName, string value, string typeName = null)
        {
            object value2 = null;
            try
            {
                if (!typeName.IsNull())
                {
                    value2 = Enum.Parse(Type.GetType(typeName), value);
                }
                else if (propertyName.StartsWith("Is"))
                {
                    value2 = Convert.ToBoolean(value);
                }
                else if (propertyName == "Source")
                {
                    value2 = FileManage.ParseImageSource(ApiFile.Parse(value).Url);
                }
                else if (propertyName.EndsWith("Color"))
                {
                    value2 = Color.FromHex(value);
                }
                else
                {
                    value2 = value;
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return value2;
        }

        /// <summary>
        /// Reads elements named after the type, such as SuccessMsg and SuccessToast; a passed
        /// message replaces only the dialog text, not the toast.
        /// </summary>
        void ShowMessage(XElement el, MessageType mt, string msg = null)
        {
            MessageBox.Show(msg ?? el.Element(mt + "Msg")?.Value);
            MessageBox.Toast(el.Element(mt + "Toast")?.Value, ToastLength.Long);
        }

        /// <summary>
        /// Reads each Field child's view value, falling back to Pro's field control; errors such as
        /// a null Pro are logged per field. Pro's form data for the page is then blended in.
        /// </summary>
        Dictionary<string, string> GetValues(XElement el)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            el.Elements("Field").Each(fe =>
            {
                try
                {
                    View view = GetView(fe.Value);
                    if (view == null) view = Pro.PageSettings.Get2(PageID).Fields.Get2(fe.Value)?.Control as View;
                    if (view == null) return;
                    d[fe.Value] = view.Value()?.ToString();
                }
                catch (Exception e)
                {
                    Common.WriteError(e);
                }

            });

            d = d.Blend(Pro?.GetFormDatas(PageID));

            return d;
        }

        /// <summary>
        /// Searches only the first child by name, then Pro's field controls; returns null before
        /// anything is rendered.
        /// </summary>
        View GetView(string viewName)
        {
            View v2 = Children.One();
            if (v2 == null) return null;
            return v2.FindByName(viewName) as View ?? (Pro?.PageSetting?.Fields?.Get2(viewName)?.Control as View);
        }

        /// <summary>
        /// Shallow copy sharing Data, Xaml, Root and Pro; Events, DataSource, ParentPage and
        /// commands are not copied, so the clone needs Init.
        /// </summary>
        public XmlTemplate Clone()
        {
            return new XmlTemplate()
            {
                Pro = Pro,
                Data = Data,
                PageID = PageID,
                Xaml = Xaml,
                Root = Root
            };
        }

        /// <summary>
        /// Reloads Data for the page id, then renders and wires the page again; Init is not
        /// awaited, so true returns before it completes.
        /// </summary>
        public async Task<bool> Refresh()
        {
            if (!PageID.IsNull())
                Data = await A.Request.GetData(Pro, Data, PageID, true);
            Init();
            InitPro();
            return true;
        }

        /// <summary>
        /// Its names prefix the message element names read by ShowMessage.
        /// </summary>
        private enum MessageType
        {
            Success,
            Error,
            Empty,
        }
    }
}
