// Stands in for Syncfusion's SfDatePicker and SfTimePicker: a header label over a Forms DatePicker or TimePicker.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Pickers
{
    public enum DateFormat { MM_dd_yyyy }

    public enum TimeFormat { hh_mm_tt, hh_mm_ss_tt, HH_mm, HH_mm_ss }

    public class SfDatePicker : ContentView
    {
        public static readonly BindableProperty DateProperty = BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(SfDatePicker), DateTime.Today, BindingMode.TwoWay);
        public DateTime Date { get => (DateTime)GetValue(DateProperty); set => SetValue(DateProperty, value); }

        readonly Label header = new Label { HorizontalTextAlignment = TextAlignment.Center };
        readonly DatePicker picker = new DatePicker();
        DateFormat format;

        public string HeaderText { get => header.Text; set => header.Text = value; }
        public Color HeaderBackgroundColor { get => header.BackgroundColor; set => header.BackgroundColor = value; }
        public Color HeaderTextColor { get => header.TextColor; set => header.TextColor = value; }
        /// <summary>
        /// DayHeaderText, MonthHeaderText and YearHeaderText are only stored, as the Forms
        /// DatePicker has no columns; Syncfusion's date picker can show them over its day, month
        /// and year columns.
        /// </summary>
        public string DayHeaderText { get; set; }
        public string MonthHeaderText { get; set; }
        public string YearHeaderText { get; set; }
        public DateFormat Format { get => format; set { format = value; picker.Format = value.ToString().Replace('_', '/'); } }

        public SfDatePicker()
        {
            picker.SetBinding(DatePicker.DateProperty, new Binding(nameof(Date), BindingMode.TwoWay, source: this));
            Content = new StackLayout { Children = { header, picker } };
        }
    }

    public class SfTimePicker : ContentView
    {
        public static readonly BindableProperty TimeProperty = BindableProperty.Create(nameof(Time), typeof(TimeSpan), typeof(SfTimePicker), TimeSpan.Zero, BindingMode.TwoWay);
        public TimeSpan Time { get => (TimeSpan)GetValue(TimeProperty); set => SetValue(TimeProperty, value); }

        readonly Label header = new Label { HorizontalTextAlignment = TextAlignment.Center };
        readonly TimePicker picker = new TimePicker();
        TimeFormat format;

        public string HeaderText { get => header.Text; set => header.Text = value; }
        public Color HeaderBackgroundColor { get => header.BackgroundColor; set => header.BackgroundColor = value; }
        public Color HeaderTextColor { get => header.TextColor; set => header.TextColor = value; }
        public string HourHeaderText { get; set; }
        public string MinutesHeaderText { get; set; }
        public string SecondsHeaderText { get; set; }
        public TimeFormat Format { get => format; set { format = value; picker.Format = value.ToString().Replace("_tt", " tt").Replace('_', ':'); } }

        public SfTimePicker()
        {
            picker.SetBinding(TimePicker.TimeProperty, new Binding(nameof(Time), BindingMode.TwoWay, source: this));
            Content = new StackLayout { Children = { header, picker } };
        }
    }
}
