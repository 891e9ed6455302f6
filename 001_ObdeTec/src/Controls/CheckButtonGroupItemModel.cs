/*
 * One button in a check group; its color, icon and font size all come from Parent, which must be
 * set before these are read or the button is clicked. A click toggles the button under the
 * parent's Limit rule: -1 lets every button toggle freely, 1 makes the group single-select, and
 * any other value caps how many buttons may be checked. Checking a button reports its Value to the
 * parent, and property change notices refresh the bound views.
 */
using System;
using System.Linq;
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
	public class CheckButtonGroupItemModel : IModel
	{
		public CheckButtonGroup Parent;
		public Color Color
		{
			get
			{
				if (!IsChecked)
				{
					return GlobalStyle.ButtonColor;
				}
				return Parent.CheckedColor;
			}
		}
		public override ImageSource Image
		{
			get
			{
				if (!IsChecked)
				{
					return Parent.UnCheckedIcon;
				}
				return Parent.CheckedIcon;
			}
		}
		public double Width { get; set; } = 120;
		public string Text { get; set; }
		public string Value { get; set; }
		/// <summary>
		/// A negative parent FontSize means the group has no size of its own, so the global style
		/// size is used.
		/// </summary>
		public double FontSize
		{
			get
			{
				if (Parent.FontSize >= 0)
				{
					return Parent.FontSize;
				}
				return GlobalStyle.FontSize;
			}
		}
		private bool _IsChecked;
		public bool IsChecked
		{
			get
			{
				return _IsChecked;
			}
			set
			{
				_IsChecked = value;
				if (IsChecked)
				{
					// Only checking raises the parent's change event; unchecking only refreshes
					// the bindings.
					Parent.OnChanged(new ValueEventArgs() { Value = Value });
				}
				// IsChecked2 is named too because it is derived from IsChecked and has no setter
				// of its own.
				OnPropertyChanged("Color", "Image", "IsChecked", "IsChecked2");
			}
		}
		public bool IsChecked2
		{
			get
			{
				return !IsChecked;
			}
		}
		public Command Click { get; set; }
		public CheckButtonGroupItemModel()
		{
			Click = new Command(Clicked);
		}
		private void Clicked()
		{
			// In single-select mode a checked button ignores clicks, so once picked it is never
			// unchecked by its own tap.
			if (IsChecked && Parent.Limit == 1)
			{
				return;
			}
			switch (Parent.Limit)
			{
				case -1:
					IsChecked = !IsChecked;
					break;
				case 1:
				{
					// Each other button is cleared first, and every clear sends its own property
					// notices.
					Parent.Items.Each(i =>
					{
						if (i != this)
						{
							i.IsChecked = false;
						}
					});
					IsChecked = !IsChecked;
					break;
				}
				default:
				{
					// Only other checked buttons are counted. With Limit 3 and two others checked,
					// 2 < 3 so the toggle goes ahead; with three checked, a short toast appears
					// instead.
					var checkCount = Parent.Items.Where(i => i.IsChecked && i != this);

					if (checkCount != null && checkCount.Count() >= Parent.Limit)
					{
						MessageBox.Toast("已超過可選數量", ToastLength.Short);
						return;
					}
					else
					{
						IsChecked = !IsChecked;
					}
					break;
				}
			}
		}
	}
}
