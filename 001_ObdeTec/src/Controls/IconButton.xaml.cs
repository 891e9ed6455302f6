/*
 * A tappable icon-and-label control whose look is forwarded to inner layout, frame, icon and text
 * elements. These elements are found by name in the loaded XAML, or created as detached
 * placeholders when a page-supplied XAML view replaces the content. A tap runs a chain: a press
 * animation, an optional confirmation, an optional check script, and then the Clicked event. If
 * nothing has subscribed to Clicked shortly after the control gets a parent, the default handler
 * is attached; it runs a command, a script or the field's triggers, then updates map values and
 * runs actions. Value can be resolved on read from page data or from a request built from
 * ParamApi. Background colour is redirected to the frame so that a disabled colour can be swapped
 * in.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IconButton : IContentView, IDataValue, IData
    {
        /// <summary>
        /// Frame background to restore on re-enable; captured in LoadXaml and replaced when
        /// BackgroundColor is set while the control is disabled.
        /// </summary>
        Color _OrgColor;

        public event EventHandler Clicked;

        public bool IsNullValueHide { get; set; }

        public override string Value
        {
            get
            {
                var v = base.Value;
                // DataField takes priority: the stored value is ignored and the parent page's data
                // entry under that key is returned instead.
                if (!DataField.IsNull())
                {
                    v = AppExtend.ParentContentPageData(this).Get(DataField, (string)null);
                }
                else if (!ParamApi.IsNull())
                {
                    // ParamApi must split into exactly two parts, a request template and a result
                    // key. For example, "orders/{0}|name" with stored value 5 builds "orders/5",
                    // formats it further against the page data, and returns the "name" entry of
                    // the response. Any other part count leaves the stored value.
                    var arr = ParamApi.Split('|');
                    if (arr.Length == 2)
                    {
                        var api = StringFormat.Format(string.Format(arr[0], v), AppExtend.ParentContentPageData(this));
                        v = A.Request.GetData(api).Get(arr[1], (string)null).Value();
                    }
                }
                return v;
            }
            set
            {
                base.Value = value;
                // Only hides; a later non-null value does not make the control visible again.
                if (IsNullValueHide && value.IsNull())
                {
                    IsVisible = false;
                }
            }
        }
        public string Text
        {
            get
            {
                return text.Text;
            }
            set
            {
                text.Text = value;
            }
        }

        public string ParamApi { get; set; }

        public string DataField { get; set; }

        public string Source
        {
            get
            {
                return icon.Source;
            }
            set
            {
                icon.Source = value;
                // Source hides the icon whenever IsNull holds for the value, while ImageSource
                // below hides it only for a null reference.
                icon.IsVisible = !value.IsNull();
            }
        }

        public string ImageSource
        {
            get
            {
                return icon.Source;
            }
            set
            {
                icon.Source = value;
                icon.IsVisible = value != null;
            }
        }

        public string CheckJavaScript { get; set; }

        public string ConfirmMessage { get; set; }

        public Color TextColor
        {
            get
            {
                return text.TextColor;
            }
            set
            {
                text.TextColor = value;
            }
        }

        public Color IconColor
        {
            get
            {
                return icon.Foreground;
            }
            set
            {
                icon.Foreground = value;
            }
        }

        public bool IsRunMap { get; set; }

        public double FontSize
        {
            get
            {
                return text.FontSize;
            }
            set
            {
                text.FontSize = value;
            }
        }

        public float CornerRadius
        {
            get
            {
                return frame.CornerRadius;
            }
            set
            {
                frame.CornerRadius = value;
            }
        }

        public Color BorderColor
        {
            get
            {
                return frame.BorderColor;
            }
            set
            {
                frame.BorderColor = value;
            }
        }

        public double WidthRequest
        {
            get
            {
                // These hide the base size members and size the inner layout instead. layout is
                // only assigned in LoadXaml, so before Init they report 0 and drop writes.
                if (layout != null)
                {
                    return layout.WidthRequest;
                }
                return 0;
            }
            set
            {
                if (layout != null)
                {
                    layout.WidthRequest = value;
                }
            }
        }

        public double HeightRequest
        {
            get
            {
                if (layout != null)
                {
                    return layout.HeightRequest;
                }
                return 0;
            }
            set
            {
                if (layout != null)
                {
                    layout.HeightRequest = value;
                }
            }
        }

        public double ImageWidthRequest
        {
            get
            {
                return icon.WidthRequest;
            }
            set
            {
                icon.WidthRequest = value;
            }
        }

        public double ImageHeightRequest
        {
            get
            {
                return icon.HeightRequest;
            }
            set
            {
                icon.HeightRequest = value;
            }
        }

        public Aspect Aspect { get; set; }

        public string NavigationPage
        {
            set
            {
                // Value is assigned before Mode, so it is already in place when SetMode runs for
                // navigation.
                Value = value;
                Mode = "Navigation";
            }
        }

        /// <summary>
        /// Write-only in effect: reading always yields null, and writing hands the mode to
        /// MyButton.SetMode.
        /// </summary>
        public string Mode { get => null; set => MyButton.SetMode(this, value); }

        public string JavaScript { get; set; }

        public DataTemplate Template { get; set; }

        public string TemplateName { get; set; }

        public string Format { get; set; }

        public virtual Dictionary<string, string> Data { get; set; }

        public bool IsBindData
        {
            set
            {
                // Passing false does nothing; it does not undo an earlier binding.
                if (value)
                {
                    this.BindingDataValue(DataProperty);
                }
            }
        }

        public bool IsCustomColor
        {
            get
            {
                return icon.IsCustomColor;
            }
            set
            {
                icon.IsCustomColor = value;
            }
        }

        public Color UnEnabledBackgroundColor { get; set; } = Color.LightGray;

        public MyDictionarys NavigationDatas { get; set; } = new MyDictionarys();

        public IconButton()
        {
            InitializeComponent();
            Init();
        }

        public IconButton(FieldSettings fs) : base(fs)
        {
            InitializeComponent();
            Init();
        }

        protected virtual void Init()
        {
            // LoadXaml must run first because the field-driven setters below write into layout,
            // icon and text. Height and Width apply only when positive.
            LoadXaml();
            if (Field != null)
            {
                if (!Field.Icon.IsNull())
                {
                    Source = Field.Icon;
                }
                Mode = Field.Mode;
                Text = Field.Name;
                if (Field.Height > 0)
                {
                    layout.HeightRequest = Field.Height;
                }
                if (Field.Width > 0)
                {
                    layout.WidthRequest = Field.Width;
                }
                if (Field.Additional.Contains("Center"))
                {
                    HorizontalOptions = LayoutOptions.Center;
                }
                // The trigger list receives the field before any triggers are added.
                MyTriggers.Field = Field;
                if (!Field.Triggers.IsNull())
                {
                    MyTriggers.AddRange(Field.Triggers);
                }
            }
            // The tap recognizer covers the whole control, not just the icon or label.
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += IconButon_Clicked;
            GestureRecognizers.Add(tap);
        }

        protected override async void OnParentSet()
        {
            base.OnParentSet();
            // Padding is copied onto the frame, because the frame is what draws the visible border
            // and background.
            frame.Padding = Padding;
            if (!IsEnabled)
            {
                frame.BackgroundColor = UnEnabledBackgroundColor;
            }
            // The 100 ms wait gives the parent a chance to subscribe its own Clicked handler. The
            // default OnClicked is attached only if none exists by then, and the null check stops
            // it being added twice when the parent is set again.
            await Task.Delay(100);
            if (Clicked == null)
            {
                Clicked += OnClicked;
            }
        }

        protected virtual void LoadXaml()
        {
            // When the page supplies its own XAML view, it becomes the content. The named elements
            // are fresh, unattached instances so that property setters still have targets.
            // Returning here skips the _OrgColor capture, so it keeps its default value.
            if (Field != null && Field.Parent?.Xaml?.XamlView($"{Field.PageID}{Field.Field}", null) is View xaml)
            {
                Content = xaml;
                layout = new StackLayout();
                frame = new Frame();
                icon = new CustomImage();
                text = new Label();
                return;
            }
            else if (this.LoadXamlView(null))
            {
                layout = Content.FindByName<StackLayout>("layout");
                frame = Content.FindByName<Frame>("frame");
                icon = Content.FindByName<CustomImage>("icon");
                text = Content.FindByName<Label>("text");
            }
            _OrgColor = frame.BackgroundColor;
        }

        private async void IconButon_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The animation runs before the confirmation, so the press gives feedback even
                // when the user then cancels.
                MyButton.RunAnimation(this);
                if (!await ConfirmAsync())
                {
                    return;
                }
                if (!CheckJavaScript.IsNull())
                {
                    MyJavaScript script = new MyJavaScript { Element = this };
                    // Only an explicit false result from the check script stops the click; any
                    // other result lets it through.
                    if (script.Execute(CheckJavaScript).IsFalse())
                    {
                        return;
                    }
                }
                Clicked?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        private async void OnClicked(object sender, EventArgs e)
        {
            if (IsRunMap)
            {
                await Maps.SetMapValueStateAsync(ControlMapState.Before, this, Value, Value);
            }
            // A command short-circuits everything else: no script, triggers, plain map update or
            // actions run. The parameter defaults to the button itself.
            if (Command != null)
            {
                Command.Execute(CommandParameter ?? this);
                if (IsRunMap)
                {
                    await Maps.SetMapValueStateAsync(ControlMapState.After, this, Value, Value);
                }
                return;
            }
            // A script and the triggers are exclusive, and the script wins. RunTriggersAsync is
            // not awaited, so the map update and RunActions below may run before the triggers
            // finish.
            if (!JavaScript.IsNull())
            {
                MyJavaScript script = new MyJavaScript { Element = this };
                script.Execute(JavaScript);
            }
            else if (MyTriggers?.Count > 0)
            {
                MyTriggers.RunTriggersAsync();
            }
            // With IsRunMap, the Before and After map states wrap the click. Otherwise a single
            // plain map update is made with the current Value.
            if (IsRunMap)
            {
                await Maps.SetMapValueStateAsync(ControlMapState.After, this, Value, Value);
            }
            else
            {
                Maps.SetMapValue(this, Value, Value);
            }
            RunActions();
        }

        private async Task<bool> ConfirmAsync()
        {
            string msg = null;
            // Message priority is ConfirmMessage, then the field's "confirm" property, then the
            // default value when DefaultType is Confirm.
            if (!ConfirmMessage.IsNull())
            {
                return await MessageBox.ConfirmAsync(null, ConfirmMessage);
            }
            else if (Field != null)
            {
                string jsCommand = Field.Properties.Get("confirm", (string)null);
                if (jsCommand != null)
                {
                    msg = jsCommand;
                }
                else if (Field.DefaultType == DefaultType.Confirm)
                {
                    msg = Field.OriginalDefaultValue;
                }
            }
            // With no message, the click proceeds without asking; otherwise the user's answer
            // decides.
            return msg.IsNull() || await MessageBox.ConfirmAsync(null, msg);
        }

        public void Click()
        {
            // Programmatic clicks go through the same chain, including the confirmation and the
            // check script.
            IconButon_Clicked(this, new EventArgs());
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "IsEnabled")
            {
                // Toggling IsEnabled swaps the frame between the remembered colour and
                // UnEnabledBackgroundColor.
                frame.BackgroundColor = IsEnabled ? _OrgColor : UnEnabledBackgroundColor;
            }
            else if (propertyName == "BackgroundColor" && BackgroundColor != Color.Transparent)
            {
                // A background colour set on the control is moved onto the frame and the control
                // itself is reset to Transparent. The reset raises another change, which the
                // Transparent test ignores. Example: setting Red while disabled stores Red in
                // _OrgColor and shows LightGray; enabling later shows Red.
                if (IsEnabled)
                {
                    frame.BackgroundColor = BackgroundColor;
                }
                else
                {
                    _OrgColor = BackgroundColor;
                    frame.BackgroundColor = UnEnabledBackgroundColor;
                }
                BackgroundColor = Color.Transparent;
            }
        }

        /// <summary>
        /// Property bag of styling values mirroring the control's size, colour, text and image
        /// settings.
        /// </summary>
        public class IconButtonModel : IModel
        {
            public float CornerRadius { get; set; }

            public double FontSize { get; set; }

            public double Width { get; set; }

            public double Height { get; set; }

            public double IconWidth { get; set; }

            public double IconHeight { get; set; }

            public Color BackgroundColor { get; set; }

            public Color TextColor { get; set; }

            public ImageSource Source { get; set; }

            public Aspect Aspect { get; set; }
        }

        public static readonly BindableProperty BackgroundColorProperty = Common.BindableProperty("BackgroundColor", typeof(Color), typeof(IconButton));

        public static readonly BindableProperty IconColorProperty = Common.BindableProperty("IconColor", typeof(Color), typeof(IconButton));

        /// <summary>
        /// Only a Dictionary&lt;string, string&gt; is applied. Any other value, including null,
        /// leaves the previous Data in place and does not refresh the value.
        /// </summary>
        public static readonly BindableProperty DataProperty = BindableProperty.Create("Data", typeof(Dictionary<string, string>), typeof(IconButton), propertyChanged: (b, o, n) =>
        {
            IconButton p = b as IconButton;
            if (n is Dictionary<string, string> d)
            {
                p.Data = d;
                p.SetDataValue();
            }
        });

        public static readonly BindableProperty TextProperty = Common.BindableProperty("Text", typeof(string), typeof(IconButton));

        public static readonly BindableProperty TextColorProperty = Common.BindableProperty("TextColor", typeof(Color), typeof(IconButton));

        public static readonly BindableProperty SourceProperty = Common.BindableProperty("Source", typeof(string), typeof(IconButton));
    }
}
