/*
 * Picks the cell template for a table layout cell from the control type of the cell's field.
 */
namespace ObdeTec.Controls
{
    using ObdeTec.Models;
    using System.Collections.Generic;
    using WelretraCommon;
    using Xamarin.Forms;
    public class TableLayoutDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TableLabel { get; set; }
        public DataTemplate TableImage { get; set; }
        public DataTemplate TableRating { get; set; }
        public DataTemplate TableCheckBox { get; set; }
        public List<TemplateSetting> Templates { get; } = new List<TemplateSetting>();
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var data = item as TableLayoutCellModel;
            // Items that are not TableLayoutCellModel, and cells with no Field, get the label
            // template.
            if (data == null || data.Field == null)
                return this.TableLabel;
            switch (data.Field.ControlType)
            {
                case ControlType.Image:
                    return TableImage;
                case ControlType.CheckBox:
                    return TableCheckBox;
                case ControlType.Rating:
                    return this.TableRating;
                // Every control type other than Image, CheckBox and Rating falls back to the label
                // template.
                default:
                    return this.TableLabel;
            }
        }
    }
}
