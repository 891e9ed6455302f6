/*
 * A Xamarin.Forms control that shows a set of checkable items and exposes the checked ones as one
 * comma-joined string. Items come from the field's data rows, or from ones already supplied, when
 * the control gets a parent. They are then bound to the Main layout through the template named
 * after Mode. Setting Value checks the matching items after a one-second delay.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Diagnostics;

namespace ObdeTec.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CheckButtonGroup : IContentView
	{
		public enum CheckButtonGroupMode
        {
			Button,
			IconLabel,
			Radio
        }

		public CheckButtonGroupMode Mode { get; set; }

		public Color CheckedColor { get; set; }

		public ImageSource CheckedIcon { get; set; } = "icon_checkbox_status_correct";

		public ImageSource UnCheckedIcon { get; set; } = "icon_checkbox_status_empty";

		public int Limit { get; set; } = 1;

		public ObservableCollection<CheckButtonGroupItemModel> Items { get; set; } = new ObservableCollection<CheckButtonGroupItemModel>();

		public double FontSize { get; set; } = -1;

		public override string Value
        {
            get
            {
				// Joins the checked values in Items order, so checked A and C give "A,C". When
				// nothing is checked the result is null, not an empty string, and every read also
				// writes the result back to base.Value.
				var value = Items.Where(i => i.IsChecked).Select(i => i.Value);
				string result = null;
				if (value != null && value.Count() != 0)
					result = string.Join(",", value);

				base.Value = result;

				return result;
            }
            set
			{
                base.Value = value;
                SetValueDelayAsync(value);
			}
        }

		public string FieldName
		{
			set
			{
				Field.Field = value;
			}
		}

		public string Text
		{
			get { return Field.Name; }
			set
			{
				// Only the first assignment made while Field.Name is null takes effect; later ones
				// are ignored.
				if (Field.Name == null)
					Field.Name = value;
			}
		}

		public bool IsAllowBlank
		{
			get { return Field.IsAllowBlank; }
			set { Field.IsAllowBlank = value;}
		}

		public event EventHandler<ValueEventArgs> Changed;

		public void OnChanged(ValueEventArgs e)
		{
			Changed?.Invoke(this, e);
		}

		public CheckButtonGroup()
		{
			Field = Factory.CreateField(null, this);
			InitializeComponent();
		}

		public CheckButtonGroup(FieldSettings fs)
			: base(fs)
        {
			InitializeComponent();
		}



		private void BindDatas(List<Dictionary<string, string>> datas)
        {
			datas.Each(d => Items.Add(new CheckButtonGroupItemModel
			{
				Value = d.Get(Field.ValueField),
				Text = d.Get(Field.DisplayField),
				Parent = this
			}));
		}

		async void SetValueDelayAsync(string value)
        {
			if (value.IsNull())
				return;

			await Task.Delay(1000);

			// Matching is exact per item: "A,C" checks items with Value A or C and unchecks all
			// others, and since parts are not trimmed, "A, C" would not match C.
			var l = value.Split(',').ToList();
			Items.Each(i => i.IsChecked = l.Contains(i.Value));
		}

		protected override async void OnParentSet()
		{
			base.OnParentSet();

			// Supplied items are kept and only given this control as Parent; otherwise items are
			// built from Field.Datas, fetched through CreateDatasAsync when IsNull reports none.
			if (Items.Count==0)
            {
				if (Field.Datas.IsNull())
					Field.Datas = await Field.CreateDatasAsync(null, null);

				BindDatas(Field.Datas);
            }
			else
            {
				Items.Each(i => i.Parent = this);
            }


			// Resources must hold a DataTemplate keyed Button, IconLabel or Radio to match Mode.
			BindableLayout.SetItemTemplate(Main, Resources[Mode.ToString()] as DataTemplate);
			BindableLayout.SetItemsSource(Main, Items);
        }
	}
}
