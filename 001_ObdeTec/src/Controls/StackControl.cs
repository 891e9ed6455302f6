/*
 * Hosts field controls inside a StackLayout, the same way FlexControl does with a FlexLayout: the
 * two-way ValueProperty copies bound values onto Value, a custom view is set up when a parent
 * arrives, and IControl's enable flag uses the layout's own IsEnabled. The field constructor also
 * links the field settings back to this control.
 */
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class StackControl : StackLayout, IControl, ICustomView
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            "Value", typeof(string), typeof(StackControl), null,
            BindingMode.TwoWay, propertyChanged: (b, o, n) =>
            {
                // The copy is skipped only when the identical object is set again.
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

        public StackControl()
        {

        }

        public StackControl(FieldSettings field)
        {
            // A null field fails on the next line, because the settings are given a back-reference
            // to this control.
            this.Field = field;

            Field.Control = this;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Runs after base.OnParentSet, once the parent is assigned.
            this.SetCustomView();
        }

        bool IControl.IsEnabled
        {
            // The explicit IControl member reads and writes the layout's inherited IsEnabled.
            get => base.IsEnabled;
            set => base.IsEnabled = value;
        }
    }
}
