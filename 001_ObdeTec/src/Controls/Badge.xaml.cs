/*
 * Shows a small filled shape whose colour and size the class forwards to the inner "badge"
 * element, and whose visibility follows a text value. Setting Value or Data re-runs SetVisible,
 * which may format Data through the field's format before deciding. The Data bindable property
 * hands changes on through SetProperty. The FieldSettings constructor applies width, height and
 * the first colour after Init has built the visual tree.
 */
using System;
using System.Collections.Generic;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    /// <summary>
    /// Badge.cs
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Badge : IContentView
    {
        public static readonly BindableProperty
            DataProperty = BindableProperty.Create(
                nameof(Data),
                typeof(Dictionary<string, string>),
                typeof(Badge),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: (b, o, n) =>
                {
                    // Only differing values are passed on; for dictionaries this compares
                    // references, so a mutated instance that is reassigned is not forwarded.
                    if (o != n)
                        b.SetProperty(nameof(Data), n);
                });
        private Dictionary<string, string> _Data;

        /// <summary>
        /// R.e.Badge.Color = "#ff0000";
        /// </summary>
        public new Color Color
        {
            get
            {
                // A null or non-solid fill reports red, even though nothing is painted red.
                if (badge.Fill is SolidColorBrush brush)
                    return brush.Color;
                else
                    return Color.Red;
            }
            set
            {
                badge.Fill = new SolidColorBrush(value);
            }
        }
        /// <summary>
        /// R.e.Badge.Width = 5;
        /// </summary>
        public new double WidthRequest
        {
            get { return badge.WidthRequest; }
            set { badge.WidthRequest = value; }
        }
        /// <summary>
        /// R.e.Badge.Height = 5;
        /// </summary>
        public new double HeightRequest
        {
            get { return badge.HeightRequest; }
            set { badge.HeightRequest = value; }
        }
        /// <summary>
        /// R.e.Badge.Size = 5;
        /// </summary>
        public double Size
        {
            // Reads width only, so after unequal WidthRequest and HeightRequest it does not report
            // the height.
            get { return badge.WidthRequest; }
            set
            {
                badge.WidthRequest = value;
                badge.HeightRequest = value;
            }
        }
        /// <summary>
        /// Hidden: empty text, true or y (any case); visible: any other text
        /// </summary>
        public override string Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                SetVisible();
            }
        }
        public Dictionary<string, string> Data
        {
            get => _Data;
            set
            {
                _Data = value;
                SetVisible();
            }
        }
        public Badge()
        {
            Init();
        }
        /// <summary>
        /// For StackViewModel
        /// </summary>
        /// <param name="fs"></param>
        public Badge(FieldSettings fs) : base(fs) //交給 StackViewModel 來處理  
        {
            // Init must run first because the property setters below write to the badge element
            // that InitializeComponent creates.
            Init();
            try
            {
                // Zero or negative sizes are skipped, leaving the XAML defaults.
                if (fs.Width > 0)
                    WidthRequest = fs.Width;
                if (fs.Height > 0)
                    HeightRequest = fs.Height;
                // Only the colour at index 0 is used.
                if (fs.TryGetColor(0, out Color color))
                    Color = color;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the badge keeps whatever was applied before
                // the failure.
                e.WriteError();
            }
        }
        private void Init()
        {
            InitializeComponent();
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Center;
        }
        void SetVisible()
        {
            string v = Value;
            // Formatted text replaces Value only when both Data and a field format exist;
            // otherwise Value is used as is.
            if (!_Data.IsNull() && Field?.Format.IsNull() == false)
                v = StringFormat.Format(Field.FormatParse, _Data);
            if (v.IsNull())
                badge.IsVisible = false;
            else
            {
                // For example, " Y " becomes "y" and hides the badge, while "3" shows it.
                v = v.ToLower().Trim();
                if (v == "true" || v == "y")
                    badge.IsVisible = false;
                else
                    badge.IsVisible = true;
            }
        }
    }
}
