/*
 * Chooses the template for FieldModel items. A simple field with a control gets a new template
 * wrapping that control. Otherwise a named TemplateSetting is used when TemplateName is set, else
 * the template mapped to the field's ControlType, else the default. The default is settable, and
 * if unset it is the first setting without a control type or a hidden StackLayout; the type map is
 * built once and cached.
 */
using ObdeTec.Models;
using WelretraCommon;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class NormalDataTemplateSelector : DataTemplateSelector
    {
        private DataTemplate _DefaultTemplate;
        public DataTemplate DefaultTemplate
        {
            get
            {
                // Cached lazily only while no value has been assigned; assigning null makes the
                // next read search Templates again.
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
            set
            {
                this._DefaultTemplate = value;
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
            if (!(item is FieldModel m))
                return DefaultTemplate;

            if (m.IsSimple && m.Control != null)
                return new DataTemplate(() => m.Control);

            DataTemplate template;
            if (m.TemplateName.IsNull())
                template = Map.Get2(m.Field.ControlType);
            else
                template = Templates.Where(t => t.Name == m.TemplateName).FirstOrDefault()?.Template;

            return template ?? DefaultTemplate;
        }
    }
}
