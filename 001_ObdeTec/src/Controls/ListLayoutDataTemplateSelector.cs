/*
 * Chooses the cell template for ListLayoutCellModel items. In order it tries the cell's own
 * template, then the field's data template for non-title cells or its title template for title
 * cells, then the default for column 0, then the template mapped to the field's ControlType, and
 * finally the default. The default is the first TemplateSetting without a control type, or else a
 * hidden empty StackLayout. Both the default and the ControlType map are cached on first use, so
 * later changes to Templates are not seen.
 */
using ObdeTec.Models;
using WelretraCommon;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class ListLayoutDataTemplateSelector : DataTemplateSelector
    {
        private DataTemplate _DefaultTemplate;

        /// <summary>
        /// Cached after the first read; the hidden StackLayout fallback keeps cells that have no
        /// template from showing anything.
        /// </summary>
        private DataTemplate DefaultTemplate
        {
            get
            {
                if (_DefaultTemplate == null)
                {
                    foreach (var d in Templates)
                    {
                        if (d.ControlType.IsNull())
                        {
                            _DefaultTemplate = d.Template;
                            break;
                        }
                    }

                    if (_DefaultTemplate == null)
                        _DefaultTemplate = new DataTemplate(() =>
                        {
                            var v = new StackLayout();
                            v.IsVisible = false;
                            return v;
                        });
                }

                return _DefaultTemplate;
            }
        }

        public List<TemplateSetting> Templates { get; } = new List<TemplateSetting>();

        private Dictionary<ControlType, DataTemplate> _Map;
        private Dictionary<ControlType, DataTemplate> Map
        {
            get
            {
                if (_Map == null)
                    _Map = Templates.ToDictionary(d => d.ControlType, d => d.Template);

                return _Map;
            }
        }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (!(item is ListLayoutCellModel m))
                return DefaultTemplate;

            if (m.CellTemplate != null)
                return m.CellTemplate;

            var template = m.Field?.DataTemplate;
            if (template != null && !m.IsTitle)
                return template;

            template = m.Field?.TitleDataTemplate;
            if (template != null && m.IsTitle)
                return template;

            // The first column always uses the default template, unless the cell or its field
            // supplied one above.
            if (m.Column == 0)
                return DefaultTemplate;

            // Cells without a field, or whose control type has no mapped template, fall back to
            // the default.
            return m.Field == null ? DefaultTemplate : Map.Get2(m.Field.ControlType) ?? DefaultTemplate;
        }
    }
}
