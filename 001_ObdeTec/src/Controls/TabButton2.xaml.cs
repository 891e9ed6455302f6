/*
 * A horizontally scrolling tab strip: construction loads the XAML, gives the nested model a back
 * reference, binds it, fills Items from the field's data source, and then clicks the first item.
 * The Left and Right commands move the scroll view by 100 units, and scroll events toggle the
 * arrow visibility flags. Reading or writing Value goes through the model's SelectedValue, which
 * selects an item by running its Click command. Model.Parent must be set before either arrow
 * command runs, because both read Parent.Scroll.
 */
using WelretraCommon;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using Acr.UserDialogs;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using System.Data;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabButton2 : IContentView, ITabButton
    {
        public class TabButton2Model : IModel
        {
            public TabButton2 Parent;
            public Command Left { get; set; }
            public Command Right { get; set; }
            public bool IsLeftVisible { get; set; }
            public bool IsRightVisible { get; set; }
            public MyObservableCollection<TabButton2Item> Items { get; set; } = new MyObservableCollection<TabButton2Item>();

            public TabButton2Model()
            {
                Left = new Command(() =>
                {
                    // The step is capped at the current offset, so the target never goes below 0:
                    // at ScrollX 60 the target is 0, and at 250 it is 150.
                    Parent.Scroll.ScrollToAsync(Parent.Scroll.ScrollX - (Parent.Scroll.ScrollX > 100 ? 100 : Parent.Scroll.ScrollX), 0, false);
                });
                Right = new Command(() =>
                {
                    Parent.Scroll.ScrollToAsync(Parent.Scroll.ScrollX + 100, 0, false);
                });
            }

            public TabButton2Item SelectedItem { get; set; }
            public Dictionary<string, string> SelectedData
            {
                get
                {
                    // A new dictionary is built on every read; with no selection, all three
                    // entries are null.
                    return new Dictionary<string, string>
                    {
                        ["value"] = SelectedItem?.Value,
                        ["text"] = SelectedItem?.Text,
                        ["index"] = SelectedItem?.Index.ToString()
                    };
                }
            }

            public string SelectedValue
            {
                get => SelectedItem?.Value;
                set
                {
                    // An unmatched value clears SelectedItem, while a matched item is selected
                    // only through its Click command, not by assigning SelectedItem here.
                    var item = Items.Where(i => i.Value == value).One();
                    if (item == null) SelectedItem = null;
                    item?.Click.Execute(null);
                }
            }
        }

        public bool IsClicked;
        public Action<string> OnClicked { get; set; }
        public MyObservableCollection<TabButton2Item> Items { get => Model.Items; }
        public Dictionary<string, string> CurrentData { get => Model.SelectedData; }
        public bool IsCount { get; set; }
        public ScrollView Scroll { get => MyScroll; }

        public event EventHandler<ValueEventArgs<int>> LoadDatased;

        public override string Value
        {
            get => Model.SelectedValue;
            set => Model.SelectedValue = value;
        }

        TabButton2Model Model = new TabButton2Model();
        public TabButton2() { Init(); }
        public TabButton2(FieldSettings fs) : base(fs)
        {
            IsCount = Field.Mode == "ScrollCount";
            Init();
        }
        async void Init()
        {
            InitializeComponent();
            LoadXaml();
            Model.Parent = this;
            // Every item added later, including those added by LoadDatas, gets the model as its
            // parent.
            Items.ChildAdded += (s, e) => e.Parent = Model;
            // Everything after this await runs after the constructor has returned, since Init is
            // async void.
            await Task.Delay(10);
            Content.BindingContext = Model;
            LoadDatas();
        }

        async void LoadDatas()
        {
            if (Field == null) return;
            // The blank-value entry is added before the data rows, so it is first in Items and is
            // the item clicked at the end of loading.
            if (Field.IsAllowBlank) Model.Items.Add(new TabButton2Item { Value = string.Empty, Text = "全部" });
            var ds = Field.Datas;
            // Falls back to creating the data asynchronously when the field has no preloaded data.
            if (ds.IsNull()) ds = await Field.CreateDatasAsync();
            ds.Each(d =>
            {
                var value = d.Get(Field.ValueField, (string)null);
                var text = d.Get(Field.DisplayField, (string)null);

                Model.Items.Add(new TabButton2Item
                {
                    Data = d,
                    Value = value,
                    Text = text,
                    Query = d.Get("query", (string)null)
                });
            });
            ReadCount();
            Model.OnPropertyChanged("Items");
            LoadDatased?.Invoke(this, new ValueEventArgs<int> { Value = Items.Count });
            // InitScroll compares content width with view width, so it runs after a 100 ms wait
            // instead of right after the items are added.
            await Task.Delay(100);
            InitScroll();
            Model.Items.One()?.Click.Execute(null);
        }

        void ScrollView_Scrolled(object sender, ScrolledEventArgs e)
        {
            // The left arrow shows once the strip has scrolled more than 20 units.
            Model.IsLeftVisible = e.ScrollX > 20;
            // Within 50 units of the right end the right arrow hides: with content 600 and view
            // 300, any ScrollX above 250 hides it.
            if (e.ScrollX > (Scroll.ContentSize.Width - Scroll.Width) - 50)
            {
                Model.IsRightVisible = false;
            }
            else
            {
                InitScroll();
            }
            Model.OnPropertyChanged("IsLeftVisible", "IsRightVisible");
        }

        protected override async void OnParentSet()
        {
            base.OnParentSet();
            await Task.Delay(100);
            InitScroll();
        }

        void InitScroll()
        {
            // This only ever sets the flag to true; hiding is left to the scroll handler.
            if (Scroll.ContentSize.Width > Scroll.Width)
            {
                Model.IsRightVisible = true;
                Model.OnPropertyChanged("IsRightVisible");
            }
        }

        void LoadXaml()
        {
            // The named views are looked up and the scroll handler attached only when LoadXamlView
            // returns true.
            if (this.LoadXamlView())
            {
                MyLayout = Content.FindView("MyLayout") as StackLayout;
                MyScroll = Content.FindView("MyScroll") as ScrollView;
                Scroll.Scrolled += ScrollView_Scrolled;
            }
        }

        public void ReadCount()
        {
            // Item counts are read only in ScrollCount mode.
            if (IsCount)
            {
                foreach (var item in Model.Items)
                {
                    item.ReadCount();
                }
            }
        }
    }
}
