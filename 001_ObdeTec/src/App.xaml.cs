/*
 * Bootstraps the Xamarin.Forms app: the constructor registers this instance, loads resources, runs
 * InitExtend, seeds the IsOnline flag and hooks connectivity and crash handlers before showing
 * PreLoad. ConnectivityChanged keeps the shared IsOnline flag and resource in step and, when that
 * state flips, offers to switch offline mode. OnSleep and OnResume toggle IsRuning, which gates
 * connectivity handling, and raise Sleeped and Resumed.
 */
using ObdeTec.Controls.Converter;
using ObdeTec.Interface;
using ObdeTec.Spec;
using ObdeTec.Views;
using ObdeTec.Views.User;
using WelretraCommon;
using WelretraCommon.Essentials;

using System;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net;
using Syncfusion.Licensing;

namespace ObdeTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application, IApp
    {
        /// <summary>
        /// Overwritten from ApiRequest.AppMode in InitExtend; SetMainPage compares it with "2" to
        /// pick the tabbed root page.
        /// </summary>
        public static string AppMode = "1";

        #region Property
        public bool IsIOS => Device.RuntimePlatform == Device.iOS;
        /// <summary>
        /// Explicit member so callers holding IApp read the Application's current root page.
        /// </summary>
        Page IApp.MainPage => base.MainPage;

        public event EventHandler Resumed;

        public event EventHandler Sleeped;

        /// <summary>
        /// OnSleep clears it and OnResume sets it again; ConnectivityChanged ignores events while
        /// it is false.
        /// </summary>
        public bool IsRuning { get; set; } = true;
        #endregion

        public App()
        {
            try
            {
                Common.CurrentApp = this;
                InitializeComponent();
                SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
                // Runs after InitializeComponent because it writes converters into
                // App.Current.Resources, and before the first page is created.
                InitExtend();

                // True only for full Internet access; ConstrainedInternet counts as offline.
                Resources["IsOnline"] = WelretraCommon.Essentials.Common.IsOnline = (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet);

                Xamarin.Essentials.Connectivity.ConnectivityChanged += (s, e) =>
                {
                    ConnectivityChanged(e.NetworkAccess);
                };

                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    // Both global handlers close any progress dialog before logging the exception.
                    MessageBox.CloseProgress(".ctor");
                    WelretraCommon.Essentials.Common.WriteError(e.ExceptionObject as Exception);
                };

                TaskScheduler.UnobservedTaskException += (s, e) =>
                {
                    MessageBox.CloseProgress(".ctor");
                    WelretraCommon.Essentials.Common.WriteError(e.Exception);
                };

                MainPage = new PreLoad();
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        public void ConnectivityChanged(NetworkAccess? access = null)
        {
            try
            {
                if (!Common.CurrentApp.IsRuning)
                    return;
                // A null argument, as from OnResume, re-reads the current network state.
                access ??= Xamarin.Essentials.Connectivity.NetworkAccess;

                var isOldOnline = WelretraCommon.Essentials.Common.IsOnline;

                Resources["IsOnline"] = WelretraCommon.Essentials.Common.IsOnline = (access == NetworkAccess.Internet);

                // Only a flip of the online state reaches the switch. Example: Internet to
                // ConstrainedInternet turns IsOnline from true to false and shows the
                // limited-network toast; ConstrainedInternet to None leaves it false and shows
                // nothing.
                if (isOldOnline != WelretraCommon.Essentials.Common.IsOnline)
                {
                    switch (access)
                    {
                        case NetworkAccess.ConstrainedInternet:
                            MessageBox.Toast("網路受限", ToastLength.Long);
                            break;
                        case NetworkAccess.Internet:
                            {
                                // Unless the API layer is offline, regaining Internet does nothing
                                // more; a logged-in user still in offline mode is asked whether to
                                // leave it.
                                if (!WelretraCommon.Essentials.ApiRequest.IsOffLine)
                                    return;
                                if (Common.UD?.IsLogined == true && OffLine.IsOffLineMode)
                                {
                                    MessageBox.Confirm("網路已連接，是否返回並刷新列表？", null, () =>
                                    {
                                        OffLine.ChangeOffLine(false);
                                    });
                                    return;
                                }
                            }
                            break;
                        default:
                            // A logged-in user not yet in offline mode gets a confirm to enter it
                            // instead of the disconnected message.
                            if (WelretraCommon.Essentials.ApiRequest.IsOffLine)
                            {
                                if (Common.UD?.IsLogined == true && !OffLine.IsOffLineMode)
                                {
                                    MessageBox.Confirm("網路已斷開,是否返回並刷新列表？", null, () =>
                                    {
                                        OffLine.ChangeOffLine(true);
                                    });
                                    return;
                                }
                            }
                            MessageBox.Show("網路已斷開");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        public static void InitExtend(AppCommonDelegate d = null)
        {
            AppMode = WelretraCommon.Essentials.ApiRequest.AppMode;
            WelretraCommon.Essentials.Common.Paths[PathType.Image] = FileManage.FilePath("images");
            WelretraCommon.Essentials.Common.Paths[PathType.Error] = FileManage.FilePath("error");

            // A null argument falls back to a default AppCommonDelegate.
            D.Delegate = d ?? new AppCommonDelegate();
            App.Current.Resources["BoolConverter"] = new BoolConverter();
            App.Current.Resources["InverseConverter"] = new InverseBoolConverter();
            App.Current.Resources["ColorConverter"] = new ColorConverter();
            App.Current.Resources["StringConverter"] = new StringConverter();
            App.Current.Resources["JsonConverter"] = new JsonConverter();
        }

        public void SetMainPage(Page page, bool isNavigation = true)
        {
            // With isNavigation the page is wrapped in a NavigationPage whose bar takes
            // GlobalStyle.MainColor.
            Current.MainPage = isNavigation ? new NavigationPage(page) : page;
            if (isNavigation)
                (Current.MainPage as NavigationPage).BarBackgroundColor = GlobalStyle.MainColor;
        }

        public void SetMainPage()
        {
            if (AppMode == "2")
                Current.MainPage = new MainTabbedPage();
            else
                Current.MainPage = new MainPage();
        }

        protected override void OnSleep()
        {
            IsRuning = false;
            Sleeped?.Invoke(this, new EventArgs());
        }

        protected override async void OnResume()
        {
            IsRuning = true;
            // Connectivity changes during sleep were skipped by the IsRuning check, so after one
            // second the state is re-read before Resumed is raised.
            await Task.Delay(1000);
            ConnectivityChanged();

            Resumed?.Invoke(this, new EventArgs());
        }
    }
}
