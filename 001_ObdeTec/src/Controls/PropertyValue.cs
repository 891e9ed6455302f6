/*
 * One rule that PropertyLayout applies to a child view, setting its visibility, its enabled state
 * or a named property from the pass or fail result of a check.
 */
using ObdeTec.Controls.Base;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class PropertyValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string FailValue { get; set; }
        public string Check { get; set; }
        public PropertyValueType Type { get; set; }
        public void SetProperty(PropertyLayout Layout,View v, string value, bool b)
        {
            if (v == null)
            {
                return;
            }
            if (!Check.IsNull())
            {
                // When this rule has its own Check, it replaces the layout's result, using the
                // same value and layout data.
                b = Layout.Data.CheckData(value, Check, Layout.Field?.Field);
            }
            switch (Type)
            {
                case PropertyValueType.IsVisible:
                    v.IsVisible = b;
                    // After one child changes, the layout itself stays visible only while at least
                    // one child is visible, so hiding every child hides the layout.
                    bool anyVisible = false;
                    foreach (View item in Layout.Children)
                    {
                        if (item.IsVisible)
                        {
                            anyVisible = true;
                            break;
                        }
                    }
                    if (anyVisible != Layout.IsVisible)
                    {
                        Layout.IsVisible = anyVisible;
                    }
                    break;
                case PropertyValueType.IsEnabled:
                    v.IsEnabled = b;
                    break;
                case PropertyValueType.Text:
                // Text and Value write to the property of the same name, and other types use Name;
                // Value is written on a pass and FailValue on a failure.
                case PropertyValueType.Value:
                    v.SetProperty(Type.ToString(), b ? Value : FailValue);
                    break;
                default:
                    v.SetProperty(Name, b ? Value : FailValue);
                    break;
            }
        }
    }
}
