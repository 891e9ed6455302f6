/*
 * Starts the app: it restores the saved API server address and offline flag, shows a loading
 * screen, sets up the local database, loads system settings, then picks the first real page. Init
 * runs from the constructor without being awaited, and each failure path either shows a message
 * through SetPage or falls back to InfoPage. SetPage polls every three seconds until the network
 * is up and settings load, then reruns Init from the top. SetMainPage can swap in a new PreLoad
 * when the logged-in user's entry names another server, so the whole sequence repeats against that
 * address.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using ObdeTec.Views;
using ObdeTec.Views.Api;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    /// APP預載頁<br></br>
    /// 初始化UD、連線參數
    /// </summary>
    public class PreLoad : ContentPage
    {
        public PreLoad()
        {
            Init();
        }

        public async Task Init()
        {
            try
            {
                var cacheUrl = await Cache.GetPropertieAsync("ApiServerUrl");
                if (!cacheUrl.IsNull())
                {
                    ApiRequest.ApiServerUrl = cacheUrl;
                }

                // A missing or unparseable cached value leaves isOffLine false, so offline mode is
                // off unless it was saved as a parseable true.
                bool.TryParse(await Cache.GetPropertieAsync("IsOffLine"), out bool isOffLine);
                ApiRequest.IsOffLine = isOffLine;
                OffLine.Init();

                // With no network and offline mode off, nothing can be loaded, so the message page
                // takes over and keeps retrying; return stops this run.
                if (!Common.IsOnline && !ApiRequest.IsOffLine)
                {
                    SetPage("無網路");
                    return;
                }

                // The loading screen is shown before the database and settings work so the page is
                // not blank while it runs.
                var stack = new StackLayout() { BackgroundColor = Color.FromHex("00AB4E"), Padding = new Thickness(20, 20) };
                var stackLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children = {
                        new Label {
                            Text = "讀取中，請等待。。。",
                            TextColor = Color.White,
                            FontSize = 25,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            HorizontalTextAlignment = TextAlignment.Center
                        },
                        new ActivityIndicator
                        {
                            Margin = new Thickness(0, 20, 0, 0),
                            WidthRequest = 100,
                            HeightRequest = 100,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            IsRunning = true,
                            Scale = Common.CurrentApp.IsIOS ? 3 : 1,
                            Color = Color.Orange
                        }
                    }
                };

                stack.Children.Add(stackLayout);
                Content = stack;

                DBHelper.InitDBLite();

                if (!await SystemSettings.LoadSystem())
                {
                    // Two cases get different messages: offline mode without network (offline
                    // settings could not be read) or any other load failure (server unreachable).
                    if (!Common.IsOnline && ApiRequest.IsOffLine)
                        SetPage("讀取離線設定失敗，請先連線下載數據");
                    else
                        SetPage("無法連接伺服器，請稍後重新嘗試");

                    return;
                }

                GlobalStyle.Init();
                Settings.Init();
                OffLine.SetOffLine();
                // Saves the offline flag as the next launch's starting value; the call is not
                // awaited.
                Cache.SetPropertieAsync("IsOffLine", ApiRequest.IsOffLine.ToString(), "Propertie");

                // When AppHtmlPage.LoadDefault yields a page, it replaces the login and main page
                // choice, and the return also skips the version check.
                if (AppHtmlPage.LoadDefault() is AppHtmlPage alarmPage)
                {
                    Common.CrossCommon.SetStatusBarColor(false);
                    Common.CurrentApp.SetMainPage(alarmPage, true);
                    return;
                }

                // If user data fails to load or the user is not logged in, the token is cleared so
                // no stale session is used, and InfoPage is shown.
                if (!await UserDatas.Load() || Common.UD?.IsLogined != true)
                {
                    ApiRequest.Token = null;
                    Application.Current.MainPage = new NavigationPage(new InfoPage()) { BarBackgroundColor = GlobalStyle.MainColor };
                }
                else
                {
                    // Only admins restore a cached app mode, and not when ApiRequest.AppMode is
                    // "2"; a value that IsNull rejects leaves App.AppMode unchanged.
                    var isCacheAppMode = Common.IsAdmin && ApiRequest.AppMode != "2";
                    string cacheAppMode = null;
                    if (isCacheAppMode)
                    {
                        cacheAppMode = await Cache.GetPropertieAsync("AppMode");
                        isCacheAppMode = cacheAppMode != null;
                    }
                    if (isCacheAppMode && !cacheAppMode.IsNull())
                        App.AppMode = cacheAppMode;

                    SetMainPage();
                    new SysLog()
                    {
                        CodeActionType = SysLogActionType.進入APP,
                        ProId = "SYS_LOGIN",
                        ProName = "登錄",
                        ActionUserId = Common.UD.Id,
                    }.Save();
                }

                // Runs only after a main or info page was chosen without an early return.
                Base.AppVersion.Check();
            }
            catch (Exception ex)
            {
                // Any exception is logged and the app falls back to InfoPage.
                Common.WriteError(ex);
                Application.Current.MainPage = new NavigationPage(new InfoPage()) { BarBackgroundColor = GlobalStyle.MainColor };
            }
        }

        private async void SetPage(string msg)
        {
            var stack = new StackLayout {Padding = new Thickness(20, 20),
                Children = { 
                    new Label {
                        Text = msg,
                        FontSize = 50,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Margin = new Thickness(0, 100)
                    }
                }
            };
            Content = stack;

            // Keeps the message visible for three seconds, then checks every three seconds until
            // both the network and LoadSystem succeed.
            await Task.Delay(3000);

            while (!Common.IsOnline || !await SystemSettings.LoadSystem())
            {
                await Task.Delay(3000);
            }

            // Restarts the full sequence, which rebuilds the loading screen and loads settings
            // again.
            Init();
        }

        public static void SetMainPage()
        {
            try
            {
                // Finds the UserSettings entry whose Name equals the user's NO_USER to see whether
                // that user needs another server.
                var no_user = Common.UD?.NO_USER;
                if (!no_user.IsNull())
                {
                    var ss = Common.Xaml?.Root?.Elements("UserSettings");
                    if (ss != null)
                    {
                        foreach (var s in ss)
                        {
                            if (s.Element("Name")?.Value == no_user)
                            {
                                var url = s.Element("ApiServerUrl")?.Value;
                                if (!url.IsNull() && ApiRequest.ApiServerUrl != url)
                                {
                                    ApiRequest.ApiServerUrl = url;
                                    // This user's entry names a different server, so switch to it
                                    // and restart the preload, which reads the saved address.
                                    // Settings are then loaded from that server, and the return
                                    // skips the default main page.
                                    Cache.SetPropertie("ApiServerUrl", url);
                                    Application.Current.MainPage = new PreLoad();
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Reached when no matching entry names a different server.
            Common.CurrentApp.SetMainPage();
        }
    }
}
