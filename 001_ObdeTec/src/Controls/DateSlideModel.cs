/*
 * A view model for a control that steps a date one day back or forward, exposing the current,
 * previous and next day as text in Format. Changing Date refreshes those three texts and copies
 * the date into the field's current control when that control is a different IDateValue.
 */
using Newtonsoft.Json;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class DateSlideModel : IModel
    {
        public DateSlide Parent;
        private System.DateTime _Date = WelretraCommon.Extend.StartDay(A.Request.Now(false));
        public string Format = "MM/dd";

        public System.DateTime Date
        {
            get => _Date;
            set
            {
                _Date = value;
                OnPropertyChanged(nameof(DateText), nameof(PreDateText), nameof(NextDateText));

                // Parent must be assigned before Date is set, since this dereferences
                // Parent.Field. The copy is skipped when the field's control is Parent itself.
                if (Parent.Field.Control != Parent)
                {
                    var dateValue = Parent.Field.Control as IDateValue;
                    if (dateValue != null)
                        dateValue.Date = Date;
                }
            }
        }

        public string DateText { get => Date.ToString(Format); }
        public string PreDateText { get => Date.AddDays(-1).ToString(Format); }
        public string NextDateText { get => Date.AddDays(1).ToString(Format); }

        /// <summary>
        /// Each read builds a new Command. It moves Date by one day, then passes the new date to
        /// Parent's OnChanged.
        /// </summary>
        public Command PreDateCommand => new Command(() =>
        {
            Date = Date.AddDays(-1);
            Parent?.OnChanged?.Invoke(Date);
        });

        public Command NextDateCommand => new Command(() =>
        {
            Date = Date.AddDays(1);
            Parent?.OnChanged?.Invoke(Date);
        });
    }
}
