/*
 * An icon entry for a time of day. Clicking it opens a popup time picker preset from the current
 * value, and the chosen time is written back as HH:mm text. Confirming and cancelling both notify
 * the field settings through ChangeByDatas; cancelling also clears the text. Values assigned in
 * code are reduced to HH:mm when they are not already five characters long and can be read as a
 * date and time.
 */
using WelretraCommon;
using System;

namespace ObdeTec.Controls
{
    public class TimeField : IconEntry2, IControl
    {
        public TimeField(FieldSettings fs) : base(fs)
        {
            Field = fs;
            Icon = "time";
            Clicked += TimeField_Clicked;
        }

        private void TimeField_Clicked(object sender, System.EventArgs e)
        {
            try
            {
                // Disabled fields ignore clicks. A new picker and popup are built on every click.
                if (!IsEnabled) return;
                lock (this)
                {
                    var _TimePicker = new Syncfusion.XForms.Pickers.SfTimePicker
                    {
                        HeaderText = "請選擇",
                        HourHeaderText = "時",
                        MinutesHeaderText = "分",
                        SecondsHeaderText = "秒",
                        Format = (Syncfusion.XForms.Pickers.TimeFormat)3
                    };

                    MyPopup popup = new MyPopup(_TimePicker)
                    {
                        OnSubmit = () =>
                        {
                            Unfocus();
                            SetValue(_TimePicker.Time);
                            Field?.ChangeByDatas();

                        },
                        OnCancel = () =>
                        {
                            Unfocus();
                            Text = string.Empty;
                            Field?.ChangeByDatas();
                        }
                    };

                    // A value readable as a date and time presets the picker from its clock part;
                    // otherwise the text is split on ':'. At least hours and minutes are needed
                    // and seconds default to 0, so 09:05 presets 9:05:00. A part that is not a
                    // number makes int.Parse throw; the error is logged and the popup is not
                    // shown.
                    if (!Value.IsNull())
                    {
                        string[] values;
                        
                        if (Value.ToDateTime() is { } date)
                        {
                            values = date.ToString("HH:mm:ss").Split(':');
                        }
                        else
                        {
                            values = Value.Split(':');
                        }

                        if (values != null && values.Length > 1)
                        {
                            _TimePicker.Time = new TimeSpan(int.Parse(values[0]), int.Parse(values[1]), values.Length > 2 ? int.Parse(values[2]) : 0);
                        }
                    }


                    popup.Show();
                }
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Seconds are dropped and both parts are padded to two digits, so 9 hours 5 minutes 30
        /// seconds becomes 09:05. Text is assigned only when the value changes.
        /// </summary>
        private void SetValue(TimeSpan ts)
        {
            try
            {
                string value = $"{ts.Hours.ToString().PadLeft(2, '0')}:{ts.Minutes.ToString().PadLeft(2, '0')}";
                if (Text != value)
                {
                    Text = value;
                }
            }
            catch (System.Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        public override string Value
        {
            get => Text;
            set
            {
                if (value.IsNull())
                {
                    Text = null;
                    return;
                }
                try
                {
                    string tempValue = value;
                    // A five-character value such as 09:05 is kept as given. A longer or shorter
                    // value is rewritten as HH:mm only when ToDateTime can read it; otherwise it
                    // is stored unchanged.
                    if (!tempValue.IsNull() && tempValue.Length != 5)
                    {
                        if (value.ToDateTime() is { } date)
                        {
                            tempValue = date.ToString("HH:mm");
                        }
                    }
                    Text = tempValue;
                }
                catch (Exception ex)
                {
                    // If conversion throws, the error is logged and the raw value is kept as the
                    // text.
                    Essentials.Common.WriteError("時間轉換失敗:" + ex);
                    Text = value;
                }
            }
        }

        bool IControl.IsEnabled { get => IsEnabled; set => IsEnabled = value; }
    }
}
