/*
 * Picks the template for ListLayoutItemModel items: detail items take the layout's DetailTemplate
 * if set, then any item takes its parent's ItemTemplate, and everything else, including other
 * object types, gets DefaultTemplate, which may be null.
 */
using ObdeTec.Models;
using WelretraCommon;

using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class ListLayoutItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is ListLayoutItemModel i)
            {
                DataTemplate template;
                if (i.IsDetail)
                {
                    template = i.Parent.Layout.DetailTemplate;
                    if (template != null)
                        return template;
                }

                template = i.Parent.ItemTemplate;
                if (template != null)
                    return template;
            }

            return DefaultTemplate;
        }
    }
}
