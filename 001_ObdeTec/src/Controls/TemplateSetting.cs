/*
 * Bindable holder pairing a named DataTemplate with one or several control types, as
 * CalendarDataTemplateSelector lists them.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class TemplateSetting : BindableObject
    {
        public ControlType ControlType { get; set; }

        public string Name { get; set; }

        public DataTemplate Template { get; set; }

        public List<ControlType> ControlTypes { get; set; } = new List<ControlType>();
    }
}
