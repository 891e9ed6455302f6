// Stands in for Syncfusion's ToggleButton, SfCheckBox and SfRadioButton: a Forms CheckBox beside a Label.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    public class ToggleButton : ContentView
    {
        public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(ToggleButton), false, BindingMode.TwoWay);
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ToggleButton), null);
        public static readonly BindableProperty CheckedColorProperty = BindableProperty.Create(nameof(CheckedColor), typeof(Color), typeof(ToggleButton), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(ToggleButton), -1d);

        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color CheckedColor { get => (Color)GetValue(CheckedColorProperty); set => SetValue(CheckedColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        public ToggleButton()
        {
            var box = new CheckBox();
            box.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(IsChecked), BindingMode.TwoWay, source: this));
            box.SetBinding(CheckBox.ColorProperty, new Binding(nameof(CheckedColor), source: this));
            var label = new Label { VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            PropertyChanged += (s, e) => { if (e.PropertyName == nameof(FontSize)) label.FontSize = FontSize; };
            Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { box, label } };
        }
    }

    public class SfCheckBox : ToggleButton { }

    /// <summary>
    /// Acts as a plain check box: checking one leaves the others as they are, whereas Syncfusion's
    /// radio buttons in a group uncheck each other.
    /// </summary>
    public class SfRadioButton : ToggleButton { }
}
