using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// A date box (no time) that opens a date dialog; Value is "yyyy/MM/dd". IsTwDate shows the
    /// year in the Taiwan calendar (year - 1911) while Value keeps the western date.
    /// </summary>
    public class iDateField : IconEntry2, IControl, IDateContrast, IDateValue
    {
        public string TextFormat { get; set; } = "yyyy/MM/dd";

        private bool _IsTwDate;
        public bool IsTwDate
        {
            get => _IsTwDate;
            set
            {
                _IsTwDate = value;
                ShowText();
            }
        }

        public string BaseValue;

        public DateTime Date
        {
            get => DateTime.TryParse(Value, out var d) ? d : DateTime.MinValue;
            set => Value = value.ToString("yyyy/MM/dd");
        }

        public override string Value
        {
            get => BaseValue;
            set
            {
                BaseValue = value;
                ShowText();
                Field?.ChangeByDatas(true);
            }
        }

        public string ContrastName { get; set; }
        public DateContrastMode ContrastMode { get; set; }
        public string ContrastFailMessage { get; set; }

        public iDateField()
        {
            Init();
        }

        public iDateField(FieldSettings fs) : base(fs)
        {
            Init();
        }

        private void Init()
        {
            Clicked += (s, e) => Show();
            Icon = "icon_check_date";
            if (Field != null)
                DateContrastExtend.SetContrast(this, Field);
        }

        void ShowText()
        {
            if (!DateTime.TryParse(BaseValue, out var d))
                Text = BaseValue;
            else
                Text = IsTwDate ? (d.Year - 1911) + d.ToString("/MM/dd") : d.ToString(TextFormat);
        }

        public override void Show()
        {
            if (IsEnabled == false)
                return;
            ShowDialog(Navigation, date =>
            {
                // The chosen date may be moved by the comparison with the related field's date.
                date = DateContrastExtend.Contrast(this, date) ?? date;
                Value = date.ToString("yyyy/MM/dd");
            }, () => Value = null, Value);
        }

        /// <summary>
        /// Opens a date dialog starting at value (today if it is no date). submit gets the chosen
        /// date; a non-null clear adds a clear button.
        /// </summary>
        public static void ShowDialog(INavigation nav, Action<DateTime> submit, Action clear = null, string value = null)
        {
            try
            {
                var picker = new Xamarin.Forms.DatePicker()
                {
                    Date = DateTime.TryParse(value, out var d) ? d : A.Request.Now(false),
                    Format = "yyyy/MM/dd",
                    HorizontalOptions = LayoutOptions.Center
                };
                var popup = new MyPopup(picker) { OnSubmit = () => submit?.Invoke(picker.Date.Date), OnCancel = () => { } };
                if (clear != null)
                {
                    var btn = new Button() { Text = "清除", CornerRadius = 5 };
                    btn.Clicked += (s, e) =>
                    {
                        clear();
                        popup.Close();
                    };
                    popup.AddViews(btn);
                }
                popup.Show(nav);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
    }
}
