/*
 * An entry with a date icon that opens a DateTimePopup on click and shows the picked date in
 * TextFormat. Assigning Value keeps the raw string in BaseValue and reformats Text when the string
 * parses. A popup submission is first passed through DateContrastExtend.Contrast, which may
 * replace the date, and is then stored, raised through Selected and reported to the field.
 */
using Newtonsoft.Json;
using ObdeTec.Content;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class DateTimeField : IconEntry2, IControl, IDateContrast, IDateValue
    {
        public string TextFormat { get; set; } = "yyyy/MM/dd HH:mm";

        /// <summary>
        /// Hides the base property so that enabling or disabling also shows or hides the icon and
        /// swaps the text, border and background colors.
        /// </summary>
        public bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                base.IsEnabled = value;

                IsIconVisible = value;
                TextColor = value ? GlobalStyle.TextColor : GlobalStyle.TextDisableColor;
                FrameBorderColor = value ? Color.LightGray : GlobalStyle.FrameDisableColor;
                FrameBackgroundColor = value ? Color.White : GlobalStyle.FrameDisableBackgroundColor;
            }
        }
        public bool IsStringValue { get; set; }
        public bool DefaultToday { set { if (value) Date = A.Request.Now(false); } }

        public string BaseValue;

        public DateTime Date
        {
            // Reads back through Value, so with IsStringValue set it parses the displayed text.
            // Any unparseable value yields DateTime.MinValue.
            get => DateTime.TryParse(Value, out var str) ? str : DateTime.MinValue;
            set => Value = value.ToString(TextFormat);
        }

        public override string Value
        {
            // When IsStringValue is false, the raw assigned string is returned even though Text
            // shows it reformatted.
            get => IsStringValue ? Text : BaseValue;
            set
            {
                BaseValue = value;

                // An unparseable string still becomes BaseValue but leaves Text as it was.
                if (DateTime.TryParse(BaseValue, out var date))
                    Text = date.ToString(TextFormat);

                Field?.ChangeByDatas(true);
            }
        }

        public string ContrastName { get; set; }
        public DateContrastMode ContrastMode { get; set; }
        public string ContrastFailMessage { get; set; }

        public DateTimeField()
        {
            Init();
        }

        public DateTimeField(FieldSettings fs) : base(fs)
        {
            Init();
        }

        private void Init()
        {
            Clicked += (s, e) =>
            {
                Show();
            };

            Icon = "icon_check_date";

            // The contrast rule is attached only when Field is already set during construction.
            if (Field != null)
                DateContrastExtend.SetContrast(this, Field);
        }

        public override void Show()
        {
            try
            {
                // Returns silently while the field is disabled or the popup is busy. Any exception
                // is logged instead of thrown.
                if (IsEnabled == false)
                    return;

                var popup = new DateTimePopup();

                if (popup.IsBusy == true)
                    return;

                popup.Value = Value;
                popup.OnSubmit += Popup_OnSubmit;
                popup.Show(null);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        private void Popup_OnSubmit(object sender, ValueEventArgs e)
        {
            // ValueObj must hold a DateTime, or the cast throws. The stores below bypass the Value
            // setter, so the field is notified explicitly afterwards.
            var date = (DateTime)e.ValueObj;
            var contrastDate = DateContrastExtend.Contrast(this, date);
            if (contrastDate.HasValue)
                date = contrastDate.Value;

            // BaseValue holds the date after any contrast adjustment, in the popup's own format,
            // so it matches the displayed text.
            BaseValue = date.ToUtcString();
            Text = date.ToString(TextFormat);

            Selected?.Invoke(this, date);
            Field?.ChangeByDatas(true);
        }

        public event EventHandler<DateTime> Selected;
    }
}
