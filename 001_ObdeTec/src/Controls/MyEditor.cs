/*
 * A multi-line text editor that keeps its text in a two-way bindable Value property and supplies
 * the members of the IControl and ICustomView interfaces. Typing raises TextChanged, which writes
 * the new text into ValueProperty and then runs ChangedCommand. The property's change callback
 * passes changed values to WelretraCommon.Extend.SetProperty. The constructor creates the Field
 * settings object that FieldName writes into.
 */
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class MyEditor : Editor, IControl, ICustomView
    {
        public void SetBindingValue(string field = null)
        {
            AppExtend.SetBindingValue(this, ValueProperty, field);
        }

        /// <summary>
        /// Both values are typed object here, so o != n compares references; the callback forwards
        /// the new value under the name Value only when the references differ.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(Editor), null, BindingMode.TwoWay, null, new BindableProperty.BindingPropertyChangedDelegate((b, o, n) =>
        {
            if (o != n)
            {
                WelretraCommon.Extend.SetProperty(b, "Value", n);
            }


        }));

        public static readonly BindableProperty ChangedCommandProperty = Common.BindableProperty("ChangedCommand", typeof(Command), typeof(MyEditor), false, null, BindingMode.TwoWay);


        public virtual FieldSettings Field { get; set; }
        public virtual string Value { get => this.Text; set => this.Text = value; }
        /// <summary>
        /// Write-only; it stores the name in the Field object created by the constructor.
        /// </summary>
        public virtual string FieldName { set => Field.Field = value; }
        public virtual string ControlName { get; set; }

        public virtual Command ChangedCommand { get; set; }

        public MyEditor()
        {
            Field = A.Common.CreateField(null);
            Field.Control = this;
            TextColor = GlobalStyle.TextColor;
            TextChanged += MyEditor_TextChanged;
            
        }

        /// <summary>
        /// ValueProperty is set first, so ChangedCommand, which receives the editor itself, runs
        /// after the property already holds the new text.
        /// </summary>
        private void MyEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetValue(ValueProperty, e.NewTextValue);
            ChangedCommand?.Execute(this);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();

        }

        /// <summary>
        /// The base editor does nothing here and returns a completed task; being virtual, derived
        /// controls can override it.
        /// </summary>
        public virtual Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public virtual void SetChangeBy(bool enable = true)
        {
        }

        /// <summary>
        /// This only makes the editor read-only, while the explicit IControl.IsEnabled below
        /// toggles the view's IsEnabled instead.
        /// </summary>
        public virtual void SetEnabled(bool isEnabled)
        {
            IsReadOnly = !isEnabled;
        }

        bool IControl.IsEnabled
        {
            get => this.IsEnabled;
            set => this.IsEnabled = value;
        }
    }
}
