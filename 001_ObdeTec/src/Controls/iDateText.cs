using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// A text box for typing a date; on leaving it, text that reads as a date is rewritten as
    /// "yyyy/MM/dd".
    /// </summary>
    public class iDateText : iTextBox
    {
        public iDateText(FieldSettings fs) : base(fs)
        {
            Placeholder = "yyyy/MM/dd";
            Unfocused += (s, e) =>
            {
                if (DateTime.TryParse(Text, out var d))
                    Text = d.ToString("yyyy/MM/dd");
            };
        }
    }
}
