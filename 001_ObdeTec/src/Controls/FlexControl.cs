/*
 * Hosts field controls inside a FlexLayout. The two-way ValueProperty copies each new bound value
 * onto the Value property. The control becomes a custom view once it has a parent, and IControl's
 * enable flag reads and writes the layout's own IsEnabled.
 */
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class FlexControl : FlexLayout, IControl, ICustomView
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            "Value", typeof(string), typeof(FlexControl), null,
            BindingMode.TwoWay, propertyChanged: (b, o, n) =>
            {
                // Old and new are compared as objects, so the copy is skipped only when the same
                // instance is set again.
                if (o != n) b.SetProperty("Value", n);
            });

        public void SetBindingValue(string field = null)
            => AppExtend.SetBindingValue(this, ValueProperty, field);

        public virtual FieldSettings Field { get; set; }
        public virtual string Value { get; set; }

        public string ControlName { get; set; }
        public virtual Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public virtual void SetChangeBy(bool enable = true) { }

        public virtual void SetEnabled(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Runs after base.OnParentSet, when the control already sits in the visual tree.
            this.SetCustomView();
        }

        bool IControl.IsEnabled
        {
            get => base.IsEnabled;
            set => base.IsEnabled = value;
        }
    }
}
