/*
 * Attached properties let XAML give any element a command, command parameter, a parameter and a
 * ControlMapList. Clicked is the shared handler: it runs the command, then the element's click
 * triggers, then updates the maps. Setting Maps, directly or through the bindable property,
 * attaches one instance of this routing effect to the element.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;


namespace ObdeTec.Controls
{
    public class LongPressedEffect : RoutingEffect
    {
        public static void Clicked(BindableObject view)
        {
            // Throttles repeated clicks through Common.RunInterval; when it returns false the
            // whole click is ignored.
            if (!Common.RunInterval(3)) return;

            (view.GetValue(CommandProperty) as ICommand)?.Execute(view.GetValue(CommandParameterProperty));
            if (view is ITriggerList tl && tl.MyTriggers != null)
                tl.MyTriggers.RunTriggersAsync(TriggerType.Click);

            var maps = GetMaps(view);
            if (maps?.Count > 0 && view is Element el)
            {
                // A map list with no parent is bound to the first element clicked.
                if (maps.Parent == null)
                    maps.Parent = el;

                string name = null;
                Object data = null;
                var param = view.GetValue(ParameterProperty);
                // A string Parameter becomes the map name, any other value the data; null passes
                // neither.
                if (param != null)
                {
                    if (param is string txt) name = txt;
                    else data = param;
                }

                maps.SetMapValue(el, name, data);
            }
        }

        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached
            ("Command", typeof(ICommand), typeof(LongPressedEffect), null);

        public static ICommand GetCommand(BindableObject view) => (ICommand)view.GetValue(CommandProperty);
        public static void SetCommand(BindableObject view, ICommand value) => view.SetValue(CommandProperty, value);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.CreateAttached
            ("CommandParameter", typeof(object), typeof(LongPressedEffect), null);

        public static object GetCommandParameter(BindableObject view) => view.GetValue(CommandParameterProperty);
        public static void SetCommandParameter(BindableObject view, object value) => view.SetValue(CommandParameterProperty, value);

        /// <summary>
        /// Xamarin resolves the platform effect by this combined group-and-name string.
        /// </summary>
        public LongPressedEffect() : base($"ObdeTec.LongPressedEffect") { }


        public static readonly BindableProperty ParameterProperty = BindableProperty.CreateAttached
            ("Parameter", typeof(object), typeof(LongPressedEffect), null);

        public static object GetParameter(BindableObject view) => view.GetValue(ParameterProperty);
        public static void SetParameter(BindableObject view, object value) => view.SetValue(ParameterProperty, value);

        public static readonly BindableProperty MapsProperty = BindableProperty.CreateAttached
            ("Maps", typeof(ControlMapList), typeof(LongPressedEffect), null, propertyChanged: (b, o, n) => { SetEffect(b); });

        public static ControlMapList GetMaps(BindableObject view) => view.GetValue(MapsProperty) as ControlMapList;
        public static void SetMaps(BindableObject view, ControlMapList value)
        {
            // Attaches the effect before storing; the change callback then finds it already
            // present.
            SetEffect(view);
            view.SetValue(MapsProperty, value);
        }
        public static void SetEffect(BindableObject view)
        {
            // Adds at most one LongPressedEffect per element; objects that are not Elements are
            // left unchanged.
            if (view is Element el && el.Effects.Count(e => e is LongPressedEffect) == 0)
                el.Effects.Add(new LongPressedEffect());
        }
    }
}
