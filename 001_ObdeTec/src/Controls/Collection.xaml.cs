/*
 * A view that lists the page named by Field.NextField and that page's repeat pages, formatting
 * each with its own form data. With no Mode, each page becomes an object with a Text value, which
 * BindableLayout binds to Main. Otherwise the XAML that Mode names is filled in and parsed into a
 * view for each page. Init rebuilds the list on construction and again on every Appearing event of
 * the parent. Errors are logged and leave Main as it stood when they happened.
 */
using System;
using System.Collections.Generic;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Collection : IContentView, IControl
	{
		/// <summary>
		/// The explicit interface member reads and writes the base view's IsEnabled.
		/// </summary>
		bool IControl.IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				base.IsEnabled = value;
			}
		}
		public Collection(FieldSettings fs) : base(fs)
		{
			InitializeComponent();
			Init();
			Field.Parent.Event.AddEvent(EventType.Appearing, Init);
		}
		private void Init()
		{
			try
			{
				Main.Children.Clear();
				// With an empty Format or an unknown next page, Main stays cleared.
				if (Field.Format.IsNull() || !Field.Parent.PageSettings.ContainsKey(Field.NextField))
				{
					return;
				}
				PageSettings p = Field.Parent.PageSettings[Field.NextField];
				if (Field.Mode.IsNull())
				{
					List<object> ds = new List<object>();
					AddText(ds, p);
					if (p.IsRepeat)
					{
						foreach (var y in p.RepeatPages)
						{
							AddText(ds, y);
						}
					}
					BindableLayout.SetItemsSource(Main, ds);
				}
				else
				{
					string xaml = Field.Parent.Xaml.GetXaml(Field.Mode);
					if (xaml.IsNull())
					{
						return;
					}
					else
					{
						AddXaml(xaml, p);
						if (p.IsRepeat)
						{
							foreach (PageSettings y in p.RepeatPages)
							{
								AddXaml(xaml, y);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				WelretraCommon.Essentials.Common.WriteError(ex);
			}
		}
		private void AddXaml(string xaml, PageSettings p)
		{
			// The XAML text is formatted with the page's data before it is parsed, so data values
			// become part of the markup.
			Main.Children.Add(AppExtend.XamlView(StringFormat.Format(xaml, Field.Parent.GetFormDatas(p.PageID))));
		} private void AddText(List<object> ds, PageSettings p)
		{
			ds.Add(new { Text = StringFormat.Format(Field.Format, Field.Parent.GetFormDatas(p.PageID)) });
		}
	}
}
