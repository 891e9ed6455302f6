/*
 * Declares a Xamarin.Forms view that exposes an image source string, a foreground color and a tap
 * command. Source and Foreground are stored as bindable properties, while Command is held on a tap
 * recognizer that is created lazily.
 */
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class CustomImage : View
    {
        /// <summary>
        /// Created on the first Command assignment and added to GestureRecognizers once; later
        /// assignments reuse it.
        /// </summary>
        TapGestureRecognizer _Tap;

        public static readonly BindableProperty CommandProperty = Common.BindableProperty("Command", typeof(Command), typeof(CustomImage), false, null, BindingMode.OneWay);

        public static readonly BindableProperty ForegroundProperty =
            BindableProperty.Create("Foreground", typeof(Color), typeof(CustomImage), new Color());

        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create("Source", typeof(string), typeof(CustomImage));

        public Command Command
        {
            // Returns null until Command has been set, because no recognizer exists before then.
            get { return _Tap?.Command as Command; }
            set { if (_Tap == null) { GestureRecognizers.Add(_Tap = new TapGestureRecognizer()); } _Tap.Command = value; }
        }

        public Color Foreground
        {
            get { return (Color)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public bool IsCustomColor { get; set; } = true;
        public CustomImage()
        {
        }
    }
}
