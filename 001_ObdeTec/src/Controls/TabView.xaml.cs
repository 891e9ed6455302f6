/*
 * Builds a tabbed view in one of two independent ways. In the XML-driven way, Init(string,
 * XamlSettings) loads header and layout snippets, Add gives each model a header StackLayout whose
 * click calls Select, and Select redraws all headers, hides the other contents and builds the
 * chosen tab's content on its first visit before raising Changed. In the bindable way, OnParentSet
 * starts the async Init, which turns Items (or, when Items is empty, ItemSource) into TabViewModel
 * entries, binds them to HeaderLayout through templates and clicks the first. A TabViewModel click
 * toggles visibility and header color across the shared Models collection and builds its rows
 * once; clicking a row runs ShowDatas or ShowDatas2 to navigate.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.A;

namespace ObdeTec.Controls
{
    //布局：CustomView
    //顶部：TabLayout, 头部模板 TabHeader 选中  TabHeaderSelected
    //底部： 显示内容 StackLayout    ItemTemplate

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabView : ContentView, ITriggerList, ICustomView
    {
        string Name;
        /// <summary>
        /// Filled by Init(string, XamlSettings); the two header snippets use "{0}" as the slot that
        /// ShowTab replaces with the tab title.
        /// </summary>
        string HeaderXaml;
        string HeaderSelectedXaml;
        string TabXaml;
        string ItemXaml;
        XamlSettings Xaml;
        public XmlTemplate Template;
        public TriggerList MyTriggers { get; private set; } = new TriggerList();
        public List<TabViewItem> Items { get; } = new List<TabViewItem>();
        public List<ApiDataSource> ItemSource { get; } = new List<ApiDataSource>();
        public ControlActionList Actions { get; set; } = new ControlActionList();
        public ObservableCollection<TabViewModel> Models { get; } = new ObservableCollection<TabViewModel>();
        /// <summary>
        /// Used only by the XML-driven path (Add, Select, ShowTab, LoadTabData); the bindable path
        /// keeps its tabs in Models instead.
        /// </summary>
        List<TabViewModel> ItemModels = new List<TabViewModel>();
        /// <summary>
        /// Starts at -1 so that the first Select(0) is not skipped by the same-index check.
        /// </summary>
        int CurrentIndex = -1;
        public TabViewModel SelectedItem;

        [Obsolete]
        public bool IsEmptyHidden { get; set; }
        public string ControlName { get; set; }

        public event EventHandler Changed;
        /// <summary>
        /// The setter goes through Select, so assigning the current index, or an index at or past
        /// the tab count, changes nothing.
        /// </summary>
        public int SelectedIndex { get { return CurrentIndex; } set { Select(value); } }

        public TabView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// InitializeComponent must run before Init, because Init loads into Main and may replace
        /// HeaderLayout and TabLayout with views found in that loaded XAML.
        /// </summary>
        public TabView(string name, XamlSettings xaml = null)
        {
            this.InitializeComponent();
            Init(name, xaml);
        }

        public void Init(string name, XamlSettings xaml = null)
        {
            Name = name;
            // Falls back to the shared Common.Xaml when no settings are passed; the main "TabView"
            // snippet below is always read from Common.Xaml.
            Xaml = xaml ?? Common.Xaml;
            HeaderXaml = Xaml.GetXaml("TabHeader");
            HeaderSelectedXaml = Xaml.GetXaml("TabHeaderSelected");
            ItemXaml = Xaml.GetXaml("TabItem");
            TabXaml = Xaml.GetXaml("TabLayout");
            var mainXaml = Common.Xaml.GetXaml("TabView");
            // Without a "TabView" snippet, the layouts created by InitializeComponent stay in use.
            if (mainXaml != null)
            {
                Main.LoadFromXaml(mainXaml);
                HeaderLayout = Main.FindByName<StackLayout>("HeaderLayout");
                TabLayout = Main.FindByName<StackLayout>("TabLayout");
            }

        }
        public void Load(params TabViewModel[] datas)
        {
            datas.Each(d => Add(d));
        }

        public void Add(System.Xml.Linq.XElement el)
        {
            Add(new TabViewModel(el));
        }
        /// <summary>
        /// Title comes from the &lt;Title&gt; child of Element and becomes null when either is
        /// missing, overwriting any Title already set.
        /// </summary>
        public void Add(TabViewModel data)
        {
            data.Title = data.Element?.Element("Title")?.Value;
            // The header stays empty until ShowTab loads a header snippet into it.
            StackLayout headerView = new StackLayout();
            HeaderLayout.Children.Add(headerView);
            data.Header = headerView;
            // The index is read before the model is appended, so the first tab gets 0; the lambda
            // captures this local, so each header selects its own tab.
            int index = ItemModels.Count;
            headerView.Clicked(() => Select(index));
            ItemModels.Add(data);
        }

        public void Select(int index)
        {
            // Re-selecting the current tab does nothing, so neither content rebuilding nor Changed
            // happens.
            if (CurrentIndex == index) return;
            // Out-of-range indexes are ignored: with 3 tabs, Select(3) returns here.
            if (ItemModels.Count <= index) return;
            CurrentIndex = index;
            SelectedItem = ItemModels[index];
            // ShowTab runs first so the other tabs are hidden before this tab's content is created
            // or shown.
            ShowTab(index);
            LoadTabData(index);
        }
        /// <summary>
        /// Builds the tab's content on its first visit and only shows it on later visits;
        /// exceptions are logged and swallowed, and then Changed is not raised.
        /// </summary>
        private void LoadTabData(int index)
        {
            try
            {
                var item = ItemModels[index];
                if (item.Content == null)
                {
                    StackLayout groupLayout = new StackLayout() { Spacing = 10 };
                    item.Content = groupLayout;
                    TabLayout.Children.Add(groupLayout);
                    // The TabLayout snippet is loaded first, so the row views below are appended
                    // after it.
                    if (!TabXaml.IsNull()) groupLayout.LoadFromXaml(TabXaml);

                    var ds = ItemModels[index];
                    // Event settings are looked up under the <Events> element by this control's
                    // Name.
                    var eventEl = Xaml.Root.Element("Events")?.Element(this.Name);
                    ds.Datas.Each(dc =>
                    {
                        // The TabItem snippet is formatted with each data row to make one view per
                        // row.
                        var view = ItemXaml.Format(dc).XamlView();
                        groupLayout.Children.Add(view);

                        // The template name is the <Template> child's value, or else the tab
                        // element's own tag name.
                        var tpName = ds.Element.Element("Template")?.Value ?? ds.Element.Name.ToString();
                        if (eventEl != null && !tpName.IsNull() && Template.Root.Element(tpName) != null)
                        {
                            // The element is copied before SetElementValue so the shared Xaml tree
                            // is not changed; later rows then copy this already modified copy.
                            eventEl = new System.Xml.Linq.XElement(eventEl);
                            eventEl.SetElementValue("Template", tpName);
                        }
                        // Called for every row, including when no event element was found.
                        Template.BindingEvent(eventEl, view, dc);
                    });
                }
                else
                {
                    item.Content.IsVisible = true;
                }
                Changed?.Invoke(this, null);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }

        }
        /// <summary>
        /// Every header is cleared and reloaded: the selected one with the selected snippet and all
        /// others with the normal one, each with "{0}" replaced by its title. A header snippet
        /// containing Text="{0}" for a tab titled "Info" yields Text="Info".
        /// </summary>
        private void ShowTab(int index)
        {
            TabViewModel tab = ItemModels[index];
            tab.Header.Children.Clear();
            tab.Header.LoadFromXaml(HeaderSelectedXaml.Replace("{0}", tab.Title));
            for (int i = 0; i < ItemModels.Count; i++)
            {
                if (i == index) continue;
                var head = ItemModels[i].Header;
                head.Children.Clear();
                head.LoadFromXaml(HeaderXaml.Replace("{0}", ItemModels[i].Title));
                var disItem = ItemModels[i].Content;
                // Content is null for tabs never visited, so there is nothing to hide.
                if (disItem != null) disItem.IsVisible = false;
            }
        }

        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate ContentTemplate { get; set; }
        public string DataFormat { get; set; }
        public string ColorMap { get; set; }
        public bool IsContentReApi { get; set; }

        /// <summary>
        /// Runs on attach and on removal; only attaching, when Parent is not null, triggers the
        /// async Init, which is not awaited and finishes later.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
            {
                this.SetCustomView();
                Init();
            }
        }
        async Task Init()
        {
            // Without an ItemTemplate no tabs are built and the control is left as it is.
            if (ItemTemplate == null) return;
            if (HeaderTemplate != null)
            {
                BindableLayout.SetItemTemplate(HeaderLayout, HeaderTemplate);
            }
            // Each header view whose BindingContext is a TabViewModel gets a click handler that
            // calls that model's Clicked.
            HeaderLayout.ChildAdded += (s, e) => (e.Element as View)?.BindingContext?.If<TabViewModel>(t => (e.Element as View).Clicked(t.Clicked));

            Models.Clear();
            // Items takes precedence; ItemSource is read only when Items is empty.
            if (Items.Count > 0)
            {
                int index = 0;
                foreach (TabViewItem item in Items)
                {
                    // Allow is evaluated on a worker thread; disallowed tabs are skipped and do
                    // not use up an index.
                    if (await Task.Run(() => item.Allow))
                    {
                        var datas = await item.GetListAsync();
                        // Tabs whose data list IsNull reports are dropped, so Index stays
                        // contiguous over the kept tabs.
                        if (!datas.IsNull())
                        {
                            // A per-item ContentTemplate falls back to the control-level one;
                            // ShowDatas2 later uses it to build a detail page.
                            item.ContentTemplate ??= ContentTemplate;
                            TabViewModel data = new TabViewModel() { Parent = this, Title = item.Title, Datas = datas, Index = index++, Item = item };
                            this.Models.Add(data);
                            var contentLayout = new StackLayout { BindingContext = data };
                            data.Content = contentLayout;
                            TabLayout.Children.Add(contentLayout);
                            // Rows in this path navigate with ShowDatas2, which reads the
                            // TabViewItem, while the ItemSource path below uses ShowDatas.
                            contentLayout.ChildAdded += (s, e) =>
                            {
                                (e.Element as View)?.BindingContext?.If<TabViewContentModel>(t => (e.Element as View).Clicked(() => t.ShowDatas2()));
                            };
                            // The content's visibility follows the model's IsVisible, which
                            // Clicked toggles.
                            contentLayout.SetBinding(IsVisibleProperty, "IsVisible");
                            BindableLayout.SetItemTemplate(contentLayout, ItemTemplate);
                        }
                    }
                }
            }
            else if (ItemSource.Count > 0)
            {
                int index = 0;
                foreach (ApiDataSource item in ItemSource)
                {
                    var datas = await item.GetDatasAsync();
                    if (!datas.IsNull())
                    {
                        item.ContentTemplate ??= ContentTemplate;
                        TabViewModel data = new TabViewModel() { Parent = this, Title = item.Title, Datas = datas, Index = index++, Source = item };
                        this.Models.Add(data);
                        var contentLayout = new StackLayout { BindingContext = data };
                        data.Content = contentLayout;
                        TabLayout.Children.Add(contentLayout);
                        contentLayout.ChildAdded += (s, e) =>
                        {
                            (e.Element as View)?.BindingContext?.If<TabViewContentModel>(t => (e.Element as View).Clicked(() => t.ShowDatas()));
                        };
                        contentLayout.SetBinding(IsVisibleProperty, "IsVisible");
                        BindableLayout.SetItemTemplate(contentLayout, ItemTemplate);
                    }
                }
            }
            // The first tab is opened by simulating its click; when no tab has data, the whole
            // control is hidden.
            if (Models.Count > 0)
            {
                // The source is set after all models exist, so the HeaderTemplate creates the
                // header views and the ChildAdded handler wires their clicks.
                BindableLayout.SetItemsSource(HeaderLayout, Models);
                Models[0].Clicked();
            }
            else
            {
                IsVisible = false;
            }
        }
        /// <summary>
        /// Shared by both paths: the XML path uses Element, Header and Content, and the bindable
        /// path uses Parent, Item or Source, Index, IsVisible and HeaderColor.
        /// </summary>
        public class TabViewModel : IModel
        {

            public XElement Element;
            public StackLayout Header;

            public TabView Parent;
            public TabViewItem Item;
            public string Title { get; set; }
            public List<Dictionary<string, string>> Datas { get; set; }
            public StackLayout Content { get; set; }
            public Color HeaderColor { get; set; } = GlobalStyle.TextColor;
            public bool IsHeaderVisible { get; set; } = true;

            public int Index;
            public TabViewModel() { }
            public TabViewModel(XElement el)
            {
                Element = el;
            }

            public bool IsVisible { get; set; }
            public ApiDataSource Source;


            /// <summary>
            /// Stays null until the first Clicked, which builds it once for this tab.
            /// </summary>
            List<TabViewContentModel> ContentDatas;

            /// <summary>
            /// Raises notifications for both HeaderColor and IsVisible because they are plain
            /// auto-properties that would not update bindings by themselves.
            /// </summary>
            public void Changed()
            {
                OnPropertyChanged("HeaderColor", "IsVisible");
            }
            /// <summary>
            /// Resets every other tab in Parent.Models to hidden with the normal text color, then
            /// shows this one with the main color; rows are built only on the first click.
            /// </summary>
            public void Clicked()
            {
                Parent.Models.Each(m =>
                {
                    if (m == this) return;
                    m.IsVisible = false;
                    m.HeaderColor = GlobalStyle.TextColor;
                    m.Changed();
                });
                IsVisible = true;
                HeaderColor = GlobalStyle.MainColor;
                Changed();
                if (!ContentDatas.IsNull()) return;
                ContentDatas = new List<TabViewContentModel>();

                var colors = new Dictionary<string, Color>();
                if (!Parent.ColorMap.IsNull())
                {
                    // ColorMap is wrapped in braces before ToDictionary parses it, and each value
                    // goes through Color.FromHex, so a value "#FF0000" becomes red under its key.
                    var maps = ("{" + Parent.ColorMap + "}").ToDictionary();
                    if (maps != null)
                    {
                        foreach (var k in maps.Keys)
                        {
                            colors[k] = Color.FromHex(maps[k]);
                        }
                    }
                }
                Datas.Each(d =>
                {
                    // All rows of this tab share the same colors dictionary.
                    TabViewContentModel dataInfo = new TabViewContentModel() { Parent = this, Data = d, Color = colors };
                    ContentDatas.Add(dataInfo);
                });
                // Setting the source makes ItemTemplate create one view per row, and the
                // ChildAdded handler from Init wires each one to navigation.
                BindableLayout.SetItemsSource(this.Content, ContentDatas);
            }

        }
        public class TabViewContentModel : IModel
        {
            public TabViewModel Parent;
            public Dictionary<string, Color> Color { get; set; }
            /// <summary>
            /// Handles a row click for ItemSource tabs: it optionally refetches the row, flattens
            /// it with MakeUpLevel, takes the first configured target in the order Navigation,
            /// PageID, TemplateName, ContentTemplate, and then starts the click triggers.
            /// </summary>
            public async Task ShowDatas()
            {
                // The progress indicator keyed "ShowDatas" is closed on both the success and the
                // error path.
                MessageBox.OpenProgress(null, "ShowDatas");
                try
                {
                    var source = Parent.Source;
                    // When IsContentReApi is set, the row is fetched again through source.Api;
                    // otherwise it is used as is.
                    var dataRes = Parent.Parent.IsContentReApi ? await Request.GetDataByIdAsync<string>(source.Api, this.Data) : this.Data;
                    Dictionary<string, string> data = dataRes;
                    data = data.MakeUpLevel();
                    var navigation = Parent.Parent.Navigation;

                    if (source.Navigation != null)
                    {
                        source.Navigation.NavigationAction(Parent.Parent, data);
                    }
                    else if (!source.PageID.IsNull())
                    {
                        PageSettings page = Common.CurrentPro?.PageSettings.Get2(source.PageID);
                        // An unknown PageID pushes nothing, but the triggers below still run.
                        if (page != null)
                        {
                            await navigation.PushAsync(page.GetPage(data));
                        }
                    }
                    else if (!source.TemplateName.IsNull())
                    {
                        // Looked up as a child of the current project's Xaml root; if it is
                        // missing, a Navigation with that XamlName is used instead.
                        var templateEl = Common.CurrentPro?.Xaml?.Root?.Element(source.TemplateName);
                        if (templateEl != null)
                        {
                            await navigation.PushAsync(new ObdeTec.Views.XmlTemplatePage(templateEl, data));
                        }
                        else
                        {
                            new Navigation() { XamlName = source.TemplateName, Title = source.Title }.NavigationAction(Parent.Parent, data);
                        }
                    }
                    else if (source.ContentTemplate != null)
                    {
                        Views.CommonPage tpPage = new Views.CommonPage() { Title = source.Title };
                        StackLayout ctLayout = new StackLayout();
                        BindableLayout.SetItemTemplate(ctLayout, source.ContentTemplate);
                        // The content template gets a single anonymous item, so its bindings reach
                        // the row through Data.
                        BindableLayout.SetItemsSource(ctLayout, new List<object>() { new { Data = data } });
                        tpPage.Content = ctLayout;
                        await navigation.PushAsync(tpPage);
                    }

                    // Started without await, so the progress closes without waiting for the
                    // triggers.
                    Parent.Parent.MyTriggers.RunTriggersAsync(TriggerType.Click, data);//执行全局列表触发器
                    MessageBox.CloseProgress("ShowDatas");
                }
                catch (Exception e)
                {
                    e.WriteError();
                    MessageBox.CloseProgress("ShowDatas");
                }
            }

            /// <summary>
            /// Same flow as ShowDatas for Items tabs, except that the API comes from item.GetApi()
            /// and XamlName takes the place of TemplateName.
            /// </summary>
            public async Task ShowDatas2()
            {
                MessageBox.OpenProgress(null, "ShowDatas2");
                try
                {
                    var item = this.Parent.Item;
                    var dataRes = Parent.Parent.IsContentReApi ? await Request.GetDataByIdAsync<string>(item.GetApi(), this.Data) : this.Data;
                    Dictionary<string, string> data = dataRes;
                    data = data.MakeUpLevel();
                    var navigation = Parent.Parent.Navigation;

                    if (item.Navigation != null)
                    {
                        item.Navigation.NavigationAction(Parent.Parent, data);
                    }
                    else if (!item.PageID.IsNull())
                    {
                        PageSettings page = Common.CurrentPro?.PageSettings.Get2(item.PageID);
                        if (page != null)
                        {
                            await navigation.PushAsync(page.GetPage(data));
                        }
                    }
                    else if (!item.XamlName.IsNull())
                    {
                        var templateEl = Common.CurrentPro?.Xaml?.Root?.Element(item.XamlName);
                        if (templateEl != null)
                        {
                            await navigation.PushAsync(new ObdeTec.Views.XmlTemplatePage(templateEl, data));
                        }
                        else
                        {
                            new Navigation() { XamlName = item.XamlName, Title = item.Title }.NavigationAction(Parent.Parent, data);
                        }
                    }
                    else if (item.ContentTemplate != null)
                    {
                        Views.CommonPage tpPage = new Views.CommonPage() { Title = item.Title };
                        StackLayout ctLayout = new StackLayout();
                        BindableLayout.SetItemTemplate(ctLayout, item.ContentTemplate);
                        BindableLayout.SetItemsSource(ctLayout, new List<object>() { new { Data = data } });
                        tpPage.Content = ctLayout;
                        await navigation.PushAsync(tpPage);
                    }

                    // As in ShowDatas, the triggers are not awaited before the progress keyed
                    // "ShowDatas2" closes.
                    Parent.Parent.MyTriggers.RunTriggersAsync(TriggerType.Click, data);//执行全局列表触发器
                    MessageBox.CloseProgress("ShowDatas2");
                }
                catch (Exception e)
                {
                    e.WriteError();
                    MessageBox.CloseProgress("ShowDatas2");
                }
            }

        }
    }
}
