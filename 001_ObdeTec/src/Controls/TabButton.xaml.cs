using ObdeTec.Models;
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
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TabButton : IContentView, ITabButton
    {
        /// <summary>
        /// Item template markup fetched in LoadXaml; when it is empty, AddItem builds a default
        /// centred label instead of parsing it.
        /// </summary>
        private string Xaml;
        private Color TextColor1;  //选中文本颜色
        private Color TextColor2;  //未选中文本颜色
        /// <summary>
        /// Set by SetField when Field.Mode is exactly "Count"; when true, ReadCount queries each
        /// item's total and SetText shows it after the text.
        /// </summary>
        public bool IsCount;
        /// <summary>
        /// Guards the Value setter so that re-assigning the already-stored value selects its item
        /// only once, without firing Click's notifications.
        /// </summary>
        public bool IsClicked;  //是否初始值已选中的

        /// <summary>
        /// 委托值
        /// </summary>
        public Action<string> OnClicked { get; set; }
        /// <summary>
        /// 字体大小
        /// </summary>
        public double FontSize { get; set; } = 16;
        /// <summary>
        /// 高度
        /// </summary>
        public double TabHeight { get; set; } = -1;
        /// <summary>
        /// 当前TAB
        /// </summary>
        public TabButtonItem CurrentItem { get; set; }
        /// <summary>
        /// 所有Tab 项目
        /// </summary>
        public MyList<TabButtonItem> Items { get; set; } = new MyList<TabButtonItem>();

        /// <summary>
        /// 当前tab数据
        /// </summary>
        public Dictionary<string, string> CurrentData
        {
            // Builds a new dictionary on each read, so callers may change it freely; with no
            // current item all three values are null, and an item detached from a TabButton
            // reports index "-1".
            get
            {
                Dictionary<string, string> dict = new Dictionary<string, string>()
                {
                    ["value"] = CurrentItem?.Value,
                    ["text"] = CurrentItem?.Text,
                    ["index"] = CurrentItem?.Index.ToString()
                };
                return dict;
            }
        }
        /// <summary>
        /// Raised at the end of LoadDatas with the number of items, counting the "全部" blank item
        /// when it was added.
        /// </summary>
        public event EventHandler<ValueEventArgs<int>> LoadDatased;
        public TabButton()
        {
            InitializeComponent();

            // Each item added to Items gets a label right away; the constructor taking
            // FieldSettings attaches the same handler.
            Items.OnItemAdded += (s, e) =>
            {
                AddItem(e.Value);
            };

            LoadXaml();
        }
        public TabButton(FieldSettings fs = null) : base(fs)
        {
            InitializeComponent();

            Items.OnItemAdded += (s, e) =>
            {
                AddItem(e.Value);
            };

            LoadXaml();
        }
        public override FieldSettings Field
        {
            get
            {
                return base.Field;
            }
            set
            {
                base.Field = value;
                // Assigning a field re-runs SetField, which loads that field's data into Items.
                SetField();
            }
        }

        /// <summary>
        /// Binds the field to this control and then loads its items; being async void, the Field
        /// setter returns before loading is done.
        /// </summary>
        private async void SetField()
        {
            if (Field == null)
            {
                return;
            }
            Field.Control = this;
            IsCount = Field.Mode == "Count";
            // Waits once for the template to be attached before using TabFrame.
            if (TabFrame == null)
            {
                await Task.Delay(100);
            }
            TabFrame.WidthRequest = Field.Width;
            LoadDatas();
        }

        /// <summary>
        /// Creates the label for one item, wires its click to Click and appends it to TabLayout;
        /// errors are logged, and the returned label may then be null or only partly set up.
        /// </summary>
        private Label AddItem(TabButtonItem item)
        {
            item.Parent = this;

            Label view = null;
            try
            {
                if (Xaml.IsNull())
                {
                    view = new Label()
                    {
                        Padding = 5,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = this.FontSize
                    };
                    FlexLayout.SetGrow(view, 1);
                }
                else
                {
                    view = new Label().LoadFromXaml(Xaml);
                }

                view.Text = item.Text;
                view.BackgroundColor = Color.Transparent;
                item.View = view;
                SetStyle(item);
                view.Clicked(() => { Click(item); });
                // A 1-wide BoxView in the frame's border colour goes before each label except the
                // first, so three items give five children: label, line, label, line, label.
                if (TabLayout.Children.Count > 0)
                {
                    TabLayout.Children.Add(new BoxView() { WidthRequest = 1, BackgroundColor = TabFrame.BorderColor });
                }
                TabLayout.Children.Add(view);

            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return view;
        }


        /// <summary>
        /// 设置选值样式
        /// </summary>
        /// <param name="item"></param>
        /// <param name="selececd"></param>
        private void SetStyle(TabButtonItem item, bool selececd = false)
        {
            // Selected items take the frame's border colour as background and TextColor1; others
            // get a transparent background and TextColor2. Items without a label are skipped.
            if (item?.View == null)
            {
                return;
            }
            Label view = item.View;
            if (selececd)
            {
                view.BackgroundColor = this.TabFrame.BorderColor;
                view.TextColor = TextColor1;
            }
            else
            {
                view.BackgroundColor = Color.Transparent;
                view.TextColor = TextColor2;
            }
        }

        /// <summary>
        /// 选中效果
        /// </summary>
        public void Selected()
        {
            // Restyles every item so that only the CurrentItem, compared by reference, appears
            // selected.
            foreach (TabButtonItem item in Items)
            {
                if (item == CurrentItem)
                {
                    SetStyle(item, true);
                }
                else
                {
                    SetStyle(item, false);
                }
            }
        }
        public override string Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                // Null or empty values are ignored, so the control cannot be cleared through this
                // setter.
                if (value.IsNull())
                {
                    return;
                }
                // A repeat of the stored value, such as the one Click itself stores, only updates
                // the highlight the first time and never calls Click again.
                if (Value == value)
                {
                    if (!IsClicked)
                    {

                        var item = Items.Where(i => i.Value == value).One();
                        if (item != null)
                        {
                            IsClicked = true;
                            CurrentItem = item;
                            Selected();
                        }
                    }
                    return;
                }
                base.Value = value;
                var newItem = Items.Where(i => i.Value == value).One();
                if (newItem != null)
                {
                    // The label is not built yet, so the click is retried after 10 ms, giving
                    // AddItem a chance to run first.
                    if (newItem.View == null)
                    {
                        Common.Delay(() =>
                        {
                            Click(newItem);
                        }, 10);
                    }
                    else
                    {
                        Click(newItem);
                    }
                }
            }
        }

        /// <summary>
        /// 用于Query切换
        /// </summary>
        /// <param name="item"></param>
        private void Click(TabButtonItem item)
        {
            // Order matters: selection and stored value are set first, then the page model, list
            // settings and query fields are updated, and only after that do handlers, Command,
            // triggers and the message see the new state.
            try
            {
                if (item == null)
                {
                    return;
                }
                CurrentItem = item;
                Selected();

                base.Value = item.Value;
                if (!item.Api.IsNull())
                {
                    IModel model = Common.PageInfo.CurrentPage?.Content?.BindingContext as IModel;
                    model?.SetProperty("Api", item.Api);
                }
                // Finds the first Datas2 row whose "Value" equals the item's value and copies its
                // NextPage, ListType and Width into the current list page; a Width that does not
                // parse clears ItemWidth.
                if (Field?.Datas2.IsNull() == false)
                {
                    if (Common.PageInfo.CurrentPage is ObdeTec.Views.Api.ListPage p)
                    {
                        foreach (var d in Field.Datas2)
                        {
                            if (d.Get("Value") == item.Value)
                            {
                                p.Model.NextPage = d.Get("NextPage");
                                if (Enum.TryParse(d.Get("ListType"), out ListType lt))
                                {
                                    p.Model.ListType = lt;
                                }

                                double width = 0;
                                if (double.TryParse(d.Get("Width"), out width))
                                {
                                    p.Model.ItemWidth = width;
                                }
                                else
                                {
                                    p.Model.ItemWidth = null;
                                }
                                break;
                            }
                        }

                    }
                }
                //Query转换
                if (Field?.Parent != null && item.Query.IsJson())
                {
                    // A JSON query replaces the tab's own value: base.Value is cleared, so the
                    // message below carries a null Value, and each key is written as a hidden
                    // Query field on the parent.
                    base.Value = null;
                    Dictionary<string, string> q = item.Query.ToDictionary();
                    var queryData = Field.Parent.GetFormDatas(PageIDType.Query, false, false);
                    foreach (string key in q.Keys)
                    {
                        var fields = Field.Parent.Fields.GetOrNew(PageIDType.Query);
                        var qf = fields.Get2(key);
                        // Missing query fields are created hidden and given a text box control, so
                        // the key is included in later query data.
                        if (qf == null)
                        {
                            fields[key] = qf = Factory.CreateField();
                            qf.Field = key;
                            qf.IsVisible = false;
                        }
                        if (qf.Control == null)
                        {
                            qf.Control = new iTextBox(qf);
                        }
                        qf.DefaultType = DefaultType.Content;
                        // The query text is formatted against the query data read before this
                        // loop, so values written for earlier keys are not seen by later ones.
                        qf.Control.Value = qf.OriginalDefaultValue = q[key].SignParse(false).Format(queryData);
                    }
                }
                OnClicked?.Invoke(item.Value);
                Command?.Execute(item.Value);
                Field?.Triggers.RunTriggersAsync(TriggerType.Changed, CurrentData);
                // The message name is the field name plus "Changed", falling back to ControlName
                // when there is no field.
                MyMessagingCenter.Send((Field?.Field ?? ControlName) + "Changed", new MessagingCenterModel
                {
                    Value = Value,
                    Data = CurrentData
                });
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
        /// <summary>
        /// 加载数据
        /// </summary>
        /// <returns></returns>
        private async Task LoadDatas()
        {
            // With IsAllowBlank, a "全部" item with an empty value goes first and holds index 0.
            if (Field.IsAllowBlank)
            {
                Items.Add(new TabButtonItem()
                {
                    Value = string.Empty,
                    Text = "全部"
                });
            }

            // Field.Datas is used when present; otherwise the field builds its data. Each row's
            // ValueField and DisplayField become Value and Text, and its "query" entry becomes
            // Query.
            var datas = Field.Datas;
            if (datas.IsNull())
            {
                datas = await Field.CreateDatasAsync();
            }
            datas.Each(d =>
            {
                string value = d.Get(Field.ValueField);
                string text = d.Get(Field.DisplayField);
                Items.Add(new TabButtonItem()
                {
                    Value = value,
                    Text = text,
                    Query = d.Get("query")
                });
            });

            // The first item is clicked after 100 ms, giving the labels time to be created; with
            // no items Click receives null and returns.
            Common.Delay(() =>
            {
                Click(Items.One());
            }, 100);

            ReadCount();
            LoadDatased?.Invoke(this, new ValueEventArgs<int> { Value = Items.Count });
        }

        public void ReadCount()
        {
            // Runs only in count mode; each item's request is started without being awaited.
            if (IsCount)
            {
                foreach (TabButtonItem item in Items)
                {
                    item.ReadCount();
                }
            }
        }

        /// <summary>
        /// 加载XAML
        /// </summary>
        private void LoadXaml()
        {
            // Template, text colours and font size come from the shared control settings; the font
            // size is read only when no item template exists, since a template sets its own.
            Xaml = Common.ControlXaml.GetXaml("TabButtonItem");
            TextColor1 = Color.FromHex(Common.ControlXaml.GetColor("TabButtonTextColor1", "#FFFFFF"));
            TextColor2 = Color.FromHex(Common.ControlXaml.GetColor("TabButtonTextColor2", GlobalStyle.TextColor.ToHex()));
            if (Xaml.IsNull())
            {
                if (double.TryParse(Common.ControlXaml.GetSetting("TabButtonFontSize", "16"), out double fSize))
                {
                    FontSize = fSize;
                }
            }
            // A configured TabButton view replaces the content, and TabFrame and TabLayout are
            // then looked up by name inside it.
            var view = Common.ControlXaml.XamlView("TabButton");
            if (view != null)
            {
                this.Content = view;
                TabFrame = this.Content.FindByName<Frame>("TabFrame");
                TabLayout = this.Content.FindByName<FlexLayout>("TabLayout");
            }
        }

        protected override async void OnParentSet()
        {
            base.OnParentSet();
            // Waits 100 ms before applying TabHeight; values of zero or below, including the
            // default -1, leave the height unset.
            await Task.Delay(100);
            if (TabHeight > 0)
            {
                this.TabLayout.HeightRequest = TabHeight;
            }
        }
    }

    /// <summary>
    /// One tab: its value and text, optional query JSON and API name, and the label that shows it.
    /// </summary>
    public class TabButtonItem
    {
        public TabButton Parent;
        public Label View;
        public string OrgText;
        private string _Text;

        public string Value { get; set; }

        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
                // OrgText keeps the first text ever assigned, and later changes to Text leave it
                // as it is.
                if (OrgText == null) { OrgText = value; }
            }
        }

        public string Query { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Position in the owner's Items, so it shifts when earlier items are removed; -1 without a
        /// parent.
        /// </summary>
        public int Index { get { return Parent?.Items.IndexOf(this) ?? -1; } }

        public string Api { get; set; }

        /// <summary>
        /// Requests the parent page's query data with this tab's value under the field's name and
        /// "size" set to 1, then shows the result's count in the label.
        /// </summary>
        public async Task ReadCount()
        {
            var p = Parent.Field.Parent;
            var datas = p.GetFormDatas(PageIDType.Query, false, false);
            datas = new Dictionary<string, string>(datas)
            {
                [Parent.Field.Field] = Value,
                ["size"] = "1"
            };
            var ad = await A.Request.QueryDatasAsync(p, Parent.ParentIContentPage()?.PageID, datas);
            if (ad != null)
            {
                SetText(ad);
            }
        }

        public void SetText(ApiDatas ad, bool isUpdateText = true)
        {
            if (!isUpdateText)
            {
                return;
            }
            string txt;
            if (Parent.IsCount)
            {
                int c = ad.TotalElements;
                // The count is TotalElements unless the page size lies strictly between 1 and the
                // total: TotalElements 50 with PageSize 20 shows "Text-20", while PageSize 1 with
                // 7 elements shows "Text-7".
                if (ad.PageSize > 1 && ad.PageSize < ad.TotalElements)
                {
                    c = ad.PageSize;
                }
                txt = string.Format("{0}-{1}", Text, c);
            }
            else
            {
                txt = Text;
            }
            // Sets only the label; Text and OrgText keep the plain tab text, so each call builds
            // from the same base.
            View.Text = txt;
        }
    }

}
