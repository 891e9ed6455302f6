/*
 * Provides two form input controls that keep a string Value in sync with what is on screen and
 * with the app's field settings. MyEntry keeps its own copy of the value, the bindable
 * ValueProperty and the visible Text in step, and passes typed changes on to a command, its field
 * and its control maps. MySwitch turns the same string Value into a checked state held in a model,
 * which serves as the binding context of its XAML content. Both read their layout and settings
 * once they are attached to a parent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using WelretraCommon;



#pragma warning disable 467
namespace ObdeTec.Controls
{
    /// <summary>
    /// Entry that stores its value three ways: in _Value, in ValueProperty for two-way binding, and
    /// in Text for display.
    /// </summary>
    public class MyEntry : Entry, IControl, IControlMap, IApiSetting, IDataValue, ICustomView
    {

        public ControlMapList Maps { get; } = new ControlMapList();

        #region Property

        /// <summary>
        /// Two-way so a bound source gets the Value pushed through SetValue in the Value setter.
        /// </summary>
        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(MyEntry), true, default, BindingMode.TwoWay);
        public static readonly BindableProperty DataProperty = Common.BindableProperty(nameof(Data), typeof(Dictionary<string, string>), typeof(MyEntry), false, default, BindingMode.OneWay);
        public static readonly BindableProperty ChangedCommandProperty = Common.BindableProperty(nameof(ChangedCommand), typeof(Command), typeof(MyEntry), false, default, BindingMode.OneWay);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(MyEntry), default, BindingMode.OneWay);

        public void SetBindingValue(string field = null)
        {
            AppExtend.SetBindingValue(this, ValueProperty, field);
        }

        private string _Value;

        public virtual FieldSettings Field { get; set; }

        public virtual string Value
        {
            get => _Value;
            set
            {
                // The equality check stops repeated sets from rewriting Text, which would raise
                // TextChanged again.
                if (_Value == value) { return; }
                _Value = value; SetValue(ValueProperty, value);
                // Text is assigned through Common.MainInvoke, after _Value and ValueProperty have
                // already changed.
                Common.MainInvoke(() => Text = value);
            }
        }
        /// <summary>
        /// FieldName and IsAllowBlank read through Field, so Field must not be null when they are
        /// used, or a NullReferenceException is thrown.
        /// </summary>
        public virtual string FieldName { get => Field.Field; set => Field.Field = value; }
        public virtual bool IsAllowBlank { get => Field.IsAllowBlank; set => Field.IsAllowBlank = value; }
        public virtual string JavaScript { get; set; }
        public virtual string Format { get; set; }
        public virtual string ControlName { get; set; }
        private Dictionary<string, string> _Data;
        public virtual Dictionary<string, string> Data
        {
            get => _Data;
            set
            {
                _Data = value;
                // Every assignment, including null, calls SetDataValue again.
                SetDataValue();
            }
        }

        /// <summary>
        /// Write-only: true binds DataProperty, false does nothing and leaves an existing binding
        /// in place.
        /// </summary>
        public bool IsBindData { set { if (value) { this.BindingDataValue(DataProperty); } } }

        public bool IsChangeBy { get; set; }

        public virtual Command ChangedCommand { get; set; }


        private Color? OrgTextColor;
        private Color? OrgBackgroundColor;
        /// <summary>
        /// Hides the base property instead of overriding it, so the colour swap only runs when the
        /// setter is called through a MyEntry reference.
        /// </summary>
        public new bool IsEnabled
        {
            set
            {
                base.IsEnabled = value;
                // The ??= keeps the colours seen on the first set, so each later true restores
                // them, not the disabled colours.
                OrgTextColor ??= base.TextColor;
                OrgBackgroundColor ??= BackgroundColor;

                base.TextColor = value ? OrgTextColor.Value : GlobalStyle.TextDisableColor;
                BackgroundColor = value ? OrgBackgroundColor.Value : GlobalStyle.FrameDisableBackgroundColor;

            }
            get { return base.IsEnabled; }
        }


        public virtual string Api { get; set; }
        public virtual ApiBuilder ApiBuilder { get; set; }


        private bool _IsAutoLoad = false;
        public virtual bool IsAutoLoad
        {
            get => _IsAutoLoad;
            set
            {
                _IsAutoLoad = value;
                // Loads data only if none has been assigned yet; setting it to false leaves
                // everything as it is.
                if (value && Data == null)
                {
                    SetDataValue();
                }
            }
        }

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        #endregion

        public MyEntry()
        {
            // Field is linked back to this control, so field logic can reach the entry.
            Field = A.Common.CreateField();
            Field.Control = this;
            TextColor = GlobalStyle.TextColor;

            if (Common.CurrentApp.IsIOS)
            {
                HeightRequest = 45;
            }
            TextChanged += MyEntry_TextChanged;
        }

        private void MyEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Sets only the backing field, so typing does not go back through the Value setter or
            // assign Text again.
            _Value = Text;
            // Runs on every text change, with this control as the parameter, whether or not
            // IsChangeBy is set.
            ChangedCommand?.Execute(this);
            if (IsChangeBy)
            {
                Field?.ChangeByDatas(true);
                Maps.SetMapValue(this, Value);
            }
        }

        /// <summary>
        /// Does nothing by default; subclasses can override it with their own change handling.
        /// </summary>
        public virtual Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public virtual void SetChangeBy(bool enable = true)
        {
            IsChangeBy = enable;
        }

        public virtual void SetEnabled(bool isEnabled)
        {
            // Switches read-only rather than IsEnabled, so the disabled colours are not applied.
            IsReadOnly = !isEnabled;
        }

        public virtual void SetDataValue()
        {
            DataValueExtend.SetDataValue(this, null, "Value", null);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            CustomViewExtend.SetCustomView(this);

            if (Field != null)
            {
                // Placeholder settings come from Field.Properties; a missing key leaves the
                // current value unchanged.
                var ph = Field.Properties.Get("Placeholder");
                if (ph != null)
                {
                    Placeholder = ph;
                }

                var phc = Field.Properties.Get("PlaceholderColor");
                if (phc != null)
                {
                    try
                    {
                        // Any exception from a bad hex string is ignored, and the previous
                        // PlaceholderColor stays.
                        PlaceholderColor = Color.FromHex(phc);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
