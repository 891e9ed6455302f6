/*
 * Builds a three-column year, month and day picker on top of CollectionPicker, starting at the
 * current date.
 */
using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class DatePicker : CollectionPicker
    {
        public DatePicker()
        {
            SetDate(DateTime.Now);
        }

        /// <summary>
        /// Each call replaces the columns in Items with three new ones.
        /// </summary>
        public void SetDate(DateTime date)
        {
            Items.Clear();
            var y = new CollectionPicker.PickerItem { Text = "年" };
            Items.Add(y);
            // Years run from 1960 to ten years past the given year; a year before 1960 leaves this
            // column with no selected cell.
            for (int i = 1960; i <= date.Year + 10; i++)
            {
                var x = new CollectionPicker.PickerCell { Value = i.ToString(), Name = i.ToString() };
                y.Cells.Add(x);
                if (i == date.Year)
                {
                    y.SelectedCell = x;
                }
            }
            var m = new CollectionPicker.PickerItem { Text = "月" };
            Items.Add(m);
            for (int i = 1; i <= 12; i++)
            {
                // Value stays unpadded while Name is zero-padded, so month 3 has Value 3 and Name
                // 03.
                var x = new CollectionPicker.PickerCell { Value = i.ToString(), Name = i.ToString().PadLeft(2, '0') };
                m.Cells.Add(x);
                if (i == date.Month)
                {
                    m.SelectedCell = x;
                }
            }
            int days;
            // Moves to the first of the month, forward one month, then back one day, which lands
            // on the month's last day: February in a leap year gives 29 days and April gives 30.
            var temp = date.AddDays(1 - date.Day);
            temp = temp.AddMonths(1);
            temp = temp.AddDays(-1);
            days = temp.Day;
            var d = new CollectionPicker.PickerItem { Text = "日" };
            Items.Add(d);
            for (int i = 1; i <= days; i++)
            {
                var x = new CollectionPicker.PickerCell { Value = i.ToString(), Name = i.ToString().PadLeft(2, '0') };
                d.Cells.Add(x);
                if (i == date.Day)
                {
                    d.SelectedCell = x;
                }
            }
        }
    }
}
