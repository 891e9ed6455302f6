/*
 * A tappable view that pairs a label with an image, raises Clicked or runs an assigned Command
 * when tapped, and places itself at the end corner of an AbsoluteLayout or Grid parent. Its Text,
 * Source and FontSize properties read and write the inner label and icon directly.
 */
using System;
using Xamarin.Forms;

using WelretraCommon;


namespace ObdeTec.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class NewButton : IContentView
    {
        /// <summary>
        /// Raised only while the constructor's tap command is in place; assigning Command replaces
        /// it, so Clicked stops firing.
        /// </summary>
        public event EventHandler Clicked;

        public static readonly BindableProperty SourceProperty = BindableProperty.Create("Source", typeof(ImageSource), typeof(NewButton), null, BindingMode.OneWay, null, (b, o, n) =>
        {
            b.SetProperty("Source", n);
        });

        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(NewButton), null, BindingMode.OneWay, null, (b, o, n) =>
        {
            b.SetProperty("Text", n);
        });


        /// <summary>
        /// Values for which IsNull holds are ignored, so the label keeps its previous text.
        /// </summary>
        public string Text { get { return label.Text; } set { if (!value.IsNull()) { label.Text = value; } } }
        public ImageSource Source { get { return icon.Source; } set { icon.Source = value; } }
        public double FontSize { get { return label.FontSize; } set { label.FontSize = value; } }


        /// <summary>
        /// Passes the command to the tap recognizer as well, so a tap runs this command instead of
        /// raising Clicked.
        /// </summary>
        public override Command Command { get { return base.Command; } set { base.Command = value; Tap.Command = value; } }
        TapGestureRecognizer Tap = new TapGestureRecognizer();


        public NewButton()
        {
            // Must run first because it assigns label and icon, which the property accessors use.
            LoadXaml();

            Tap.Command = new Command(() => { Clicked?.Invoke(this, EventArgs.Empty); });
            GestureRecognizers.Add(Tap);
        }


        protected override void OnParentSet()
        {
            base.OnParentSet();

            // Only AbsoluteLayout and Grid parents change placement; any other parent keeps the
            // layout as set.
            switch (Parent)
            {
                case AbsoluteLayout parent:

                    // With proportional positioning, position (1,1) puts the view at the parent's
                    // bottom-right corner at its natural size.
                    AbsoluteLayout.SetLayoutBounds(this, new Rectangle(1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                    AbsoluteLayout.SetLayoutFlags(this, AbsoluteLayoutFlags.PositionProportional);
                    break;

                case Grid grid:

                    HorizontalOptions = LayoutOptions.End;
                    VerticalOptions = LayoutOptions.End;
                    break;
            }
        }

        void LoadXaml()
        {
            // On success, label and icon are looked up by name in the loaded content; otherwise
            // the compiled XAML creates them.
            if (this.LoadXamlView())
            {
                label = Content.FindByName<Label>("label");
                icon = Content.FindByName<Image>("icon");
            }
            else
            {
                InitializeComponent();
            }
        }
    }
}
