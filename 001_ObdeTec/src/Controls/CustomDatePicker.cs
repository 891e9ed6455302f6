/*
 * A two-column month and year picker built on the Syncfusion SfPicker. The constructor fills Month
 * with three-letter month names from the current culture and Year with 1990 to 2049, then hands
 * both to the picker through DateSource. Setting Date turns it into a [month text, year text] pair
 * for SelectedItem. A user's selection comes back through SelectionChanged into UpdateDays, which
 * stores the first day of the chosen month.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class CustomDatePicker : Syncfusion.SfPicker.XForms.SfPicker
    {
        /// <summary>
        /// Key is the month name cut to three characters and value is the full name, or the name
        /// itself when it is three characters or shorter.
        /// </summary>
        internal Dictionary<string, string> Months { get; set; }

        public ObservableCollection<Object> DateSource { get; set; }

        internal ObservableCollection<Object> Day { get; set; }

        internal ObservableCollection<Object> Month { get; set; }

        internal ObservableCollection<Object> Year { get; set; }

        public ObservableCollection<string> Headers { get; set; }

        /// <summary>
        /// The month text must be built the same way as in PopulateDateCollection so that it
        /// matches an item in the Month column, e.g. March in English gives "Mar", and with 2024
        /// the selection is ["Mar", "2024"].
        /// </summary>
        public DateTime Date {
            get { return _Date; } 
            set
            {
                _Date = value;
                ObservableCollection<object> columns = new ObservableCollection<object>();
                var mon = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(value.Date.Month);
                columns.Add(mon.Length > 3 ? mon.Substring(0, 3) : mon);
                columns.Add(value.Date.Year.ToString());
                SelectedItem = columns;
            }  
        }

        DateTime _Date;

        public CustomDatePicker()
        {
            Months = new Dictionary<string, string>();
            DateSource = new ObservableCollection<object>();
            Day = new ObservableCollection<object>();
            Month = new ObservableCollection<object>();
            Year = new ObservableCollection<object>();
            Headers = new ObservableCollection<string> { "月", "年" };
            HeaderText = "請選擇";
            PopulateDateCollection();
            ItemsSource = DateSource;
            ColumnHeaderText = Headers;
            SelectionChanged += CustomDatePicker_SelectionChanged;
            ShowFooter = false;
            ShowHeader = true;
            ShowColumnHeader = true;
        }

        private void CustomDatePicker_SelectionChanged(object sender, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
        {
            UpdateDays(DateSource, e);
        }

        public void UpdateDays(ObservableCollection<object> Date, Syncfusion.SfPicker.XForms.SelectionChangedEventArgs e)
        {
            Common.MainInvoke(() =>
            {
                // Column 0 holds the month text, and its position in Month (0 to 11) plus one
                // gives the month number, e.g. "Mar" at index 2 gives 3.
                var month = Month.IndexOf((e.NewValue as System.Collections.IList)[0].ToString()) + 1;
                var year = int.Parse((e.NewValue as System.Collections.IList)[1].ToString());
                // Assigning the backing field rather than Date keeps the setter from assigning
                // SelectedItem again while a selection change is being handled.
                _Date = new DateTime(year, month, 1);
            }, "UpdateDays");
        }

        private void PopulateDateCollection()
        {
            for (int i = 1; i < 13; i++)
            {

                var mon = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(i);

                if (mon.Length > 3)
                {
                    // If two month names share their first three letters, Months keeps the first,
                    // while Month still gets both entries.
                    if (!Months.ContainsKey(mon.Substring(0, 3)))
                    {
                        Months.Add(mon.Substring(0, 3), mon);
                    }
                    Month.Add(mon.Substring(0, 3));
                }
                else
                {
                    Months.Add(mon, mon);
                    Month.Add(mon);
                }


            }

            // The upper bound is exclusive, so the years run from 1990 through 2049.
            for (int i = 1990; i < 2050; i++)
            {
                Year.Add(i.ToString());
            }

            // Months must come first and years second, to match the Headers order and the [0] and
            // [1] reads in UpdateDays.
            DateSource.Add(Month);
            DateSource.Add(Year);

        }
    }
}
