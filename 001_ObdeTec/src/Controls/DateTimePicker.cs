/*
 * A Syncfusion picker that selects a year, a month, or a year and a month, depending on DateType.
 * When it gets a parent, it fills the column lists, sets the column headers, hooks selection
 * changes and applies the stored date. Date converts between a DateTime and the selected strings,
 * one per column with year before month, and the day is always 1.
 */
using WelretraCommon;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class DateTimePicker : Syncfusion.SfPicker.XForms.SfPicker
    {
        private DateTime _Date;
        public ObservableCollection<object> Items { get; set; } = new ObservableCollection<object>();
        public ObservableCollection<string> Headers { get; set; }
        public DateType DateType { get; set; }
        internal ObservableCollection<object> Month { get; set; } = new ObservableCollection<object>();
        internal ObservableCollection<object> Year { get; set; } = new ObservableCollection<object>();

        public DateTimePicker()
        {
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // The columns must exist before the date is applied, because the Date setter returns
            // early while Items is empty.
            PopulateDateCollection();
            ItemsSource = Items;

            SelectionChanged += DatePicker_SelectionChanged;

            switch (DateType)
            {
                case DateType.Year:
                    Headers = new ObservableCollection<string>() { "年" };
                    break;
                case DateType.Month:
                    Headers = new ObservableCollection<string>() { "月" };
                    break;
                case DateType.YearMonth:
                    Headers = new ObservableCollection<string>() { "年", "月" };
                    break;
            }

            HeaderText = "請選擇";
            ColumnHeaderText = Headers;
            ShowHeader = true;
            ShowColumnHeader = true;

            // A date set before this point was only stored in _Date. It is applied now, or
            // A.Request.Now(false) is used when none was set.
            Date = _Date == DateTime.MinValue ? A.Request.Now(false) : _Date;
        }

        public DateTime Date
        {
            get
            {
                // Parts that the DateType has no column for, or that fail to parse, stay 1. For
                // example, Month mode with ["07"] gives year 1, month 7, day 1. SelectedItem must
                // be a list with one entry per column.
                int year = 1;
                int month = 1;
                var list = SelectedItem as System.Collections.IList;
                switch (DateType)
                {
                    case DateType.Year:
                        int.TryParse(list[0].ToString(), out year);
                        break;
                    case DateType.Month:
                        int.TryParse(list[0].ToString(), out month);
                        break;
                    case DateType.YearMonth:
                        int.TryParse(list[0].ToString(), out year);
                        int.TryParse(list[1].ToString(), out month);
                        break;
                }
                // Reading the date also overwrites _Date with the rebuilt value.
                return _Date = new DateTime(year, month, 1);
            }
            set
            {
                _Date = value;

                if (Items.Count == 0)
                    return;

                var param = new ObservableCollection<object>();

                switch (DateType)
                {
                    case DateType.Year:
                        param.Add(value.Year.ToString());
                        break;
                    case DateType.Month:
                        // Months are zero-padded to match the Month column strings, so 7 becomes
                        // "07" and can be found among the items.
                        param.Add(value.Month.ToString().PadLeft(2, '0'));
                        break;
                    case DateType.YearMonth:
                        param.Add(value.Year.ToString());
                        param.Add(value.Month.ToString().PadLeft(2, '0'));
                        break;
                }

                // Assigned as a whole list, with one entry per column in the same order as Items.
                SelectedItem = param;
            }
        }

        private void DatePicker_SelectionChanged(object sender, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
        {
            UpdateDays(Items, e);
        }

        public void UpdateDays(ObservableCollection<object> Date, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
        {
            // Only non-empty selections are copied. The copy is assigned as a new collection on
            // the main thread through Common.MainInvoke.
            if ((e.NewValue as System.Collections.IList)?.Count > 0)
                Common.MainInvoke(() =>
                {
                    var param = new ObservableCollection<object>();
                    foreach (var item in e.NewValue as System.Collections.IList)
                    {
                        param.Add(item);
                    }

                    SelectedItem = param;
                });
        }

        private void PopulateDateCollection()
        {
            // Both upper bounds are exclusive, so months run from "01" to "12" and years from 1990
            // to 2049. A Date whose year falls outside that range has no matching item.
            for (int i = 1; i < 13; ++i)
                Month.Add(i.ToString().PadLeft(2, '0'));

            for (int i = 1990; i < 2050; ++i)
                Year.Add(i.ToString());

            // This column order, year before month, must match the index order used by the Date
            // getter and setter.
            switch (DateType)
            {
                case DateType.Year:
                    Items.Add(Year);
                    break;
                case DateType.Month:
                    Items.Add(Month);
                    break;
                case DateType.YearMonth:
                    Items.Add(Year);
                    Items.Add(Month);
                    break;
            }
        }
    }
}
