/*
 * A popup lets the user pick a date and a time, held apart in a private model that is also the
 * page's BindingContext. Date joins or splits these two parts, and Value does the same through
 * string conversion. Submit reads the joined value, raises OnSubmit with its string and DateTime
 * forms, then closes; the model's commands call back into the popup.
 */
using System;
using ObdeTec.Interface;
using WelretraCommon;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Content
{
    /// <summary>
    /// 日期時間選擇
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateTimePopup : PopupBase
    {
        DateTimePopupModel Model;
        public DateTimePopup()
        {
            // InitializeComponent runs only when LoadXamlView returns false.
            if (!XamlSettingsExtend.LoadXamlView(this))
            {
                InitializeComponent();
            }
            // The model keeps this popup so its Submit and Cancel commands can call back into it.
            BindingContext = Model = new DateTimePopupModel(this);
        }
        public DateTime Date
        {
            get
            {
                // Only hours and minutes of Time are added, so any seconds in Time are ignored.
                TimeSpan time = Model.Time;
                var date = Model.Date.AddHours(time.Hours);
                return date.AddMinutes(time.Minutes);
            }
            set
            {
                var dt = value;
                // A value at 14:37:52 becomes a midnight Date and a Time of 14:37:00, so seconds
                // are dropped.
                Model.Date = new DateTime(dt.Year, dt.Month, dt.Day);
                Model.Time = new TimeSpan(dt.Hour, dt.Minute, 0);
            }
        }
        public string Value
        {
            get
            {
                return Date.ToUtcString();
            }
            set
            {
                // A null conversion result falls back to Request.Now().
                var dt = value.ToDateTime() ?? Request.Now();
                Date = dt;
            }
        }
        public event EventHandler<ValueEventArgs> OnSubmit;
        public void Submit()
        {
            // Read once so the event's string and object forms describe the same moment.
            var date = Date;
            OnSubmit?.Invoke(this, new ValueEventArgs()
            {
                Value = date.ToUtcString(),
                ValueObj = date,
            });
            Close();
        }
        private class DateTimePopupModel : IModelBase
        {
            DateTimePopup Dt;
            public DateTimePopupModel(DateTimePopup dt)
            {
                Dt = dt;
            }
            public Command Submit
            {
                get => new Command(Dt.Submit);
            }
            public Command Cancel
            {
                get => new Command(Dt.Close);
            }
            DateTime _Date;
            public DateTime Date
            {
                get => _Date; set
                {
                    // Setting an equal value raises no change notification.
                    if (Date != value)
                    {
                        _Date = value;
                        OnPropertyChanged(nameof(Date));
                    }
                }
            }
            TimeSpan _Time;
            public TimeSpan Time { get => _Time; set
                {
                    if (Time != value)
                    {
                        _Time = value;
                        OnPropertyChanged(nameof(Time));
                    }
                }
            }
        }
    }
}
