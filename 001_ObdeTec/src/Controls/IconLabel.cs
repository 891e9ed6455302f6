/*
 * Lays out an image and a label in a row, with one command that can be reached by a tap on the
 * image and, when AllowTextClick is set, by a tap on the text.
 */
using System.Windows.Input;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
	/// <summary>
	/// An icon followed by a label. Tapping the icon runs Command; with AllowTextClick the text does too.
	/// </summary>
	public class IconLabel : StackLayout
	{
		private Image _Icon = new Image() { WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Center, IsVisible = false };
		private Label _Label = new Label() { VerticalOptions = LayoutOptions.Center };
		/// <summary>
		/// There are two recognizers sharing one command, so the text tap can be attached and
		/// removed on its own.
		/// </summary>
		private TapGestureRecognizer _IconTap = new TapGestureRecognizer(), _TextTap = new TapGestureRecognizer();

		public IconLabel()
		{
			Orientation = StackOrientation.Horizontal;
			Spacing = 3;
			_Icon.GestureRecognizers.Add(_IconTap);
			Children.Add(_Icon);
			Children.Add(_Label);
		}

		public string Source
		{
			// Only a file image source gives its file back; any other source reads as null.
			get => (_Icon.Source as FileImageSource)?.File;
			set
			{
				_Icon.Source = value;
				_Icon.IsVisible = !value.IsNull();
			}
		}

		public string Text { get => _Label.Text; set => _Label.Text = value; }

		public TextDecorations TextDecorations { get => _Label.TextDecorations; set => _Label.TextDecorations = value; }

		public ICommand Command { get => _IconTap.Command; set => _IconTap.Command = _TextTap.Command = value; }

		public bool AllowTextClick
		{
			get => _Label.GestureRecognizers.Contains(_TextTap);
			set
			{
				// The guard stops the text recognizer from being added twice.
				if (value == AllowTextClick) return;
				if (value) _Label.GestureRecognizers.Add(_TextTap); else _Label.GestureRecognizers.Remove(_TextTap);
			}
		}
	}
}
