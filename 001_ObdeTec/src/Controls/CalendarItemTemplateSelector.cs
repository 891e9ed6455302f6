/*
 * Picks a calendar cell template: a CalendarItemModel with IsDetail set gets DetailTemplate when
 * one is assigned, and every other item gets DayTemplate.
 */
namespace ObdeTec.Controls
{
    using ObdeTec.Models;

    using Xamarin.Forms;

    public class CalendarItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DayTemplate { get; set; }

        public DataTemplate DetailTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is CalendarItemModel i)
            {
                if (i.IsDetail && this.DetailTemplate != null)
                {
                    return this.DetailTemplate;
                }
            }
            return this.DayTemplate;
        }
    }
}
