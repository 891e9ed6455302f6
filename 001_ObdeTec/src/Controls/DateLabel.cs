/*
 * Shows a DateTime as text on a Label, either as a fixed value, as a weekday name, or refreshed
 * once per second. It can also copy the date and time into other controls on the same page. The
 * time comes from the local clock, or through A.Request.Now when IsNetDate is set. OnParentSet
 * fetches it off the main thread, and in Interval mode SetInterval then moves it forward in a loop
 * that page Appearing and Disappearing restart and stop through the shared IsRun flag. Each
 * refresh ends in SetText, which formats the label and pushes values to the controls named by
 * DayField and TimeField.
 */
using WelretraCommon;
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 日期控件
    /// </summary>
    public class DateLabel : Label, IControl
    {
        /// <summary>
        /// Backing store for Mode; writing it directly skips the timer setup and text refresh that
        /// the Mode setter performs.
        /// </summary>
        DateLabelMode _Mode;
        public enum DateLabelMode
        {
            /// <summary>
            /// 文本
            /// </summary>
            Noraml,
            /// <summary>
            /// 按固定时间间隔变更
            /// </summary>
            Interval,
            /// <summary>
            /// Shows the current culture's full day name instead of using Format.
            /// </summary>
            DayOfWeek
        }

        /// <summary>
        /// 字段设定
        /// </summary>
        public FieldSettings Field { get; set; }

        /// <summary>
        /// 從繫結的來源取得值
        /// </summary>
        public void SetBindingValue(string field = null)
        {
            this.SetBindingValue(ValueProperty, field);
        }

        private static void ValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Compares object references, so equal strings held in different instances still get
            // through.
            if (oldValue == newValue)
                return;

            bindable.SetProperty("Value", newValue);
        }

        /// <summary>
        /// 值
        /// </summary>
        public string Value
        {
            get
            {
                // With IsNetDate set, each read of Value first refreshes Date from Now, so every
                // read can query the time source again.
                if (IsNetDate)
                    Date = Now;
                return Date.ToUtcString(false);
            }
            set
            {
                var date = value.ToDateTime();
                // Text that ToDateTime cannot turn into a date is ignored, and Date and Text stay
                // as they were.
                if (date == null)
                    return;
                Date = date.Value;
                SetText();
            }
        }

        /// <summary>
        /// 繫結用-字段名
        /// </summary>
        public string FieldName
        {
            // Writes through to Field, which the constructor creates, so this setter relies on the
            // constructor having run.
            set
            {
                Field.Field = value;
            }
        }
        /// <summary>
        /// 在新增修改頁面，依據這個值，填寫日期內容
        /// </summary>
        public string DayField { get; set; }

        /// <summary>
        /// Format for the DayField target; SetText passes it through Default with yyyy/MM/dd as the
        /// fallback.
        /// </summary>
        public string DayFormat { get; set; }

        /// <summary>
        /// 在新增修改頁面，依據這個值，填寫時間內容
        /// </summary>
        public string TimeField { get; set; }

        /// <summary>
        /// Format for the TimeField target; SetText passes it through Default with HH:mm:ss as the
        /// fallback.
        /// </summary>
        public string TimeFormat { get; set; }
        /// <summary>
        /// 日期
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// 日期顯示模式
        /// </summary>
        public DateLabelMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                _Mode = value;
                // Interval mode hooks the current page so that the loop restarts on Appearing and
                // stops on Disappearing.
                if (value == DateLabelMode.Interval)
                {
                    //註冊每秒的計時器
                    var page = (Page)Common.PageInfo.CurrentPage;
                    page.Appearing += (s, e) =>
                    {
                        SetInterval();
                    };
                    page.Disappearing += (s, e) =>
                    {
                        IsRun = false;
                    };
                    // Starts the loop at once without awaiting it; the IsRun check inside
                    // SetInterval keeps a later Appearing from starting a second loop while one
                    // runs.
                    SetInterval();
                }
                else
                {
                    SetText();
                }
            }
        }

        /// <summary>
        /// Shared by SetInterval and the Disappearing handler: true while a timer loop runs, and
        /// cleared to end it.
        /// </summary>
        private bool IsRun = false;
        /// <summary>
        /// 依據網路時間更新時間
        /// </summary>
        public bool IsNetDate { get; set; }
        /// <summary>
        /// 時間
        /// </summary>
        public DateTime Now
        {
            get
            {
                if (IsNetDate == false)
                    return DateTime.Now;
                else
                    return A.Request.Now(IsNetDate);
            }
        }
        /// <summary>
        /// 顯示格式
        /// </summary>
        public string Format { get; set; } = "yyyy/MM/dd";


        /// <summary>
        /// 數值發生變化
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(DateLabel), null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: ValueChanged);


        public DateLabel()
        {
            this.Field = Factory.CreateField(null, this);
        }


        protected override void OnParentSet()
        {
            // If reading Now throws, OnlyOnRanToCompletion skips the continuation and Date keeps
            // its previous value.
            base.OnParentSet();
            // Now is read on a background thread; Date and the text are set on the main thread
            // once it returns.
            Task.Run(() => Now).ContinueWith(t => Device.BeginInvokeOnMainThread(() =>
            {
                Date = t.Result;
                SetText();
            }), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        async Task SetInterval()
        {
            if(IsRun== false)
            {
                IsRun = true;
                while (IsRun)
                {
                    // A cleared IsRun is only seen after this wait and the update below, so one
                    // more refresh can follow Disappearing.
                    await Task.Delay(1000);
                    // In network mode, Date advances one second per tick from the value fetched
                    // earlier instead of asking the source again; otherwise it rereads the local
                    // clock.
                    if (IsNetDate == true)
                        Date = Date.AddSeconds(1);
                    else
                        Date = DateTime.Now;
                    SetText();
                }
            }
        }

        void SetText()
        {
            if (Mode == DateLabelMode.DayOfWeek)
                Text = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Date.DayOfWeek);
            else
                Text = Date.ToString(Format);

            // The target control is looked up once and cached in DayCon, first among the parent
            // page's children by name and then in the page's field settings for its PageID. If
            // neither search finds it, the lookup repeats on the next call.
            if (!DayField.IsNull())
            {
                if (DayCon == null)
                {
                    var page = this.ParentIContentPage();
                    if (page != null)
                    {
                        DayCon = ((Element)page).FindViewByChildren(DayField) as IControl;
                        if (DayCon == null)
                        {
                            var field = page?.Pro?.Fields?.Get2(page?.PageID)?.Get2(DayField);
                            if (field?.Control != null)
                                DayCon = field.Control;
                        }
                    }
                }
                if (DayCon != null)
                    DayCon.Value = Date.ToString(DayFormat.Default("yyyy/MM/dd"));
            }
            // Same lookup and caching as for the day, using TimeField and TimeCon; at 14:05:09
            // with no TimeFormat, the target receives 14:05:09.
            if (!TimeField.IsNull())
            {
                if (TimeCon == null)
                {
                    var page = this.ParentIContentPage();
                    if (page != null)
                    {
                        TimeCon = ((Element)page).FindViewByChildren(TimeField) as IControl;
                        if (TimeCon == null)
                        {
                            var field = page?.Pro?.Fields?.Get2(page?.PageID)?.Get2(TimeField);
                            if (field?.Control != null)
                                TimeCon = field.Control;
                        }
                    }
                }
                if (TimeCon != null)
                    TimeCon.Value = Date.ToString(TimeFormat.Default("HH:mm:ss"));
            }
        }

        /// <summary>
        /// Cached target controls for DayField and TimeField, filled lazily by SetText.
        /// </summary>
        IControl DayCon;
        IControl TimeCon;

        bool IControl.IsEnabled { get => IsEnabled; set => IsEnabled = value; }

        /// <summary>
        /// The IControl change and enable hooks do nothing here; enabling goes through the explicit
        /// IsEnabled above, which maps to the Label's own property.
        /// </summary>
        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public void SetChangeBy(bool enable = true)
        {
            
        }

        public void SetEnabled(bool isEnabled)
        {
            
        }
    }
}
