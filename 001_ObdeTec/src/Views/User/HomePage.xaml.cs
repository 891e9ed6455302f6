/*
 * Builds the home page from a MenuPageModel that arrives once through an "Init" message, showing a
 * progress indicator while the model's layout and favorites load.
 */
using Newtonsoft.Json.Linq;
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static WelretraCommon.Essentials.Common;
using Plugin.Media;
using Xamarin.Essentials;
using System.Reflection.Emit;

namespace ObdeTec.Views.User
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomePage : ContentPage
	{
		public static HomePage Current;
		public bool IsReady { get; set; }
		public HomePage()
		{
			Current = this;
			InitializeComponent();
			// The handler unsubscribes itself first, so Init runs at most once per page even if
			// "Init" is sent again.
			MessagingCenter.Subscribe<MenuPageModel>(this, "Init", model =>
			{
				MessagingCenter.Unsubscribe<MenuPageModel>(this, "Init");
				Model = model;
				Init();
			}, null);

		}

		MenuPageModel Model;

		protected override void OnAppearing()
		{
			base.OnAppearing();
			Common.PageInfo.CurrentPage = this;
		}
		async void Init()
		{
			MessageBox.OpenProgress(null, "Init");
			PageTitle.Text = Common.UD.Datas.Get("companyName");
			try
			{
				// When XamlView returns null, the page keeps the content from InitializeComponent.
				View xaml = Model.Xaml.XamlView("Home", null, false, false);
				if (xaml != null) Content = xaml;

				await Model.InitFavoriteSource();
				BindingContext = Model;
				// IsReady becomes true only after favorites load and binding succeed; any
				// exception leaves it false.
				IsReady = true;
				MessageBox.CloseProgress("Init");
			}
			catch (Exception r)
			{
				// The progress indicator is closed on the failure path too, so it never stays
				// open.
				MessageBox.CloseProgress("Init");
				MessageBox.Toast("連結服務器失敗", ToastLength.Short);
				Common.WriteError(r);
			}
		}
	}
}
