/*
 * Builds the grid of cells for one list item from its row of string data. The constructor makes
 * the control its model's layout and loads the view, either from XAML settings or from compiled
 * XAML. When the binding context changes, the control picks a page setting from the first field if
 * it has none and attaches click handling to added children. SetItem walks the field headers and
 * skips those that are hidden or whose filter rejects the row. It formats each remaining value by
 * control type and default type, then adds an optional title cell and a value cell on a new grid
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObdeTec.Models;
using WelretraCommon;
using WelretraCommon.Essentials;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListLayout2 : IListLayout
    {
        public bool IsSample
        {
            set
            {
                // When the content's resources hold a DataTemplate under SimpleTemplate, it
                // becomes the item template, and a property change is raised so bindings pick it
                // up.
                if (Content?
                    .Resources.Get2("SimpleTemplate") is DataTemplate template)
                {
                    Model.ItemTemplate = template;
                    Model.OnPropertyChanged(nameof(Model.ItemTemplate));
                }
            }
        }
        [Obsolete]
        public SwipeItems LeftItems { get; set; }
        [Obsolete]
        public SwipeItems RightItems { get; set; }
        public Xamarin.Forms.DataTemplate LeftItemsTemplate { get; set; }
        public Xamarin.Forms.DataTemplate RightItemsTemplate { get; set; }
        public bool IsColumnSpan { get; set; } = true;
        private bool? isHideNullValue;
        private bool IsHideNullValue
        {
            get
            {
                // The first read takes the IsHideNullValue property from the page setting (default
                // true) and caches it in the nullable field. Later reads use the cache even if
                // PageSetting changes; only the setter replaces it.
                return isHideNullValue ?? (bool)(isHideNullValue = (PageSetting?.Properties).GetBool("IsHideNullValue", true));
            }
            set
            {
                isHideNullValue = value;
            }
        }
        public class ListLayout2ItemModel : ListLayoutItemModel
        {
            /// <summary>
            /// Each read creates new content from the layout's template; with no template, or
            /// content that is not SwipeItems, it returns an empty collection.
            /// </summary>
            public SwipeItems LeftItems => layout?.LeftItemsTemplate?.CreateContent() as SwipeItems ?? new SwipeItems();
            public SwipeItems RightItems => layout?.RightItemsTemplate?.CreateContent() as SwipeItems ?? new SwipeItems();
            private ListLayout2 layout => Parent.Layout as ListLayout2;

        }
        public ListLayout2()
        {
            Model.Layout = this;
            // When LoadXamlView returns false, the compiled XAML is loaded instead.
            if (!XamlSettingsExtend.LoadXamlView(this))
                InitializeComponent();
        }
        public override ListLayoutItemModel CreateItem(Dictionary<string, string> data = null)
        {
            // Returns the derived model so items can build swipe items from this layout's
            // templates.
            return new ListLayout2ItemModel
            {
                Data = data
            };
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // The content binds to the shared Model rather than to the inherited binding context.
            Content.BindingContext = Model;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (PageSetting == null)
                PageSetting = Fields.FirstOrDefault()?.PageSetting;

            if (Content != null)
            {
                // Detaching first means repeated context changes never attach the handler twice;
                // it is reattached only while an item template exists.
                Content.ChildAdded -= ItemAdded;
                if (ItemTemplate != null)
                    Content.ChildAdded += ItemAdded;
            }
        }

        private void ItemAdded(object sender, ElementEventArgs e)
        {
            // Wires the item's click command only for children bound to an item model not already
            // marked IsCallClicked.
            if (e.Element is View v && v.BindingContext is ListLayoutItemModel m && !m.IsCallClicked)
                v.Clicked(m.ClickCommand);
        }

        public override async Task SetItem(ListLayoutItemModel item)
        {
            try
            {
                // Cells are rebuilt on every call, but row definitions are created only when
                // missing, so later calls reuse the existing rows and add none.
                item.Cells.Clear();
                var data = item.Data;
                var createRowDefinitions = false;
                if (item.RowDefinitions == null)
                {
                    item.RowDefinitions = new RowDefinitionCollection();
                    createRowDefinitions = true;
                }
                var row = 0;
                // Explicit Fields take precedence over the page setting's fields; when neither
                // yields headers, the item is left with no cells.
                var headers = Fields.Count > 0 ? Fields : PageSetting?.Fields.Values.ToList();
                if (headers.IsNull())
                    return;
                foreach (var header in headers)
                {
                    if (!header.IsVisible && !header.IsShowGrid)
                        continue;
                    if (!header.Filter.IsNull())
                    {
                        var b = true;
                        // The filter is packed to JSON, filled from the row's data and read as
                        // key/value pairs, and every key must match. A list value needs the row's
                        // value to be one of its entries; otherwise the strings must be equal. For
                        // example, {"status":["A","B"]} keeps a row with status B and skips one
                        // with status C.
                        var filter = header.Filter.PackJson().Format(data).ToDictionary();
                        if (filter != null)
                            foreach (var k in filter.Keys)
                            {
                                var v = filter[k];
                                if (v.IsList())
                                {
                                    if (!v.DeserializeObject<List<string>>().Contains(data.Get(k, emptyValue: false)))
                                        b = false;
                                }
                                else if (data.Get(k, emptyValue: false) != v)
                                    b = false;
                            }
                        if (!b)
                            continue;
                    }
                    var value = data.Get(header.Field, emptyValue: false);
                    string text = null;
                    switch (header.ControlType)
                    {
                        case ControlType.DateField:
                            if (DateTime.TryParse(value, out DateTime d))
                                text = d.ToString(header.Format.Default("yyyy/MM/dd"));
                            break;
                        case ControlType.DateText:
                        case ControlType.DateTime:
                            if (DateTime.TryParse(value, out DateTime d2))
                                text = d2.ToString(header.Format.Default("yyyy/MM/dd HH:mm"));
                            break;
                        case ControlType.DateField2:
                            if (DateTime.TryParse(value, out DateTime d3))
                            {
                                // The year is shifted back by 1911, and the first character of the
                                // formatted text is dropped. For example, 2023/05/01 becomes
                                // 0112/05/01, then 112/05/01.
                                var d4 = d3.AddYears(-1911);
                                text = d4.ToString(header.Format.Default("yyyy/MM/dd")).Substring(1);

                            }
                            break;
                        case ControlType.ComboBox:
                        case ControlType.Selector:
                            // Selector fields show the companion field whose key ends in _text,
                            // not the raw value.
                            text = data.Get(header.Field + "_text", emptyValue: false);
                            break;
                        case ControlType.Image:
                            // Inside the loop, continue skips the whole header: images with no
                            // value are skipped, and Special headers are always skipped.
                            if (value.IsNull())
                                continue;
                            break;
                        case ControlType.Special:
                            continue;
                        default:
                            break;
                    }
                    switch (header.DefaultType)
                    {
                        case DefaultType.Api:
                        case DefaultType.JavaScript:
                            // Api and JavaScript defaults replace any text computed above;
                            // otherwise the format template fills text only when it is still
                            // empty.
                            text = await header.GetDefaultValueAsync(data);
                            break;
                        default:
                            if (text.IsNull() && !header.Format.IsNull())
                                text = header.FormatParse.Format(data);
                            break;
                    }
                    // With hiding on, a header with no text, no value and no data template
                    // produces no row.
                    if (IsHideNullValue && text.IsNull() && value.IsNull() && header.DataTemplate == null)
                        continue;
                    // A row definition is added only while the item's rows are first being built.
                    if (createRowDefinitions)
                        item.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    // The title cell sits in column 0 of the same row; the value cell moves to
                    // column 1 whenever the name is visible, even when IsShowTag suppresses the
                    // title.
                    if (header.IsNameVisible && !header.IsShowTag)
                        item.Cells.Add(new ListLayoutCellModel()
                        {
                            Parent = item,
                            Field = header,
                            Text = header.Name,
                            Value = value,
                            Row = row,
                            TextColor = (Color)header.GetColor(0, Color.Default),
                            FontSize = header.FontSize,
                            Data = data,
                            IsTitle = true,
                        });
                    var c = new ListLayoutCellModel()
                    {
                        Parent = item,
                        Field = header,
                        Text = text ?? value,
                        Value = value,
                        Row = row,
                        TextColor = (Color)header.GetColor(1, Color.Default, value),
                        FontSize = header.FontSize,
                        Column = header.IsNameVisible ? 1 : 0,
                        Data = data,
                    };
                    if (IsColumnSpan)
                    {
                        c.ColumnSpan = header.ColSpan;
                    }
                    item.Cells.Add(c);
                    row++;
                }
                // A lone row gets star height so it fills the available space.
                if (item.RowDefinitions.Count == 1)
                    item.RowDefinitions[0].Height = GridLength.Star;
            }
            catch (Exception e)
            {
                // Errors are logged, and cells added before the failure stay on the item.
                Common.WriteError(e);
            }
        }
    }
}
