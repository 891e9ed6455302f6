/*
 * A layout that shows a child view only when a condition on a string dictionary holds. The
 * condition is either a script, which passes only when its result parses as true, or a comparison
 * of Check and Value after both are formatted with the data. IsReverse inverts the result. Setting
 * Data clears the children and adds Content, or a new view built from Template, when the check
 * passes.
 */
using System.Collections.Generic;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
	[ContentProperty("Content")]
	public class CheckTemplate : StackLayout, IData
	{
		public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(CheckTemplate), false, null, BindingMode.OneWay);
		public Dictionary<string, string> Data
		{
			get
			{
				return GetValue(DataProperty) as Dictionary<string, string>;
			}
			set
			{
				SetValue(DataProperty, value);
				Children.Clear();
				if (CheckData(value, out View v, this))
				{
					Children.Add(v);
				}
			}
		}
		public string Check { get; set; }
		public string Value { get; set; }
		public string JavaScript { get; set; }
		public bool IsReverse { get; set; }
		public View Content { get; set; }
		public DataTemplate Template { get; set; }
		public bool CheckData(Dictionary<string, string> data, out View v, Element el = null, IModel m = null)
		{
			WelretraCommon.Essentials.Common.WriteLine("CheckData:", data);
			bool b;
			if (!JavaScript.IsNull())
			{
				// A failed parse counts as false, so a script result that is not a boolean hides
				// the content.
				b = bool.TryParse(new MyJavaScript()
				{
					Element = el,
					Data = data ?? m?.Data,
				}.Execute(JavaScript), out var o) && o;
			}
			else
			{
				b = StringFormat.Format(Check, data) == StringFormat.Format(Value, data);
			}
			if (IsReverse)
			{
				b = !b;
			}
			v = null;
			if (b)
			{
				if (Content != null)
				{
					// A model, when one is given, becomes Content's binding context; otherwise the
					// existing context is kept.
					if (m != null)
					{
						Content.BindingContext = m;
					}
					v = Content;
				}
				else if (Template?.CreateContent() is View temp)
				{
					v = temp;
				}
				else
				{
					// With no Content and no Template that builds a View, the check reports false,
					// so callers never add a null view.
					b = false;
				}
			}
			return b;
		}
	}
}
