/*
 * Shows a toggleable check mark: IsChecked sets whether the Checked ellipse is visible, a tap
 * flips it, and an optional Command also runs on tap. The constructor may swap in content loaded
 * by name, re-pointing Checked at that content's ellipse, and IsVisible changes are copied onto
 * Main.
 */
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RadioCheck : IContentView
    {
        /// <summary>
        /// Defaults to false; the change callback keeps Checked's visibility in step even when a
        /// binding bypasses the IsChecked setter.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(
                "IsChecked",
                typeof(bool),
                typeof(RadioCheck),
                false,
                propertyChanged: IsCheckedChanged);

        TapGestureRecognizer Tap;

        public double WidthRequest
        {
            get => Main.WidthRequest;
            // Width and height both get the value, so Main stays square.
            set => Main.WidthRequest = Main.HeightRequest = value;
        }

        static void IsCheckedChanged(BindableObject bindable, object oldValue, object newValue) => ((RadioCheck)bindable).Checked.IsVisible = (bool)newValue;

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set
            {
                SetValue(IsCheckedProperty, value);
                Checked.IsVisible = value;
            }
        }

        public override Command Command
        {
            get => base.Command;
            set
            {
                base.Command = value;
                if (Tap == null)
                {
                    Tap = new TapGestureRecognizer();
                    GestureRecognizers.Add(Tap);
                }
                    
                // The recognizer is created on the first set and reused after that, so repeated
                // sets never add a second one.
                Tap.Command = value;
            }
        }

        public RadioCheck()
        {
            InitializeComponent();
            LoadXaml();

            // Toggling through the setter raises IsCheckedChanged, so the mark flips on each tap.
            this.Clicked(() => IsChecked = !IsChecked);
            
            PropertyChanged += RadioCheck_PropertyChanged;
        }

        private void RadioCheck_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible")
                Main.IsVisible = IsVisible;
        }

        void LoadXaml()
        {
            var xaml = Common.ControlXaml.XamlView("RadioCheck");
            if (xaml == null) return;

            Content = xaml;

            Checked = xaml.FindByName<Ellipse>("Checked");
        }

    }
}
