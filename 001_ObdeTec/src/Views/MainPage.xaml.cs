/*
 * Hosts the app's flyout shell in popover mode. NavigateFromMenu wraps each chosen page in a
 * NavigationPage styled with the global bar colors, installs it as the detail and closes the
 * flyout. Init(true) resets the detail to a blank ContentPage and hides the flyout. Exceptions in
 * both are logged through Common.WriteError instead of being thrown.
 */
using ObdeTec.Views.Api;
using ObdeTec.Views.User;
using WelretraCommon.Essentials;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
	[DesignTimeVisible(false)]
    public partial class MainPage : FlyoutPage
    {
        /// <summary>
        /// Starts as this page itself and becomes the unwrapped page on each menu navigation.
        /// </summary>
        public Page CurrentPage;
        /// <summary>
        /// Holds the most recent wrapper built by CreatePage and is replaced on every menu
        /// navigation.
        /// </summary>
        NavigationPage CurrentNavigationPage;
        public MainPage()
        {
            InitializeComponent();
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
            this.CurrentPage = this;
            Init();
            
            if (CurrentNavigationPage != null)
            {
                CurrentNavigationPage.BarBackgroundColor = GlobalStyle.MainColor;
            CurrentNavigationPage.BarTextColor = GlobalStyle.TitleColor;
            }
        }

        public void Init(bool isInit = false)
        {
            try
            {
                // Without the flag, the call does nothing, so the constructor's Init() leaves
                // Detail untouched.
                if (isInit)
                {
                    IsPresented = false;
                Detail = new ContentPage();
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        public async Task NavigateFromMenu(Page page)
        {
            try
            {
                CurrentPage = page;
                var displayPage = CurrentNavigationPage = CreatePage(page);
                if (displayPage != null && Detail != displayPage)
                {
                    Detail = displayPage;
                    // On Android the flyout stays open for 100 ms after the new detail is set,
                    // then it is hidden.
                    if (Device.RuntimePlatform == "Android")
                        await Task.Delay(100);
                    IsPresented = false;
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Returns a new wrapper on each call, so two calls with the same page give two distinct
        /// NavigationPage objects.
        /// </summary>
        public static NavigationPage CreatePage(Page page)
        {
            return new NavigationPage(page)
            {
                BarBackgroundColor = GlobalStyle.MainColor,
            BarTextColor = GlobalStyle.TitleColor,
            }; ;
        }


    }
}
