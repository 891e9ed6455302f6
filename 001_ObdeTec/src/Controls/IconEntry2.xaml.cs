/*
 * A tappable row control that shows text with an icon on the right, built from XAML whose bindings
 * point back at the control itself. Its text, icon, color and size properties keep their values in
 * backing fields and raise change notifications so those bindings refresh. Init loads the view,
 * raises the height to at least 45, binds the content to the control and turns taps into the
 * Clicked event. LeftView adds an extra view to the layout's Grid and pads the text by that view's
 * width, while CustomContent replaces the whole content and routes its taps to Show.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    // A custom control which shows a text label
    // along with an icon floated to the right
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IconEntry2 : IContentView, IDataValue, IData
    {
        public static readonly BindableProperty TextProperty = Common.BindableProperty("Text", typeof(string), typeof(IconEntry2), false, null, BindingMode.OneWay);
        public event EventHandler Clicked;
        /// <summary>
        /// Each set raises the notification, even when the new value equals the old one.
        /// </summary>
        public virtual string Text
        {
            set
            {
                this._Text = value;
                this.OnPropertyChanged("Text");
            }
            get
            {
                return this._Text;
            }
        }

        public ImageSource Icon
        {
            set
            {
                this._Icon = value;
                this.OnPropertyChanged("Icon");
            }
            get
            {
                return this._Icon;
            }
        }

        /// <summary>
        /// Has no backing field of its own: it reads and writes HeightRequest, and its change
        /// notification comes from the OnPropertyChanged override at the end of the class.
        /// </summary>
        public double FrameHeight
        {
            set { this.HeightRequest = value; }
            get { return this.HeightRequest; }
        }

        public double FontSize
        {
            set
            {
                this._FontSize = value;
                this.OnPropertyChanged("FontSize");
            }
            get
            {
                return this._FontSize;
            }
        }

        public Color TextColor
        {
            set
            {
                this._TextColor = value;
                this.OnPropertyChanged("TextColor");
            }
            get
            {
                return this._TextColor;
            }
        }

        public Color FrameBorderColor
        {
            set
            {
                this._FrameBorderColor = value;
                this.OnPropertyChanged("FrameBorderColor");
            }
            get
            {
                return this._FrameBorderColor;
            }
        }

        public Color FrameBackgroundColor
        {
            set
            {
                this._FrameBackgroundColor = value;
                this.OnPropertyChanged("FrameBackgroundColor");
            }
            get
            {
                return this._FrameBackgroundColor;
            }
        }
        string _Text;
        double _FontSize = GlobalStyle.FontSize;
        double _IconWidth = 25;
        double _IconHeight = 25;
        /// <summary>
        /// The string converts implicitly to an ImageSource naming an image file, so the icon shows
        /// unless changed or hidden.
        /// </summary>
        ImageSource _Icon = "right";
        Color _TextColor = GlobalStyle.TextColor;
        Color _FrameBorderColor = Color.LightGray;
        Color _FrameBackgroundColor = Color.White;
        bool _IsIconVisible = true;

        public double IconWidth
        {
            set
            {
                this._IconWidth = value;
                this.OnPropertyChanged("IconWidth");
            }
            get
            {
                return this._IconWidth;
            }
        }
        public double IconHeight
        {
            set
            {
                this._IconHeight = value;
                this.OnPropertyChanged("IconHeight");
            }
            get
            {
                return this._IconHeight;
            }
        }

        /// <summary>
        /// Write-only shorthand that sets both dimensions, so each raises its own notification; for
        /// example, IconSize = 30 makes IconWidth and IconHeight both 30.
        /// </summary>
        public double IconSize
        {
            set
            {
                this.IconWidth = value;
                this.IconHeight = value;
            }
        }

        public bool IsIconVisible
        {
            set
            {
                this._IsIconVisible = value;
                this.OnPropertyChanged("IsIconVisible");
            }
            get
            {
                return this._IsIconVisible;
            }
        }

        public override FieldSettings Field
        {
            set
            {
                base.Field = value;
                // A null Field makes the comparison false, so HeightRequest is left alone then, as
                // it is for a zero or negative height.
                if (Field?.Height > 0)
                {
                    this.HeightRequest = Field.Height;
                }
            }

            get
            {
                return base.Field;
            }
        }
        public virtual string Format
        {
            set;
            get;
        }

        public virtual string JavaScript
        {
            set;
            get;
        }

        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(IconEntry2), false, null, BindingMode.OneWay);
        /// <summary>
        /// Write-only switch: true binds DataProperty through BindingDataValue, while false does
        /// nothing and does not undo an earlier binding.
        /// </summary>
        public bool IsBindData
        {
            set
            {
                if (value)
                {
                    this.BindingDataValue(DataProperty);
                }
            }
        }

        public virtual Dictionary<string, string> Data
        {
            set;
            get;
        }

        public View LeftView
        {
            set
            {
                // Ignored once CustomContent has replaced the content, because the Grid this adds
                // to belongs to the loaded view.
                if (value != null && this.CustomContent == null)
                {
                    (this.Content.FindView<Grid>()).Children.Add(value);
                    value.VerticalOptions = LayoutOptions.Center;
                    value.HorizontalOptions = LayoutOptions.Start;
                    // Thickness.IsEmpty means all four sides are zero, so only a margin the caller
                    // left unset gets the default 5-unit left gap.
                    if (value.Margin.IsEmpty)
                    {
                        value.Margin = new Thickness(5, 0, 0, 0);
                    }

                    // The first delegate stays true while the view has no width yet, and the
                    // second shifts the text right by that width; for example, a view 40 wide
                    // gives TextPadding = Thickness(40, 0, 0, 0).
                    WelretraCommon.Essentials.Common.DelayCount(delegate () { return value.Width <= 0; }, 10, 500, delegate ()
                    {
                        this.TextPadding = new Thickness(value.Width, 0, 0, 0);
                    });
                }
            }
        }
        public Thickness TextPadding
        {
            set
            {
                this._TextPadding = value;
                this.OnPropertyChanged("TextPadding");
            }
            get
            {
                return this._TextPadding;
            }
        }

        public IconEntry2()
        {
            this.Init();
        }

        public IconEntry2(FieldSettings fs) : base(fs)
        {
            this.Init();
        }

        private void Init()
        {
            // If LoadXamlView reports failure, the compiled XAML is loaded instead.
            if (!this.LoadXamlView())
            {
                this.InitializeComponent();
            }

            // Runs after the view is loaded and after the base constructor, so a smaller height
            // from XAML or from a Field height of 30 is still raised to 45.
            if (this.HeightRequest < 45)
            {
                this.HeightRequest = 45;
            }

            // Lets the XAML bind directly to properties such as Text, Icon and TextPadding.
            this.Content.BindingContext = this;
            this.Content.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // The sender is the control and the event arguments are null.
                    this.Clicked?.Invoke(this, null);
                })
            });

        }

        Thickness _TextPadding;
        View _CustomContent;
        public View CustomContent
        {
            set
            {
                // A null value leaves the current content in place.
                if (value == null)
                {
                    return;
                }

                // The tap recognizer from Init stays on the old content, so taps on the new
                // content go to Show instead of raising Clicked.
                this.Content = this._CustomContent = value;
                this.HeightRequest = value.Height;
                value.Clicked(() =>
                {
                    this.Show();
                });

                // Clearing Text keeps a value set earlier from lingering behind the replacement
                // content.
                this.Text = null;
            }
            get
            {
                return this._CustomContent;
            }
        }

        /// <summary>
        /// Does nothing here; subclasses override it to react to taps on custom content.
        /// </summary>
        public virtual void Show()
        {
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Because FrameHeight only wraps HeightRequest, bindings to it refresh when
            // HeightRequest changes, and the nested call with "FrameHeight" does not match this
            // test, so it does not recurse.
            if (propertyName == "HeightRequest")
            {
                this.OnPropertyChanged("FrameHeight");
            }
        }
    }
}
