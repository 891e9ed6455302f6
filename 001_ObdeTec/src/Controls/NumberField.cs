/*
 * Numeric entry control that keeps the parsed number in Num and the accepted text in Value, and
 * shows that text directly or through the field's format template. Typing is debounced: after one
 * second TextChanged passes the current Text to the Value setter. That setter strips stray
 * characters, clamps the number to MinValue and MaxValue, and calls SetText. IsFormating and
 * IsChangeing stop SetText's own output, and edits made during the wait, from starting another
 * round. Leaving the field empty while a minimum is set fills in that minimum.
 */
using Jint;
using Jint.Native;
using Jint.Runtime;
using WelretraCommon.Essentials;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class NumberField : EntryControl
    {
        /// <summary>
        /// True only while SetText writes Text, so the TextChanged handler ignores the control's
        /// own output.
        /// </summary>
        bool IsFormating;
        bool _IsChangeBy;

        public bool IsEnabled
        {
            get { return !IsReadOnly; }
            set { IsReadOnly = !value; }
        }
        public static readonly BindableProperty MaxValueProperty = Common.BindableProperty("MaxValue", typeof(double), typeof(NumberField), false, null, BindingMode.OneWay);
        public double MinValue
        {
            get => _MinValue;
            set
            {
                _MinValue = value;
                // Re-clamps the current number: with the default Num of 0, setting a minimum of 5
                // sets Value to "5" at once.
                if (Num < MinValue)
                    Value = MinValue.ToString();
            }
        }
        public static readonly BindableProperty MinValueProperty = Common.BindableProperty("MinValue", typeof(double), typeof(NumberField), false, null, BindingMode.OneWay);
        public double MaxValue
        {
            get => _MaxValue;
            set
            {
                _MaxValue = value;
                if (Num > MaxValue)
                    Value = MaxValue.ToString();
            }
        }
        double _MinValue = double.MinValue;
        double _MaxValue = double.MaxValue;

        public NumberField(FieldSettings fs) : base(fs)
        {
            // A Money field with no format gets a default template keyed by the field's own name,
            // which SetText fills from Value.
            if (fs.Mode == "Money" && fs.Format.IsNull())
                fs.Format = $"@@{fs.Field}#n0@@";
            Init();
        }
        public NumberField()
        {
            Init();
        }
        void Init()
        {
            Keyboard = Keyboard.Numeric;

            TextChanged += NumberField_TextChanged;
            Unfocused += NumberField_Unfocused;
        }

        private void NumberField_Unfocused(object sender, FocusEventArgs e)
        {
            // double.MinValue means no minimum was set, so an empty field is filled only when a
            // real minimum exists.
            if (MinValue != double.MinValue && Text.IsNull())
            {
                Num = MinValue;
                _Value = MinValue.ToString();
                SetText();
            }
        }

        bool IsChangeing;
        private async void NumberField_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (IsChangeing || IsFormating) return;

                // Text that already parses to the stored number, such as formatted output of the
                // same value, is skipped.
                if (double.TryParse(Text, out double num) && num == Num) return;

                IsChangeing = true;
                // Keystrokes during this wait return early because IsChangeing is set, and they
                // are read together from Text afterwards.
                await Task.Delay(1000);
                Value = Text;
                if (_IsChangeBy)
                    Field?.ChangeByDatas();
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
            finally { IsChangeing = false; }
        }

        public double Num { get; set; }
        public override string Value
        {
            get { return _Value; }
            set
            {
                try
                {
                    if (value.IsNull())
                    {
                        Clear(); return;
                    }

                    if (!double.TryParse(value, out double num))
                    {
                        // Unparseable text keeps only digits and dots, then loses dots from the
                        // right until one is left: "12a.3.4" becomes "12.3.4" and then "12.34". A
                        // minus sign is stripped here, so a value stays negative only if it
                        // already parses.
                        value = Regex.Replace(value, "[^0-9.]", string.Empty);
                        while (value.Split('.').Length > 2)
                            value = value.Remove(value.LastIndexOf('.'), 1);
                        // When nothing is left, only the shown text is emptied and Num and Value
                        // keep their values. A lone "." gets past this check, fails double.Parse
                        // and is cleared by the catch.
                        if (value.IsNull())
                        {
                            Text = string.Empty; return;
                        }
                        num = double.Parse(value);
                    }

                    // Num is clamped and an out-of-range text is replaced by the clamped number, so
                    // a format built from Value shows the clamped value.
                    if (num < MinValue)
                    {
                        num = MinValue;
                        value = num.ToString();
                    }
                    if (num > MaxValue)
                    {
                        num = MaxValue;
                        value = num.ToString();
                    }

                    Num = num;
                    _Value = value;
                    SetText();
                }
                catch
                {
                    Clear();
                }
            }
        }
        string _Value;
        public override void SetChangeBy(bool enable = true)
        {
            _IsChangeBy = enable;
        }
        public void Clear()
        {
            if (!Text.IsNull()) Text = string.Empty;
            Num = 0;
            _Value = null;
        }
        void SetText()
        {
            IsFormating = true;
            if (Field?.Format.IsNull() == false)
            {
                // The template is filled from one entry, the field name mapped to Value; a null
                // result is shown as empty text.
                var parseStr = Field.FormatParse;
                var json = new Dictionary<string, string>();
                json.Add(Field.Field, Value);

                Text = StringFormat.Format(parseStr, json) ?? string.Empty;
            }
            else
            {
                Text = Value ?? string.Empty;
            }
            IsFormating = false;
        }
    }
}
