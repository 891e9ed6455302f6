/*
 * Shows a home page whose title and layout come from a cached settings document. The constructor
 * hides the navigation bar, records the page as current and starts Init. Init picks a
 * host-specific title, preferring Title2 in app mode "2", and shows the cached "Main" view if one
 * exists. Any failure sends the user to LoginPage.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using WelretraCommon;

using static WelretraCommon.Extend;
using static WelretraCommon.Essentials.Common;
using static WelretraCommon.Essentials.ApiRequest;

using static ObdeTec.AppExtend;
using static ObdeTec.MessageBox;

using ObdeTec.Controls;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InfoPage : IContentPage
    {
        public InfoPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            Common.PageInfo.CurrentPage= this;
            Init();
        }



        public async override void Init()
        {            
            string title = "物業管理";
            try
            {
                // Init is async void, so the constructor returns before this load finishes and
                // Content may change after the page is shown.
                Xaml = await XamlSettings.LoadFromCacheAsync("HomeInfo");
                if (Xaml?.IsSuccess ?? false)
                {
                    Session   = Xaml.Root?.Element("HostSetting")?.Element(WelretraCommon.Essentials.ApiRequest.Host).ToDictionary();
                    if(App.AppMode=="2")
                    {
                        // If both Title2 and Title are empty, the fallback below restores the
                        // default title, so the title is never left empty.
                        title = Session.Get("Title2");
                        if(title.IsNull())
                            title = Session.Get("Title");
                    }
                    else
                    {
                        title = Session.Get("Title");
                    };
                    if (title.IsNull())
                        title = "物業管理";

                    var bv = Xaml.XamlView("Main");
                    if (bv == null) 
                    {
                        // Without a cached Main view, the page keeps its own XAML and only its
                        // label text changes.
                        HomeTitleLabel.Text=title;
                        return;
                    }
                    var v = bv.FindView("HomeTitleLabel") as Label;
                    if(v!=null)
                        v.Text=title;
                    // The cached view's label gets the title because the page's own HomeTitleLabel
                    // stops being displayed once Content is replaced.
                    Content = bv;

                }
                else
                {
                    HomeTitleLabel.Text = "物業管理";
                }
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress();
                WriteError(ex);
                await Navigation.PushAsync(new LoginPage());
                Navigation.RemovePage(this);
            }
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Re-registering on each appearance makes this page current again when the user
            // returns from another page.
            Common.PageInfo.CurrentPage= this;

        }
    }
}
