/*
 * A composite input control that pairs a MyEntry text box with an ImageButton icon; most
 * properties forward straight to one of these two child views. Text is kept in step both ways: the
 * TextProperty callback pushes new values into the entry, and the entry's TextChanged handler
 * writes back into Text. The child references are filled by LoadXaml in either constructor, while
 * event handlers are attached in OnParentSet once a parent exists. ChangedCommand hooks are
 * attached through SetChangeCommand, whose IsChangedSet flag makes later calls do nothing.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IconEntry : IContentView, IDataValue, IData
    {

        /// <summary>
        /// The callback turns the new value into a string, leaving null as null. It only assigns
        /// the entry when the text differs, which stops the loop with the TextChanged handler in
        /// Init that writes Text back.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(propertyName: "Text",
                                                                                       returnType: typeof(string),
                                                                                       declaringType: typeof(IconEntry),
                                                                                       defaultBindingMode: BindingMode.TwoWay,
                                                                                       propertyChanged: (bindable, oldValue, newValue) =>
                                                                                       {
                                                                                           var Control = bindable as IconEntry;
                                                                                           var pickerTextControl = Control.TextEntry;

                                                                                           var val = newValue != null ? newValue.ToString() : null;
                                                                                           if (pickerTextControl.Text != val)
                                                                                           {
                                                                                               pickerTextControl.Text = val;
                                                                                           }
                                                                                       });
        public Command ChangedCommand 
        {
            get => GetValue(ChangedCommandProperty) as Command;
            set => SetValue(ChangedCommandProperty, value);
        }

        /// <summary>
        /// Assigning a command calls SetChangeCommand. Because that hooks events only once,
        /// replacing the command later is still handled, since the handlers read ChangedCommand at
        /// the moment they fire.
        /// </summary>
        public static readonly BindableProperty ChangedCommandProperty = BindableProperty.Create(propertyName: "ChangedCommand",
                                                                                                                      returnType: typeof(Command),
                                                                                                                      declaringType: typeof(IconEntry),
                                                                                                                      defaultBindingMode: BindingMode.OneWay,
                                                                                                                      propertyChanged: (bindable, oldValue, newValue) =>
                                                                                                                      {
                                                                                                                          var Control = bindable as IconEntry;
                                                                                                                          Control.SetChangeCommand();
                                                                                                                      });

        /// <summary>
        /// These return the MyTextEntry and MyIcon fields that LoadXaml fills, either by name
        /// lookup or through InitializeComponent.
        /// </summary>
        public MyEntry TextEntry => MyTextEntry;
        public ImageButton Icon => MyIcon;
        public ImageSource Source
        {
            get => Icon.Source;
            set => Icon.Source = value;
        }
        public bool IsReadOnly
        {
            get => TextEntry.IsReadOnly;
            set => TextEntry.IsReadOnly = value;
        }

        public string Text 
        {
            // The stored value is converted with ToString, so a null value gives null.
            get => GetValue(TextProperty)?.ToString();
            set=> SetValue(TextProperty, value);
        }
        public double FontSize
        {
            get => TextEntry.FontSize;
            set => TextEntry.FontSize = value;
        }

        public Color TextColor
        {
            get => TextEntry.TextColor;
            set => TextEntry.TextColor = value;
        }

        /// <summary>
        /// Overrides the base Value and reads or writes the entry's own Value, not Text.
        /// </summary>
        public override string Value 
        {
            get => TextEntry.Value;
            set => TextEntry.Value = value;
        }

        public static readonly BindableProperty IsAutoFocusProperty = Common.BindableProperty(propertyName: nameof(IsAutoFocus),
                                                                                               returnType: typeof(bool),
                                                                                               declaringType: typeof(IconEntry),
                                                                                              defaultValue:false,
                                                                                              bindingMode:BindingMode.OneWay);

        /// <summary>
        /// Only true has an effect: it starts AutoFocus. Setting false returns at once and does not
        /// cancel a focus already scheduled.
        /// </summary>
        public bool IsAutoFocus
        {
            get=>(bool)GetValue(IsAutoFocusProperty);
            set
            {
                if (value == false)
                    return;

                AutoFocus();
            }
        }

        /// <summary>
        /// Fire-and-forget: after a 1000 ms wait it focuses the entry, unless this view or its
        /// direct parent View is hidden. It then subscribes to the current page's Appearing event,
        /// so the entry is focused again, under the same checks, each time the page reappears.
        /// </summary>
        async void AutoFocus()
        { 
            await Task.Delay(1000);
            if (this.IsVisible == false)
                return;
            // Only the immediate parent is checked, and only when it is a View; hidden ancestors
            // further up do not block the focus.
            if (Parent is View ParentView&&ParentView.IsVisible == false)
                return;

            TextEntry.Focus();
            Common.PageInfo.CurrentPage.Appearing += (s, e) =>
            {
                if (IsVisible == false)
                    return;
                if (Parent is View AppearingParent && AppearingParent.IsVisible == false)
                    return;

                TextEntry.Focus();
            };
        }

        public static readonly BindableProperty IsIconVisibleProperty = Common.BindableProperty(propertyName: nameof(IsIconVisible),
                                                                                                returnType: typeof(bool),
                                                                                                declaringType: typeof(IconEntry),
                                                                                                defaultValue:false,
                                                                                                bindingMode:BindingMode.OneWay);

        public bool IsIconVisible
        {
            get => Icon.IsVisible;
            set => Icon.IsVisible = value;
        }
        public static readonly BindableProperty IsPasswordProperty = Common.BindableProperty(propertyName: nameof(IsPassword),
                                                                                                returnType: typeof(bool),
                                                                                                declaringType: typeof(IconEntry),
                                                                                                defaultValue: false,
                                                                                                bindingMode: BindingMode.OneWay);

        public bool IsPassword
        {
            get => TextEntry.IsPassword;
            set => TextEntry.IsPassword = value;
        }

        /// <summary>
        /// The entry's whole layout bounds are replaced, with x and y set to 0 and width to 1. For
        /// example, TextHeight = 40 gives Rectangle(0, 0, 1, 40).
        /// </summary>
        public double TextHeight
        {
            get => AbsoluteLayout.GetLayoutBounds(TextEntry).Height;
            set => AbsoluteLayout.SetLayoutBounds(TextEntry, new Rectangle(0, 0, 1, value));
        }
        /// <summary>
        /// Enabled means the entry is not read-only. The getter looks only at the entry, so the
        /// icon's state never affects the result. Tap_Tapped checks this value, so a read-only
        /// entry also suppresses Clicked and Command.
        /// </summary>
        public bool IsEnabled
        {
            get => TextEntry.IsReadOnly == false;
            set
            {
                TextEntry.IsReadOnly =!value;
                // When IsAllowIconDisable is false, the icon stays clickable while the entry is
                // disabled, but Tap_Tapped still blocks its Clicked and Command.
                if (IsAllowIconDisable)
                    Icon.IsEnabled = value;
            }
        }

        public bool IsAllowIconDisable { get; set; } = true;

        /// <summary>
        /// Read only in Init, so it must be set before the control gets a parent to decide whether
        /// focusing the entry counts as a click.
        /// </summary>
        public bool AllowFocusedClick { get; set; } = true;

        #region Event
        public event EventHandler Clicked;

        public string Placeholder
        {
            get => TextEntry.Placeholder;
            set => TextEntry.Placeholder = value;
        }

        #endregion

        public string Format { get; set; }

        public string JavaScript { get; set; }

        /// <summary>
        /// Write-only trigger: true binds DataProperty through DataValueExtend.BindingDataValue,
        /// and false does nothing.
        /// </summary>
        public bool IsBindData { set { if (value) { DataValueExtend.BindingDataValue(this, DataProperty); } } }
        public static readonly BindableProperty DataProperty = Common.BindableProperty(propertyName: nameof(Data),
                                                                                     returnType: typeof(Dictionary<string, string>),
                                                                                     declaringType: typeof(IconEntry),
                                                                                     defaultValue: false,
                                                                                     bindingMode: BindingMode.OneWay);

        Dictionary<string, string> _Data;
        /// <summary>
        /// Storing a dictionary immediately asks DataValueExtend.SetDataValue to apply it to the
        /// "Value" property.
        /// </summary>
        public Dictionary<string, string> Data
        {
            get => _Data;
            set
            {
                _Data = value;
                DataValueExtend.SetDataValue(this,propertyName: "Value");
            }
        }

        public static readonly BindableProperty SourceProperty = Common.BindableProperty(propertyName: nameof(Source),
                                                                                            returnType: typeof(ImageSource),
                                                                                            declaringType: typeof(IconEntry),
                                                                                            defaultValue: false,
                                                                                            bindingMode: BindingMode.OneWay);

        /// <summary>
        /// Write-only. Values that IsNull reports are ignored, so the current icon image is kept.
        /// </summary>
        public string Base64
        {
            set
            {
                if (value.IsNull() == false)
                {
                    Icon.Source = FileManage.ImageSourceFromBase64(value);
                }
            }
        }
        /// <summary>
        /// Set by SetChangeCommand so that the entry and icon handlers are attached only once per
        /// instance.
        /// </summary>
        bool IsChangedSet;

        public IconEntry()
        {
            LoadXaml();
        }

        /// <summary>
        /// Passes the FieldSettings to the base constructor, then loads the view in the same way as
        /// the parameterless constructor.
        /// </summary>
        public IconEntry(FieldSettings fs) : base(fs)
        {
            LoadXaml();
        }

        /// <summary>
        /// Wires the icon click, and optionally entry focus, to Tap_Tapped. It also forwards typed
        /// text into Text, which drives the two-way binding.
        /// </summary>
        void Init()
        {
            Icon.Clicked += Tap_Tapped;

            if (AllowFocusedClick)
                TextEntry.Focused += Tap_Tapped;

            TextEntry.TextChanged += (s, e) =>
            {
                this.Text = TextEntry.Text;
            };
        }

        /// <summary>
        /// Both the Clicked event and the inherited Command receive the original sender. Nothing
        /// runs while IsEnabled is false.
        /// </summary>
        protected void Tap_Tapped(object sender, EventArgs e)
        {
            if (IsEnabled == false)
                return;
            Clicked?.Invoke(sender, e);
            Command?.Execute(sender);
        }

        /// <summary>
        /// Unfocus and icon clicks execute ChangedCommand with null, and every text change executes
        /// it with the current text. This means the command runs on each keystroke as well as when
        /// the user leaves the field.
        /// </summary>
        private void SetChangeCommand()
        {
            if (IsChangedSet)
                return;

            TextEntry.Unfocused += (s, e) =>
            {
                ChangedCommand?.Execute(null);
            };
            TextEntry.TextChanged += (s, e) =>
            {
                ChangedCommand?.Execute(TextEntry.Text);
            };

            Icon.Clicked += (s, e) =>
            {
                ChangedCommand?.Execute(null);
            };

            IsChangedSet = true;
        }

        /// <summary>
        /// A null parent means the control was detached, so no wiring happens.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
                return;
            Init();
            // Brings the entry in line with the current Text before the user edits it.
            TextEntry.Text = this.Text;

            if(ChangedCommand!=null)
                SetChangeCommand();

            // The tap recognizer captures the Command present at this moment, so a later change of
            // Command is not picked up by it.
            if(this.Command != null)
                GestureRecognizers.Add(new TapGestureRecognizer() { Command = this.Command });
        }

        /// <summary>
        /// When XamlSettingsExtend.LoadXamlView builds the content, the two child fields are found
        /// by name, so the XAML must keep the names MyTextEntry and MyIcon. Otherwise the compiled
        /// InitializeComponent creates them.
        /// </summary>
        void LoadXaml()
        {
            if (ObdeTec.XamlSettingsExtend.LoadXamlView(this))
            {
                MyTextEntry = Content.FindByName<MyEntry>("MyTextEntry");
                MyIcon = Content.FindByName<ImageButton>("MyIcon");
                return;
            }
            InitializeComponent();
        }
    }

}
