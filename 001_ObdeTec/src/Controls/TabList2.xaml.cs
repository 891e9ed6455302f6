/*
 * Shows data as tabs, one tab per configured item, and loads that data when the view gets a parent
 * or when auto-load is switched on. For each item with a template, it fetches the item's list and
 * builds a header model and a content model. When IsEmptyHidden is true, items whose result is
 * empty are skipped. The view stays hidden until at least one header exists, and then the first
 * tab is selected. The nested models reach back to this control through each item's Tab reference,
 * which is assigned as items are added, to read colours and headers and to drive navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabList2 : ContentView, ITriggerList, ICustomView
    {
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public static readonly BindableProperty IsAutoLoadProperty = Common.BindableProperty("IsAutoLoad", typeof(bool), typeof(TabList2), false, null, BindingMode.TwoWay);
        public string ControlName { get; set; }

        private bool _IsAutoLoad;
        public bool IsAutoLoad { 
            get => _IsAutoLoad;
            set {
                _IsAutoLoad = value;
                // Setting the value to true starts a load each time. The IsLoaded flag inside
                // LoadDatas makes any repeat call return early.
                if(IsAutoLoad)
                {
                    LoadDatas();
                }
            } 
        }
        bool IsLoaded;
        public ObservableCollection<HeaderModel> Headers { get; set; } = new ObservableCollection<HeaderModel>();
        public ObservableCollection<ContentModel> Contents { get; set; } = new ObservableCollection<ContentModel>();
        public MyList<TabViewItem> Items { get; } = new MyList<TabViewItem>();
        public ControlActionList Actions { get; set; } = new ControlActionList();
        public TriggerList MyTriggers { get; private set; } = new TriggerList();
        public bool IsEmptyHidden { get; set; } = true;
        public Color SelectedColor { get; set; } = GlobalStyle.MainColor;
        public Color UnSelectedColor { get; set; } = Color.Gray;
        public TabList2()
        {
            // The view stays hidden until LoadDatas produces a header.
            IsVisible = false;
            // Every item added after construction gets this control as its Tab. HeaderModel,
            // ContentModel and ItemModel depend on that reference.
            Items.OnItemAdded += (s, e) => { e.Value.Tab = this; };
            if (XamlSettingsExtend.LoadXamlView(this) == false)
                InitializeComponent();

            Content.BindingContext = this;
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null && IsAutoLoad)
            {
                // Raising change notifications for templates that are already set makes their
                // bindings be read again.
                if (HeaderTemplate != null)
                    OnPropertyChanged("HeaderTemplate");
                if (ItemTemplate != null)
                    OnPropertyChanged("ItemTemplate");
                LoadDatas();
            }
        }
        public async void LoadDatas()
        {
            await Task.Delay(100);
            if (IsLoaded)
                return;
            // The flag is set before any data is fetched, so a later call returns early.
            IsLoaded = true;
            foreach (var item in Items)
            {  
                // A per-item template overrides the control-wide one. An item with neither
                // template gets no tab at all.
                var itemTemplate = item.ItemTemplate ?? ItemTemplate;
                if (itemTemplate != null)
                {
                    ApiDatas datas = await item.GetListAsync();
                    if (IsEmptyHidden == false || datas.IsNull() == false)
                    {
                        var content = new ContentModel() { ItemTemplate = itemTemplate,Item=item };
                        foreach (var data in datas)
                        {
                            // A MaxLength of 0 means no limit. For example, with MaxLength 5, 12
                            // results, TotalElements 12 and MoreNavigation set, five rows are
                            // added. The sixth pass then sets IsMoreVisible and stops the loop.
                            if(item.MaxLength>0 && content.ItemsSource.Count>=item.MaxLength)
                            {
                                if (datas.TotalElements > item.MaxLength && item.MoreNavigation != null)
                                    content.IsMoreVisible = true;
                                break;
                            }
                            else
                                content.ItemsSource.Add(new ItemModel() { Data = data, Item = item });
                        }
                        Contents.Add(content);
                        Headers.Add(new HeaderModel { Text = item.Title, Item = item, Content = content });
                    }
                }
            }
            // Showing the first header also hides every other visible header.
            if (Headers.Count > 0)
            {
                Headers[0].Show();
                IsVisible = true;
            }
            else if (IsEmptyHidden)
                IsVisible = false;
        }
        public class HeaderModel : IModel
        {
            public TabViewItem Item;
            public TabList2 Tab { get => Item.Tab; }
            public string Text { get; set; }
            public Xamarin.Forms.Color Color { get; set; }
            /// <summary>
            /// Each read of this property returns a new Command bound to Show.
            /// </summary>
            public Command TapCommand { get => new Command(Show); }
            public bool IsVisible { get; set; } = true;
            public ContentModel Content;
            public void Show()
            {
                // Color and the content's visibility are plain auto-properties, so the change
                // notifications are raised here by hand.
                Color = Tab.SelectedColor;
                OnPropertyChanged(nameof(Color));
                Content.IsVisible = true;
                // nameof(IsVisible) gives the string "IsVisible", which matches ContentModel's
                // property of the same name.
                Content.OnPropertyChanged(nameof(IsVisible));
                // This loop keeps exactly one header selected. Every other visible header gets the
                // unselected colour and its content is hidden.
                foreach (var header in Tab.Headers)
                {
                    if(header!=this && header.IsVisible)
                    {
                        header.Hide();
                    }
                }
            }
            public void Hide()
            {
                Color = Tab.UnSelectedColor;
                OnPropertyChanged(nameof(Color));
                Content.IsVisible = false;
                Content.OnPropertyChanged(nameof(IsVisible));
            }

        }
        public class ContentModel : IModel
        {
            public TabViewItem Item;
            public TabList2 Tab { get => Item.Tab; }
            public bool IsVisible { get; set; }
            public bool IsMoreVisible { get; set; }
            public DataTemplate ItemTemplate { get; set; }
            public List<ItemModel> ItemsSource { get; set; } = new List<ItemModel>();
            /// <summary>
            /// The more action passes no data item, only the owning control.
            /// </summary>
            public Command MoreCommand { get => new Command(() => { Item.MoreNavigation?.NavigationAction(Tab, null); }); }
        }
        public class ItemModel : IModel
        {
            public TabViewItem Item;
            public TabList2 Tab { get => Item.Tab; }
            public Command TapCommand { get => new Command(Show); }
            void Show()
            {
                // The item's own Navigation takes priority. If there is none but a XamlName is
                // set, a Navigation is built from the item's XamlName, NodeName and Title. If
                // neither is present, a tap does nothing.
                if(Item.Navigation!=null)
                {
                    Item.Navigation.NavigationAction(Tab, Data);
                }
                else if(Item.XamlName.IsNull()==false)
                {
                    Navigation navi = new Navigation() {XamlName=Item.XamlName,NodeName=Item.NodeName,Title=Item.Title };
                    navi.NavigationAction(Tab, Data);
                }
            }
        }

    }
}
