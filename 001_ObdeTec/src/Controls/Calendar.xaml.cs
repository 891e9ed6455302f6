/*
 * Renders a month as a grid of day cells and fills them with records fetched from an API. When the
 * control gets a parent, Init binds the XAML content to a CalendarModel, and ListDays rebuilds the
 * cells for the month of CurrentDate, pads the grid with empty cells, then may call LoadDatas.
 * LoadDatas queries the API with the Data dictionary, which always carries the current date under
 * DateFieldName. It clears the previous per-day results and hands the response to BindDatas, which
 * groups records by the day in DateField and attaches each group to its cell. PreMonth and
 * NextMonth shift CurrentDate, rebuild the grid, and then notify listeners.
 */
using ObdeTec.Models;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Calendar : IContentView, IApiSetting
    {
        /// <summary>
        /// Raised by PreMonth and NextMonth only after the grid for the new month has been rebuilt.
        /// </summary>
        public event EventHandler ChangeMonthed;
        public static readonly BindableProperty CurrentDateStringProperty = Common.BindableProperty(nameof(CurrentDateString), typeof(string), typeof(Calendar), false, null, BindingMode.TwoWay);

        /// <summary>
        /// The getter always returns null. The setter updates both CurrentDate and Model.Date,
        /// ignores unparseable text, and does not rebuild the grid until ListDays runs.
        /// </summary>
        public string CurrentDateString 
        {
            get => null; 
            set
            {
                if (DateTime.TryParse(value, out DateTime temp))
                {
                    CurrentDate = temp;
                    Model.Date = temp;
                }
            }
        }




        public static readonly BindableProperty DateFieldProperty = Common.BindableProperty(nameof(DateField), typeof(string), typeof(Calendar), false, null, BindingMode.TwoWay);

        public bool IsAllowChangeMonth
        {
            get => Model.IsAllowChangeMonth;
            set => Model.SetPropertyMember(value);
        }
        public bool IsShowDateSelected { get; set; }
        public bool IsShowItems { get; set; }
        public bool IsAutoLoad { get; set; } = true;
        public bool IsAllDate { get; set; } = false;
        public Color DayColor { get; set; } = GlobalStyle.MainColor;
        public Color DayTextColor { get; set; } = GlobalStyle.TextColor;
        public Color DaySelectedColor { get; set; }
        public Color DaySelectedTextColor { get; set; }
        public DataTemplate TopTemplate { set
            {
                Model.TopContent = value.CreateView();
                Model.OnPropertyChanged("TopContent");
            }
        }
        public DataTemplate BottomTemplate
        {
            set
            {
                Model.BottomContent = value.CreateView();
                Model.OnPropertyChanged("BottomContent");
            }
        }
        public DataTemplate DetailTemplate { get; set; }
        public DataTemplate DayTemplate { get; set; }
        public DataTemplate DaySelectedTemplate { get; set; }
        public DataTemplate DayItemTemplate { get; set; }
        public ApiCommand SelectedCommand { get; set; }
        public ApiCommand UnSelectedCommand { get; set; }
        private string _Api;
        /// <summary>
        /// An explicitly set value wins; otherwise the ApiBuilder's Api is used, and the result is
        /// null when neither is present.
        /// </summary>
        public string Api { get => _Api ?? ApiBuilder?.Api; set => _Api = value; }
        public ApiBuilder ApiBuilder { get; set; }
        public string DateField { get; set; }
        private Dictionary<string, string> _Data;
        public Dictionary<string, string> Data 
        {
            get 
            {
                // Without local data this clones the parent page's data; with local data it blends
                // in the parent page's data.
                var data = _Data == null ? AppExtend.ParentContentPageData(this).Clone() ?? new Dictionary<string, string>() : _Data.Blend(AppExtend.ParentContentPageData(this));
                // The current month's date is written into both the request dictionary and the
                // parent page data, so the API query and the page agree on the shown month.
                data[DateFieldName] = CurrentDate.ToUtcString();
                AppExtend.ParentContentPageData(this)?.Set(DateFieldName, CurrentDate.ToUtcString());
                return data;
            }
            set 
            {
                _Data = value;
                // Replacing the data immediately reloads the records.
                LoadDatas();
            }
        }
        public List<Dictionary<string, string>> Datas 
        { 
            get 
            {
                var datas = new List<Dictionary<string, string>>();
                // Flattens the records of every cell into one list, in cell order.
                foreach (var item in Model.Items)
                {
                    if (!item.Datas.IsNull()) foreach (var data in item.Datas)
                    {
                        // Each record is copied, so adding the "day" key does not change the
                        // dictionary stored on the cell.
                        var newData = new Dictionary<string, string>(data);
                        newData["day"] = item.DayText;
                        datas.Add(newData);
                    }
                }
                return datas;
            }
            set 
            {
                BindDatas(value);
            }
        }
        public CalendarItemModel CurrentItem;
        public CalendarModel Model { get; set; } = new CalendarModel();
        public DateTime CurrentDate { get; set; } = A.Request.Now().StartDay();
        public string DateFieldName { get; set; } = "calendarDate";
        /// <summary>
        /// Default palette of ten colours; ItemColors reads and writes it as one comma-separated
        /// string.
        /// </summary>
        public string[] Colors = new string[] { "#6ea73d", "#01887c", "#1a76d2", "#f57c01", "#dd4fbe", "#33691e", "#673bb7", "#64b5f7", "#b71c1c", "#939393" };
        public string ItemColors
        {
            get => string.Join(",", Colors);
            set
            {
                // Splits on commas only, so spaces around entries stay part of each colour string.
                Colors = value.Split(',');
            }
        }

        public Navigation ItemNavigation { get; set; }
        public CalendarDayMode DayMode { get; set; }
        public int MaxItemLength { get; set; } = 8;
        public int MaxSelete { get; set; } = int.MaxValue;
        public Command ChangeMonthCommand { get; set; }
        public Command DayClickCommand { get; set; }
        public Calendar()
        {
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Init runs on every parent change, so re-parenting rebuilds the grid.
            Init();
        }
        private void Init()
        {
            if (!this.LoadXamlView()) InitializeComponent();
            Model.Parent = this;
            Content.BindingContext = Model;
            ListDays();
        }
        /// <summary>
        /// As async void, this returns to the caller at the first await, so callers cannot wait for
        /// it; work that must follow the rebuild goes in the after callback.
        /// </summary>
        public async void ListDays(bool loadData = false, Action after = null)
        {
            await Task.Delay(10);
            AppExtend.ParentContentPageData(this)?.Set(DateFieldName, CurrentDate.ToUtcString());
            Maps.SetMapValue(this, CurrentDate.ToUtcString(), new Dictionary<string, string> { { DateFieldName, CurrentDate.ToUtcString() } });
            // Old cells are cleared first, so the grid never mixes two months.
            Model.Items.Clear();
            int month = CurrentDate.Month;
            var date = new DateTime(CurrentDate.Year, CurrentDate.Month, 1);
            Model.Date = CurrentDate;
            int row = 0;
            // After the loop, column holds the last day's column; trailing blanks fill the columns
            // after it in the final row. When the month ends on Saturday, row has already advanced
            // and no blanks are added.
            int column = 0;
            // fc keeps the first day's column and then drives the leading blank cells, one for
            // each column from fc-1 down to 0. For example, a month starting on Wednesday (3) gets
            // blanks in columns 2, 1 and 0.
            int? fc = null;
            while (month == date.Month)
            {
                // Columns follow DayOfWeek, so Sunday is 0 and Saturday is 6.
                column = (int)date.DayOfWeek;
                fc ??= column;
                var item = new CalendarItemModel(Model) { Date = date, Day = date.Day, Row = row, Column = column };
                // With IsAllDate, days that pass the DayMode filter are shown even before any
                // records arrive.
                if (IsAllDate && CheckDayMode(date)) item.ShowDay();
                Model.Items.Add(item);
                date = date.AddDays(1);
                // A Saturday cell ends its row. If day 4 is a Saturday, it sits at row 0, column
                // 6, and day 5 starts row 1 at column 0.
                if (column == 6) row++;
            }
            while (fc-- > 0) Model.Items.Add(new CalendarItemModel(Model) { Column = fc.Value });
            while (++column <= 6) Model.Items.Add(new CalendarItemModel(Model) { Row = row, Column = column });
            // The non-short-circuit OR loads when IsAutoLoad is set or the caller asks; month
            // changes pass false, so IsAutoLoad alone decides.
            if(IsAutoLoad | loadData) LoadDatas();
            after?.Invoke();
        }
        public async void LoadDatas()
        {
            try
            {
                // Skips the request when no API or DateField is set; the finally block still runs
                // CloseProgress on this path.
                if (ApiSettingExtend.IsApiNull(this) || DateField.IsNull()) return;
                MessageBox.OpenProgress();
                var datas = await this.GetListAsync(Data);
                // Previous results are cleared before binding, so days missing from the new
                // response lose their old marks.
                Model.Items.Each(i => 
                {
                    i.IsMoreItems = false;
                    i.OnPropertyChanged("IsMoreItems");
                    i.SetDay(false);
                    i.Datas?.Clear();
                });
                Model.DayCount = 0;
                Model.OnPropertyChanged("DayCountText");
                BindDatas(datas);
                MyTriggers.RunTriggersAsync(TriggerType.AfterApiLoad);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers get no signal that the load
                // failed.
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress();
            }
        }
        public void BindDatas(List<Dictionary<string, string>> datas)
        {
            if (datas.IsNull()) return;
            Dictionary<DateTime, List<Dictionary<string, string>>> mapDatas = new Dictionary<DateTime, List<Dictionary<string, string>>>();
            
            foreach (var data in datas)
            {
                // Records whose DateField does not parse are dropped; the time of day is
                // discarded, so every record falls under midnight of its day.
                if (DateTime.TryParse(data.Get(DateField), out DateTime date))
                {
                    var key = new DateTime(date.Year, date.Month, date.Day);
                    mapDatas.GetOrNew(key).Add(data);
                }
            }
            int month = CurrentDate.Month;
            var date2 = new DateTime(CurrentDate.Year, CurrentDate.Month, 1);
            Model.DayCount = 0;
            // Only days of the shown month are visited, so returned records for other months are
            // ignored.
            while (month == date2.Month)
            {
                var list = mapDatas.Get2(date2);
                if (list != null)
                {
                    var item = Model.Items.Where(i => i.Date == date2).FirstOrDefault();                    
                    item?.SetDay(true, list);
                    // The ItemReady trigger runs for every day with records, even when no cell
                    // matched and item is null.
                    MyTriggers.RunTriggersAsync(TriggerType.ItemReady, item, list);
                }
                date2 = date2.AddDays(1);
            }
            Model.OnPropertyChanged("DayCountText");
        }
        public void PreMonth()
        {
            if (!IsAllowChangeMonth) return;
            // AddMonths clamps the day, so the 31st moves to the last day of a shorter month.
            CurrentDate = CurrentDate.AddMonths(-1);
            ListDays(false, () => {
                ChangeMonthed?.Invoke(this, EventArgs.Empty);
                ChangeMonthCommand?.Execute(this);
            });
        }
        public void NextMonth()
        {
            if (!IsAllowChangeMonth) return;
            CurrentDate = CurrentDate.AddMonths(1);
            ListDays(false, () => {
                ChangeMonthed?.Invoke(this, EventArgs.Empty);
                ChangeMonthCommand?.Execute(this);
            });
        }
        public void SetItem(int day, string name, object value)
        {
            // Targets the first cell whose Day matches; an unknown day leaves the grid unchanged.
            var item = Model.Items.Where(i => i.Day == day).FirstOrDefault();
            if (item == null) return;
            item.SetProperty(name, value);
        }
        /// <summary>
        /// The comparison uses the start of today, and grid dates are midnight, so today equals
        /// now. After excludes today, AfterAndToday includes it, and All or any other value accepts
        /// every date.
        /// </summary>
        private bool CheckDayMode(DateTime date)
        {
            var now = A.Request.Now().StartDay();
            switch (DayMode)
            {
                case CalendarDayMode.After: return date > now;
                case CalendarDayMode.AfterAndToday: return date >= now;
                case CalendarDayMode.Before: return date < now;
                case CalendarDayMode.BeforeAndToday: return date <= now;
                case CalendarDayMode.All:
                default:return true;
            }
        }
        public static readonly BindableProperty DatasProperty = Common.BindableProperty(nameof(Datas), typeof(List<Dictionary<string, string>>), typeof(Calendar), false, null, BindingMode.TwoWay);
        public static readonly BindableProperty ChangeMonthCommandProperty = Common.BindableProperty(nameof(ChangeMonthCommand), typeof(Command), typeof(Calendar), false, null, BindingMode.TwoWay);
        public static readonly BindableProperty DayClickCommandProperty = Common.BindableProperty(nameof(DayClickCommand), typeof(Command), typeof(Calendar), false, null, BindingMode.TwoWay);
        public void Refresh()
        {
            // Reloads records for the shown month without rebuilding the cells.
            LoadDatas();
        }
    }
}
