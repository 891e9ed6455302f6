/*
 * Represents one row of a selector list and handles taps on it. In single-choice mode a tap closes
 * the page when configured, writes the row's value into the page's control (plus its data and text
 * for ISelector controls) and reports it through OnSelected. In multi-choice mode a tap toggles
 * IsSelected, whose setter keeps the checkbox icon and the page's SelectedItems list in step.
 */
using ObdeTec.Controls;
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using Xamarin.Forms;

namespace ObdeTec.Models
{
	public class SelectorPageItemModel : IModel
	{
		public SelectorPage Parent { get; set; }
		public string Value { get; set; }
		bool _IsSelected;
		public bool IsSelected
		{
			get
			{
				return _IsSelected;
			}
			set
			{
				_IsSelected = value;
				Icon = value ? (ImageSource)"icon_checkbox_status_correct" : "icon_checkbox_status_empty";
				OnPropertyChanged(nameof(IsSelected), nameof(Icon), nameof(BackgroundColor));
				if (value)
					Parent.SelectedItems.Add(this);
				else
					Parent.SelectedItems.Remove(this);
				// Enforces the page's Limit by deselecting the oldest pick, and each false
				// assignment re-enters this setter and removes that item. With Limit 2 and A and B
				// chosen, choosing C drops A. A Limit of 0 means no cap.
				while (Parent.Limit > 0 && Parent.SelectedItems.Count > Parent.Limit)
				{
					Parent.SelectedItems[0].IsSelected = false;
				}
			}
		}
		public double RowHeight => Parent.RowHeight;
		public Color BackgroundColor { get; set; }
		public string Text { get; set; }
		ImageSource _Icon;
		public ImageSource Icon
		{
			get
			{
				// Rows without an assigned icon fall back to the generic list image.
				return _Icon ?? "icon_list";
			}
			set
			{
				_Icon = value;
			}
		}
		public Command Click { get; set; }
		public double Width => Parent.IconWidth;
		public double Height => Parent.IconHeight;

		public LayoutOptions HorizontalOptions { get; set; }
		public Thickness Margin { get; set; }
		public bool IsVisible { get; set; } = true;
		public SelectorPageItemModel(SelectorPage page)
		{
			Parent = page;
			Click = new Command(Clicked);
		}
		async void Clicked()
		{
			try
			{
				if (!Parent.IsMulti)
				{
					if (Parent.IsSubmitPop)
						await Parent.Navigation.PopAsync();
					// The row's own Value wins. If it is empty, the data field named by ValueField
					// is used, or "id" when ValueField is empty.
					var value = Value.Default(() => Data.Get(Parent.ValueField.Default("id")));
					if (Parent.Control != null)
					{
						if (Parent.Control is ISelector selector)
						{
							selector.Text = Data.Get(Parent.DisplayField.Default("name"));
							selector.IsSelectored = true;
							selector.SelectedItem = Data;
							selector.Text = Text;
						}

						Parent.Control.Value = value;
					}
					Parent.OnSelected(new ApiDatas<SelectorPageItemModel>(this, Data, value));
				}
				else
					IsSelected = !IsSelected;
			}
			catch (Exception exc)
			{
				exc.WriteError();
			}
		}

		public void Remove()
		{
			Parent.Model.Items.Remove(this);
		}
	}
}
