/*
 * A grid that places a centered ellipse and a centered label in the same cell, so the text sits
 * over a circle. Most properties pass straight through to the ellipse or the label instead of the
 * property store. Among the registered bindable properties, only IsCircleVisible writes its value
 * with SetValue. Text is cut to MaxLength when that is positive. Views added to CustomViews join
 * the same grid.
 */
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace ObdeTec.Controls
{
	public class CircleLabel : Grid
	{
		private Ellipse _Circle = new Ellipse()
		{
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center
		};
		private Label _Label = new Label()
		{
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center,
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalTextAlignment = TextAlignment.Center
		};
		public static readonly BindableProperty ColorProperty = Common.BindableProperty("Color", typeof(Color), typeof(CircleLabel), false, null, BindingMode.OneWay);
		public Color Color
		{
			get
			{
				// The getter returns Color.Default when the fill is not a solid brush, for example
				// before any color has been set.
				if (_Circle.Fill is SolidColorBrush scb)
				{
					return scb.Color;
				}
				return Color.Default;
			}
			set
			{
				_Circle.Fill = new SolidColorBrush(value);
			}
		}
		public Color Stroke
		{
			get
			{
				// As with Color, a stroke that is not a solid brush reads back as Color.Default.
				if (_Circle.Stroke is SolidColorBrush scb)
				{
					return scb.Color;
				}
				return Color.Default;
			}
			set
			{
				_Circle.Stroke = new SolidColorBrush(value);
			}
		}
		public double CircleOpacity
		{
			get
			{
				return _Circle.Opacity;
			}
			set
			{
				_Circle.Opacity = value;
			}
		}
		public static readonly BindableProperty CircleSizeProperty = Common.BindableProperty("CircleSize", typeof(double), typeof(CircleLabel), false, null, BindingMode.OneWay);
		/// <summary>
		/// The getter reads only the width, which stays equal to the height because the setter
		/// always writes both to the same value, keeping the ellipse a circle.
		/// </summary>
		public double CircleSize
		{
			get
			{
				return _Circle.WidthRequest;
			}
			set
			{
				_Circle.WidthRequest = value;
				_Circle.HeightRequest = value;
			}
		}
		public double StrokeThickness
		{
			get
			{
				return _Circle.StrokeThickness;
			}
			set
			{
				_Circle.StrokeThickness = value;
			}
		}
		public static readonly BindableProperty IsCircleVisibleProperty = Common.BindableProperty("IsCircleVisible", typeof(bool), typeof(CircleLabel), false, null, BindingMode.OneWay);
		public bool IsCircleVisible
		{
			get
			{
				return (bool)GetValue(IsCircleVisibleProperty);
			}
			set
			{
				// The ellipse visibility is applied on every set, but the stored value only
				// changes when it differs from the current one.
				_Circle.IsVisible = value;
				if (value != IsCircleVisible)
				{
					SetValue(IsCircleVisibleProperty, value);
				}
			}
		}
		public static readonly BindableProperty FontSizeProperty = Common.BindableProperty("FontSize", typeof(double), typeof(CircleLabel), false, null, BindingMode.OneWay);
		public double FontSize
		{
			get
			{
				return _Label.FontSize;
			}
			set
			{
				_Label.FontSize = value;
			}
		}
		public FontAttributes FontAttributes
		{
			get
			{
				return _Label.FontAttributes;
			}
			set
			{
				_Label.FontAttributes = value;
			}
		}
		public string FontFamily
		{
			get
			{
				return _Label.FontFamily;
			}
			set
			{
				_Label.FontFamily = value;
			}
		}
		public static readonly BindableProperty TextColorProperty = Common.BindableProperty("TextColor", typeof(Color), typeof(CircleLabel), false, null, BindingMode.OneWay);
		public Color TextColor
		{
			get
			{
				return _Label.TextColor;
			}
			set
			{
				_Label.TextColor = value;
			}
		}
		public static readonly BindableProperty TextProperty = Common.BindableProperty("Text", typeof(string), typeof(CircleLabel), false, null, BindingMode.OneWay);
		public string Text
		{
			get
			{
				return _Label.Text;
			}
			set
			{
				var v = value;
				// Truncation happens only when Text is set, so MaxLength must be set first. For
				// example, with MaxLength 3, "ABCDE" becomes "ABC". A null value passes through
				// unchanged.
				if (MaxLength > 0 && v?.Length > MaxLength)
				{
					v = v.Substring(0, MaxLength);
				}
				_Label.Text = v;
			}
		}
		public static readonly BindableProperty IsTextVisibleProperty = Common.BindableProperty("IsTextVisible", typeof(bool), typeof(CircleLabel), false, null, BindingMode.OneWay);
		public bool IsTextVisible
		{
			get
			{
				return _Label.IsVisible;
			}
			set
			{
				_Label.IsVisible = value;
			}
		}
		public Thickness LabelMargin
		{
			get
			{
				return _Label.Margin;
			}
			set
			{
				_Label.Margin = value;
			}
		}
		public double LabelWidth
		{
			get
			{
				return _Label.WidthRequest;
			}
			set
			{
				_Label.WidthRequest = value;
			}
		}

		/// <summary>
		/// -1, or any value that is zero or less, turns truncation off.
		/// </summary>
		public int MaxLength { get; set; } = -1;
		public MyList<View> CustomViews { get; set; } = new MyList<View>();
		public CircleLabel()
		{
			// This stores true and makes the ellipse visible from the start.
			IsCircleVisible = true;
			// The circle is added before the label, so the label draws on top of it.
			Children.Add(_Circle);
			Children.Add(_Label);
			// Views added later are appended after the label, so they draw above both the circle
			// and the text.
			CustomViews.OnItemAdded += CustomViews_OnChildAdded;
		}

		private void CustomViews_OnChildAdded(object sender, ValueEventArgs<View> e)
		{
			Children.Add(e.Value);
		}
	}
}
