/*
 * Lays out a row of ColumnCount tappable date cells in a grid, each built from an item template
 * and bound to a DateTabItemModel. The cell at SelectedIndex shows SelectedDate, and the others
 * show dates offset by their distance from it, so the selection stays in one fixed column while
 * the dates shift around it. Setting SelectedDate restyles and redates every cell and pushes the
 * formatted date into Maps, while Value exposes the same date as a UTC string. Cells are created
 * once, on the first parent set.
 */
using Newtonsoft.Json;
using ObdeTec.Content;
using WelretraCommon;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class DateTab : GridBase
    {
        /// <summary>
        /// Null until a date is assigned. The getter then falls back to A.Request.Now(false), and
        /// Init seeds a date only while this is still null.
        /// </summary>
        private DateTime? _SelectedDate;
        private bool _IsParentSeted;

        public List<DateTabItemModel> Items = new List<DateTabItemModel>();
        public string DateFormat { get; set; } = "yyyy/MM/dd";
        public Color ItemBackgroundColor { get; set; } = Color.FromHex("A9A6AB");
        public Color ItemBorderColor { get; set; }
        public Color ItemTextColor { get; set; } = GlobalStyle.TextColor;
        public Color SelectedBackgroundColor { get; set; } = GlobalStyle.MainColor;
        public Color SelectedBorderColor { get; set; }
        public Color SelectedTextColor { get; set; } = Color.White;
        public List<DataTemplate> ItemTemplates { get; set; } = new List<DataTemplate>();
        public ControlMapList Maps { get; private set; } = new ControlMapList();
        /// <summary>
        /// Column index that shows SelectedDate and gets the selected colors. With the defaults 3
        /// and 1, the cells show the day before, the day itself and the day after. If it lies
        /// outside 0 to ColumnCount-1, no cell is styled as selected.
        /// </summary>
        public int SelectedIndex { get; set; } = 1;
        public int ColumnCount { get; set; } = 3;
        public GridLength ColumnLength { get; set; } = GridLength.Auto;
        public bool IsShowDialog { get; set; } = false;

        public DateTime SelectedDate
        {
            get => _SelectedDate ?? A.Request.Now(false);
            set
            {
                _SelectedDate = value;
                foreach (var item in Items)
                    SetItem(item);

                // Value is read after _SelectedDate is stored, so the "date" entry carries the new
                // date as a UTC string, while the main map value uses DateFormat.
                Maps.SetMapValue(this, value.ToString(DateFormat), new Dictionary<string, string>() { { "date", Value } });
            }
        }

        public override string Value
        {
            get => SelectedDate.ToUtcString(false);
            set
            {
                // Strings that do not parse are ignored and leave the current selection unchanged.
                if (DateTime.TryParse(value, out var date))
                    SelectedDate = date;
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // This guard keeps a later parent change from adding a second set of columns.
            if (!_IsParentSeted)
            {
                _IsParentSeted = true;
                Init();
            }
        }

        private async void Init()
        {
            // Without templates, no cells are built and no default date is set.
            if (ItemTemplates.Count == 0)
                return;

            for (int i = 0; i < ColumnCount; i++)
                AddItem(i);

            // After the wait, the default is applied only if no date was assigned in the meantime,
            // for example through Value.
            await System.Threading.Tasks.Task.Delay(100);

            if (!_SelectedDate.HasValue)
                SelectedDate = A.Request.Now(false);
        }

        private void AddItem(int index)
        {
            var item = new DateTabItemModel(this) { Index = index };
            Items.Add(item);

            // Templates are matched to columns by index, and columns beyond the list reuse the
            // first template.
            var view = (ItemTemplates.Count > index ? ItemTemplates[index] : ItemTemplates[0]).CreateView();
            view.SetValue(Grid.ColumnProperty, index);
            ColumnDefinitions.Add(new ColumnDefinition() { Width = ColumnLength });
            view.BindingContext = item;
            view.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(Item_Tap), CommandParameter = item });
            Children.Add(view);
        }

        private void SetItem(DateTabItemModel item)
        {
            if (item.IsSelected)
            {
                item.BackgroundColor = SelectedBackgroundColor;
                item.BorderColor = SelectedBorderColor;
                item.TextColor = SelectedTextColor;
            }
            else
            {
                item.BackgroundColor = ItemBackgroundColor;
                item.BorderColor = ItemBorderColor;
                item.TextColor = ItemTextColor;
            }

            // Offset example: with SelectedIndex 1 and SelectedDate on day D, item 0 gets D-1 and
            // item 2 gets D+1.
            item.Date = SelectedDate.AddDays(item.Index - SelectedIndex);
            // Date's setter already raises Text, so only the colors are announced here.
            item.OnPropertyChanged(nameof(item.BackgroundColor), nameof(item.BorderColor), nameof(item.TextColor));
        }

        private void Item_Tap(object obj)
        {
            var item = obj as DateTabItemModel;

            // Tapping the selected column can open a date dialog seeded with Value. Tapping
            // another column makes its date the selection, which redates every cell so that date
            // moves into the SelectedIndex column. For example, tapping item 2 showing D+1 sets
            // SelectedDate to D+1, and the cells become D, D+1, D+2.
            if (item.IsSelected)
            {
                if (IsShowDialog)
                {
                    iDateField.ShowDialog(Navigation, date =>
                    {
                        SelectedDate = date;
                    }, null, Value);
                }
            }
            else
                SelectedDate = item.Date;
        }
    }

    public class DateTabItemModel : IModel
    {
        public DateTab Parent;
        public int Index;
        private DateTime _Date;

        /// <summary>
        /// Selection depends only on Index, not on the date shown, so the highlight never moves to
        /// another column.
        /// </summary>
        public bool IsSelected => Index == Parent.SelectedIndex;

        public DateTime Date
        {
            get => _Date;
            set
            {
                _Date = value;
                Text = Date.ToString(Parent.DateFormat);
                OnPropertyChanged(nameof(Text));
            }
        }

        public Color BackgroundColor { get; set; }
        public Color BorderColor { get; set; }
        public Color TextColor { get; set; }
        public string Text { get; set; }

        public DateTabItemModel(DateTab parent)
        {
            Parent = parent;
        }
    }
}
