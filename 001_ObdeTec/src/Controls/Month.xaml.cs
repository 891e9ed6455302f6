/*
 * A month-stepping field control that keeps a Date, shows its month number and "yyyy/MM" text, and
 * exposes it as a "yyyy/MM/01" Value string. The Left and Right buttons move Date by one month.
 * When built with FieldSettings, it registers itself as the field's control and mirrors values
 * with any other control of that field, both on page Appearing and on each step. Date_Clicked
 * opens a CustomDatePicker popup to pick a month directly.
 */
using System;
using WelretraCommon;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Month : IContentView
	{
        /// <summary>
        /// Set when the field started with DefaultType.None. After that, every step stores the new
        /// Value as the field's default and in the page's default-value cache.
        /// </summary>
        bool IsNoneDefault = false;
        public System.Action OnMonthChange
        {
            get { return _OnMonthChange; }
            set
            {
                // Giving a handler switches the display from the DateEntry text to TextLayout.
                _OnMonthChange = value;
                TextLayout.IsVisible = true;
                DateEntry.IsVisible = false;
            }
        }

        System.Action _OnMonthChange = null;

        public override string Value {
            get
            {
                // The day is always 01, e.g. a Date of 2024-03-17 gives "2024/03/01".
                return Date.ToString("yyyy/MM/01");
            }
            set
            {
                if (value.IsNull())
                    return;
                var date = value;
                // A seven-character "yyyy/MM" value gets a day added, e.g. "2024/03" becomes
                // "2024/03/01" before it is parsed.
                if (date.Length == 7)
                    date += "/01";

                Date = Convert.ToDateTime(date);
                SetText();
            }
        }

        public DateTime Date = A.Request.Now(false);
        
        public Month() : base()
		{
            Init();
        }

        public Month(FieldSettings fs) : base(fs)
        {
            Init(fs);
        }

        void Init(FieldSettings fs = null)
        {
            InitializeComponent();

            ((Page)Common.PageInfo.CurrentPage).Appearing += (s, e) =>
            {
                // This runs only when another instance owns the field, and then copies that
                // control's Value so both show the same month.
                if (Field?.Control == null || Field.Control == this)
                    return;

                Value = Field.Control.Value;
                SetText();
            };

            if (fs != null)
            {
                Field = fs;
                Field.Control = this;

                if (Field.DefaultType == DefaultType.None)
                {
                    IsNoneDefault = true;
                    Field.DefaultType = DefaultType.Content;
                    // The default becomes the Value of the initial Date.
                    Field.OriginalDefaultValue = Value;
                }
            }


            Left.Clicked += Left_Clicked;
            Right.Clicked += Right_Clicked;
            SetText();
        }

        public void SetText()
        {
            MonthText.Text = Date.Month.ToString() + "月";
            DateEntry.Text = Date.ToString("yyyy/MM");
        }

        void Right_Clicked(object sender, EventArgs e)
        {
            Date = Date.AddMonths(1);
            SetText();
            // The new Value is pushed to the other control that owns the same field.
            if (Field?.Control != null && Field.Control != this)
                Field.Control.Value = Value;

            if (IsNoneDefault)
            {
                Field.OriginalDefaultValue = Value;
                // The cache entry for this page is looked up by PageID and its Field.Field key is
                // updated.
                var cache = Field.Parent?.DefaultValueCache.Get2(Field.PageID);
                if (cache != null)
                    cache[Field.Field] = Value;
            }
            // Listeners are invoked after the display, the linked control and the cache are all
            // updated.
            OnMonthChange?.Invoke();
        }

        void Left_Clicked(object sender, EventArgs e)
        {
            // Same steps as Right_Clicked with one month back, e.g. 2024/01 becomes 2023/12.
            Date = Date.AddMonths(-1);
            SetText();
            if (Field?.Control != null && Field.Control != this)
                Field.Control.Value = Value;

            if (IsNoneDefault)
            {
                Field.OriginalDefaultValue = Value;
                var cache = Field.Parent?.DefaultValueCache.Get2(Field.PageID);
                if (cache != null)
                    cache[Field.Field] = Value;
            }
            OnMonthChange?.Invoke();
        }

        void Date_Clicked(object sender, EventArgs e)
        {
            // The picker starts on the current month. On submit, its Date (the first of the chosen
            // month) replaces Date and the text is refreshed.
            var dp = new CustomDatePicker() { Date = Date };
            var mp = new MyPopup(dp);
            mp.OnSubmit = () =>
            {
                Date = dp.Date;
                SetText();
                mp.Close();
            };
            mp.Show();
        }
    }
}
