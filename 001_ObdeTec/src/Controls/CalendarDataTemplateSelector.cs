/*
 * Template selector that returns the first entry of Templates for every item, whatever the item or
 * container.
 */
namespace ObdeTec.Controls
{
    using System.Collections.Generic;
    using Xamarin.Forms;

    public class CalendarDataTemplateSelector : DataTemplateSelector
    {
        public List<TemplateSetting> Templates { get; } = new List<TemplateSetting>();

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return this.Templates[0].Template;
        }
    }
}
