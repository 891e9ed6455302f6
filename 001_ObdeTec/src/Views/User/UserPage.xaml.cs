/*
 * Builds the user menu page: a bindable list of menu entries whose visibility depends on the app
 * mode, admin rights and a settings filter, plus handlers for each entry. A single Click handler
 * branches on the entry's UserPageType to log out, refresh, switch account or company, open the
 * web site, show error logs or toggle the interface mode, and then hides the flyout. Static
 * helpers list companies from the server or from cached login users in a SelectorPage and rebuild
 * the main page after a choice. A hidden debug popup opens after repeated taps and accepts text
 * commands. The page registers itself in Common.UserMenu and uses App.AppMode ("1" or "2") to
 * decide which navigation stack and layout to use.
 */
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObdeTec.Models;
using ObdeTec.Base;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Threading.Tasks;
using System.Linq;
using ObdeTec.Views.Special;
using System.IO;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Extensions;

namespace ObdeTec.Views.User
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserPage : ContentPage, IUserMenu
    {
        /// <summary>
        /// Binding context for the page; it is created here so Init can fill it before
        /// BindingContext is assigned.
        /// </summary>
        private UserModel Model = new UserModel();
        /// <summary>
        /// Navigation to push pages onto: in mode "2" the page's own stack, otherwise the
        /// navigation of Common.PageInfo.CurrentPage, which is null when no current page is
        /// recorded.
        /// </summary>
        public INavigation MyNavigation
        {
            get
            {
                if (App.AppMode == "2")
                {
                    return this.Navigation;
                }
                else
                {
                    return Common.PageInfo.CurrentPage?.Navigation;
                }
            }
        }
        public UserPage()
        {
            // Registered before InitializeComponent so the rest of the app can reach this menu
            // while the page is still being built.
            Common.UserMenu = this;

            InitializeComponent();
            // Parent must be set before anything binds, because the ClickUser and DebugClick
            // commands of UserModel go through Parent.
            Model.Parent = this;
            Init();
        }
        /// <summary>
        /// Loads the optional XAML override, builds the menu entries, applies visibility through
        /// Arrange, and binds the model last so the view sees the finished list; any exception is
        /// logged rather than thrown out of the constructor.
        /// </summary>
        void Init()
        {
            try
            {
                LoadXaml();
                // Mode "1" adds 30 units of top space, which the bound layout can use.
                if (App.AppMode == "1")
                {
                    Model.TopMargin = new Thickness(0, 30, 0, 0);
                }
                // Entries that start with IsVisible = false stay hidden unless Arrange turns them
                // on for the current mode, user or offline state.
                Model.Items = new ObservableCollection<UserItemModel>
                {
                    new UserItemModel { Text ="個人設定" , Type =UserPageType.UserSettings, Icon="icon_accounts" },
                    new UserItemModel { Text ="開啟網頁版" , Type =UserPageType.OpenWeb, Icon="icon_web" },
                    new UserItemModel { Text ="切換用戶界面" , Type =UserPageType.UserVersion,Color =App.AppMode=="2"?GlobalStyle.TextColor: GlobalStyle.MainColor,IsVisible =false, Icon="icon_change" },
                    new UserItemModel { Text ="切換帳號" , Type =UserPageType.Comp, Icon="icon_compare_arrows" },
                    new UserItemModel { Icon="refresh", Text ="重新整理", Type = UserPageType.Refresh },
                    new UserItemModel { Icon="refresh", Text ="更新離線數據", Type = UserPageType.OffLineDatas,IsVisible =false },
                    new UserItemModel { Text ="顯示錯誤" , Type =UserPageType.ShowError,IsVisible =false, Icon="icon_danger" },
                    new UserItemModel { Text ="設定我的最愛" , Type =UserPageType.Favorite,IsVisible =false, Icon="heart" },
                    new UserItemModel { Icon="icon_user_add", Text ="同戶開通", Type =UserPageType.NewUser,IsVisible =false },
                    new UserItemModel { Icon="logout", Text ="帳號登出", Type = UserPageType.Logout },
                };
                // None of the entries above sets Click, so each ends up sharing the one Click
                // handler, which tells them apart by Type.
                foreach (var item in Model.Items)
                {
                    if (item.Click == null)
                    {
                        item.Click = new Command(Click);
                    }
                }
                // Arrange runs before binding so the first layout already shows the right entries.
                Arrange();
                BindingContext = Model;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Command handler for every menu entry; the command parameter must be the UserItemModel,
        /// and anything else is ignored. After the switch, successful or not, Close hides the
        /// flyout in non-"2" modes.
        /// </summary>
        private async void Click(object o)
        {
            if (o is not UserItemModel item)
            {
                return;
            }
            try
            {
                switch (item.Type)
                {
                    case UserPageType.Password:
                        // Password has no entry in the list built by Init, so this branch runs
                        // only if such an item is added elsewhere.
                        await MyNavigation.PushAsync(new XmlTemplatePage("ChangePassword"));

                        break;
                    // Clears the user session and stored user data, then replaces the main page
                    // with the info page and writes a logout record to the system log.
                    case UserPageType.Logout:
                        Common.UD.Logout();
                        Common.UD.Delete();
                        Common.CurrentApp.SetMainPage(new Views.Api.InfoPage());
                        new SysLog()
                        {
                            CodeActionType = SysLogActionType.SYS_Logout,
                            ProId = "SYS_LOGOUT",
                            ProName = "登出",
                            ActionUserId = Common.UD.Id
                        }.Save();
                        break;
                    case UserPageType.Refresh:
                        Refresh();
                        break;
                    case UserPageType.Comp:
                        // Shows the cross-account company picker; when it returns false it has
                        // already shown a toast or logged the error.
                        await ChangeCompSelecotr(MyNavigation);
                        break;
                    case UserPageType.OpenWeb:
                        var us = ApiRequest.ApiServerUrl.Split('/');
                        var url = $"{us[0]}//{us[2]}/";
                        // The "OpenWeb" setting picks the behavior: "Copy" puts the URL on the
                        // clipboard, "Local" shows it in an in-app HybridWebView, and any other
                        // value opens it with the system launcher.
                        switch (Common.Xaml.GetSetting("OpenWeb"))
                        {
                            case "Copy":
                                Clipboard.SetTextAsync(url);
                                MessageBox.Show("網址已複製到剪貼板");
                                break;
                            case "Local":
                                var page = new ContentPage()
                                {
                                    Content=new HybridWebView()
                                    {
                                        Uri=url
                                    }
                                };
                                await MyNavigation.PushAsync(page);
                                break;
                            default:
                                await Launcher.OpenAsync(url);
                                break;
                        }
                        break;
                    case UserPageType.ShowError:
                        ShowError();
                        break;
                    // Flips the interface mode between "1" and "2", stores it so it persists,
                    // recolors this entry and rebuilds the main page in the new mode.
                    case UserPageType.UserVersion:
                        App.AppMode = App.AppMode == "2" ? "1" : "2";
                        Cache.SetPropertieAsync("AppMode", App.AppMode);
                        item.Color = App.AppMode == "2" ? GlobalStyle.TextColor : GlobalStyle.MainColor;
                        item.OnPropertyChanged(nameof(Color));
                        PreLoad.SetMainPage();
                        break;
                    case UserPageType.UserSettings:
                        await MyNavigation.PushAsync(new UserSettings());
                        break;
                    case UserPageType.NewUser:
                        await MyNavigation.PushAsync(new NewUserPage());
                        break;
                    case UserPageType.OffLineDatas:
                        OffLine.ShowDownLoadBuildings();
                        break;
                    // Relies on Common.Home.Model being a MenuPageModel; any other model type
                    // makes this cast null and the call throws, which the catch logs.
                    case UserPageType.Favorite:
                        (Common.Home.Model as ObdeTec.Models.MenuPageModel).ChangeMode();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Some branches open a progress indicator, so it is closed here in case the
                // failure left it open.
                MessageBox.CloseProgress();
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            Close(item.Type);
        }
        /// <summary>
        /// Opens a popup with one button per entry of the "ChangeApi" setting in the
        /// "SpecialSettings" XAML settings, where each key is the button text and the value is a
        /// server URL.
        /// </summary>
        static async void ChangeApi()
        {
            var mp = new MyPopup();
            var sv = new ScrollView();
            var stack = new StackLayout
            {
                Margin = new Thickness(20, 100),
                BackgroundColor = Color.White,
                Padding = 10
            };
            sv.Content = stack;
            var xs = await XamlSettings.CreateAsync("SpecialSettings");
            var ds = (xs.GetSetting("ChangeApi")).ToDictionary();
            foreach (var key in ds.Keys)
            {
                var bt = new Button { Text = key };
                // Closes the popup first; an empty URL or the one already in use changes nothing.
                bt.Clicked += async (s, e) =>
                {
                    mp.Close();
                    var api = ds.Get(key);
                    if (api.IsNull() || api == ApiRequest.ApiServerUrl) return;

                    // Waits one second after closing the popup before switching server.
                    await Task.Delay(1000);
                    ApiRequest.ApiServerUrl = api;
                    Cache.SetPropertieAsync("ApiServerUrl", api);
                    var isLogin = await UserDatas.Load();
                    // Reloads XAML settings and global styles off the UI thread, after user data
                    // has been reloaded for the new server.
                    await Task.Run(() =>
                      {
                          Common.Xaml.Refresh();
                          GlobalStyle.Init();
                      });
                    // Dropping Common.Home and the request cache makes the next main page be built
                    // from the new server's data, either the main page for a logged-in user or the
                    // login page.
                    Common.Home = null;
                    ApiRequest.ClearCache();
                    if (isLogin)
                    {
                        PreLoad.SetMainPage();
                    }
                    else
                    {
                        LoginPage.Show();
                    }
                };
                stack.Children.Add(bt);
            }
            mp.Content = sv;
            mp.Show();
        }
        /// <summary>
        /// Lets the current user pick one of their companies. Returns false when the server returns
        /// at most one company or a call fails, and true once the picker has been pushed; the
        /// finally block closes the progress indicator on every path, including the early return.
        /// </summary>
        public static async Task<bool> ShowCompSelecotr(INavigation Navigation)
        {
            try
            {
                MessageBox.OpenProgress();
                var ls = await A.Request.GetListAsync("auth/oauth/userCompany?userId=" + Common.UD.Id);
                // A single company leaves nothing to choose, so no picker is shown.
                if (ls?.Count <= 1)
                {
                    return false;
                }
                var id = "id";
                var xs = await XamlSettings.LoadFromCacheAsync("CompSelecotr");
                var sp = new SelectorPage()
                {
                    ContentView = xs?.XamlView()
                };
                sp.Selected += async (s, d) =>
                {
                    MessageBox.OpenProgress();
                    // The picker is keyed by the "id" field, so the selected row's id is the
                    // company id.
                    var companyId = d.Data[id];
                    // The token is refreshed only when the chosen company differs from the stored
                    // "userCompanyId"; the main page is rebuilt either way.
                    if (Common.UD?.Datas.Get("userCompanyId") != companyId)
                    {
                        await UserDatas.RefreshToken(companyId);
                    }
                    PreLoad.SetMainPage();
                    MessageBox.CloseProgress();
                };
                sp.Init(ls, id, "companyName");
                // An optional Title element in the "CompSelecotr" settings overrides the picker
                // title; a missing element leaves the SelectorPage default.
                var titile = xs?.Root?.Element("Title")?.Value;
                if (!titile.IsNull())
                {
                    sp.Title = titile;
                }
                await Navigation.PushAsync(sp);
                return true;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                return false;
            }
            finally
            {
                MessageBox.CloseProgress();
            }
        }
        /// <summary>
        /// Builds one list of every company of every login saved for the current host, so a single
        /// choice can switch both user and company. Returns false with a toast when at most one row
        /// results, false on error, and true after the picker is shown.
        /// </summary>
        public static async Task<bool> ChangeCompSelecotr(INavigation Navigation)
        {
            try
            {
                MessageBox.OpenProgress();
                var ls = new List<Dictionary<string, string>>();
                // Saved logins are read from a cache entry keyed per API host, so each server
                // keeps its own list.
                var roots = (await Cache.GetPropertieAsync("LoginUserList_" + ApiRequest.Host)).ConvertList();
                if (roots != null)
                {
                    foreach (var r in roots)
                    {
                        // One server request per saved login, made one after another; a login with
                        // no companies contributes no rows.
                        var ms = await A.Request.GetListAsync("auth/oauth/userCompany?userId=" + r.Get("id"));
                        if (!ms.IsNull())
                        {
                            foreach (var m in ms)
                            {
                                m["userName"] = r.Get("uid");
                                m["name"] = r.Get("name");
                                m["companyName"] = m.Get("companyName");
                                // Each company row also carries the login's identity and stored
                                // password so the selection handler can log in again if needed;
                                // for example uid "u1" and company "C" give the display text "u1 -
                                // C".
                                m["text"] = r.Get("uid") + " - " + m["companyName"];
                                m["userId"] = r.Get("id");
                                m["pwd"] = r.Get("pwd");
                                ls.Add(m);
                            }
                        }
                    }
                }
                // With one row or none there is nothing to switch to.
                if (ls?.Count <= 1)
                {
                    MessageBox.CloseProgress();
                    MessageBox.Toast(Common.Xaml.GetText("UserNotComp", "沒有可以選擇的數據"), ToastLength.Short);
                    return false;
                }
                var id = "id";
                var xs = await XamlSettings.LoadFromCacheAsync("CompSelecotr2");
                var sp = new SelectorPage()
                {
                    ContentView = xs?.XamlView()
                };
                // Selection handler: first tries to refresh the token for the chosen company and
                // user, and falls back to a full login with the stored user name and password only
                // if that refresh fails.
                sp.Selected += async (s, sd) =>
                {
                    var d = sd.Data;
                    var IsOk = await UserDatas.RefreshToken(d[id], d["userId"]);
                    if (!IsOk.IsSuccess)
                    {
                        // When both the token refresh and the login fail, the current page and
                        // session stay as they were.
                        if (!await UserDatas.Login(d["userName"], d["pwd"]))
                        {
                            return;
                        }
                    }
                    // After a successful switch the main page is rebuilt, then the push token is
                    // removed and registered again.
                    PreLoad.SetMainPage();
                    await A.Request.RemovePushToken();
                    await A.Request.UpdatePushToken();
                };

                sp.Init(ls, id, "text");
                var titile = xs?.Root?.Element("Title")?.Value;
                if (!titile.IsNull())
                {
                    sp.Title = titile;
                }
                await Navigation.PushAsync(sp);
                MessageBox.CloseProgress();

                // After the picker is shown, the row for the current user and company is
                // pre-selected; only the first match is marked.
                var uc = Common.UD.Datas.Get("companyId");
                foreach (var x in sp.Model.Items)
                {
                    if (x.Data.Get("userName") == Common.UD.NO_USER && x.Data.Get("companyId") == uc)
                    {
                        x.IsSelected = true;
                        break;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress();
                WelretraCommon.Essentials.Common.WriteError(ex);
                return false;
            }
        }
        /// <summary>
        /// Hides the flyout menu when the main page is a FlyoutPage; mode "2" is skipped. The menu
        /// type argument is not read here.
        /// </summary>
        void Close(UserPageType? mt = null)
        {
            try
            {
                if (App.AppMode != "2")
                {
                    if (Application.Current.MainPage is FlyoutPage fp)
                    {
                        fp.IsPresented = false;
                    }
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// The enum names are also matched as text against the comma-separated "UserPageFilter"
        /// setting in Arrange, so renaming a value changes which entries that setting hides.
        /// Password, IsRemote, Api and IsSimpleDebug have no entry in the list built by Init.
        /// </summary>
        public enum UserPageType
        {
            Password,
            IsRemote,
            Refresh,
            Logout,
            OpenWeb,
            ShowError,
            Comp,
            UserVersion,
            Api,
            UserSettings,
            NewUser,
            OffLineDatas,
            IsSimpleDebug,
            Favorite,
        }
        int DebugCount;
        /// <summary>
        /// Hidden entry point: the first ten calls only count, and the eleventh opens a modal popup
        /// with a text entry and resets the count to zero, so the next ten calls are ignored again.
        /// </summary>
        public void DebugClick()
        {
            // Post-increment trace: calls one to ten see values 0 to 9 and return; the eleventh
            // sees 10, which is not less than 10, and falls through.
            if (DebugCount++ < 10)
            {
                return;
            }
            DebugCount = 0;
            var entry = new Controls.MyEntry();
            var button = new Button { Text = "確定" };

            var mp = new MyPopup
            {
                IsModal = true,
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(30, 0),
                    Spacing = 20,
                    Children = { entry, button }
                }
            };
            mp.Show(MyNavigation);
            button.Clicked += async (a, b) =>
            {
                mp.Close();
                // Commands are matched case-insensitively through ToLower; unknown text or a null
                // entry does nothing beyond closing the popup.
                switch (entry.Text?.ToLower())
                {
                    case "debug":
                        WelretraCommon.Essentials.Common.IsDebug = true;
                        Cache.SetPropertieAsync("IsDebug", "true");
                        DebugMode();
                        MessageBox.Toast("進入Debug模式", ToastLength.Short);
                        break;
                    case "undebug":
                        WelretraCommon.Essentials.Common.IsDebug = false;
                        Cache.RemovePropertieAsync("IsDebug");
                        MessageBox.Toast("退出Debug模式", ToastLength.Short);
                        break;
                    case "token":
                        MessageBox.Show(await Cache.GetPropertieAsync("PushToken"));
                        break;
                    case "version":
                        // Only UserModel.SetVersion reads this flag, on iOS and when the server
                        // URL lacks the checked substring. Version is cached per model, so the
                        // flag shows only where a Version value is computed afresh.
                        Cache.SetPropertieAsync("ShowVersionBuild", "true");
                        break;
                    case "api":
                        ChangeApi();
                        break;
                }
            };
        }
        /// <summary>
        /// Lists the newest error log files in an action sheet and opens the chosen one as a
        /// read-only text page with "save as" and delete toolbar actions.
        /// </summary>
        void ShowError()
        {
            string dir;
            try
            {
                dir = FileManage.FilePath("error");
                if (Directory.Exists(dir))
                {
                    // Sorted newest first by creation time so the cut below keeps the most recent
                    // files.
                    var fs = Directory.GetFiles(dir).OrderByDescending(f => new FileInfo(f).CreationTime).ToList();
                    if (fs == null || fs.Count == 0)
                    {
                        Close();
                        MessageBox.Toast("沒有錯誤文檔", ToastLength.Short);
                        return;
                    }
                    // At most seven files are offered, for example 12 files give the 7 newest.
                    var ts = fs.Count > 7 ? fs.GetRange(0, 7) : fs;
                    var items = new string[ts.Count];
                    for (var i = 0; i < ts.Count; i++)
                    {
                        items[i] = Path.GetFileName(ts[i]);
                    }
                    // The callback gets the chosen file name; an empty choice (cancel) only closes
                    // the flyout.
                    MessageBox.ActionSheet("Errors", async (i, p) =>
                    {
                        Close();
                        if (p.IsNull())
                        {
                            return;
                        }
                        ContentPage cp = null;
                        // The file is read and the page is built inside Common.TaskRun; cp stays
                        // null when the file no longer exists, and then nothing is pushed.
                        await Common.TaskRun(() =>
                        {
                            var path = Path.Combine(dir, p);
                            if (!File.Exists(path))
                            {
                                return;
                            }
                            var text = File.ReadAllText(path);
                            var g = new StackLayout
                            {
                                Padding = 10
                            };
                            // Text is split into labels of 10000 characters: 25000 characters give
                            // two full labels and a last one of 5000. The loop stops after 50
                            // chunks, so anything past 500000 characters goes into the final
                            // label.
                            var l = 10000;
                            int count = 0;
                            for (; text.Length > l && count < 50; text = text.Remove(0, l), count++)
                            {
                                g.Children.Add(new Label { Text = text.Substring(0, l) });
                            }
                            g.Children.Add(new Label { Text = text });
                            var sv = new ScrollView
                            {
                                Content = g
                            };
                            cp = new ContentPage()
                            {
                                Content = sv
                            };
                            var tb = new ToolbarItem { Text = "另存" };
                            // Hands the file to the system through a file-open request.
                            tb.Clicked += (s, e2) =>
                            {
                                Launcher.OpenAsync(new OpenFileRequest
                                {
                                    File = new ReadOnlyFile(path)
                                });
                            };
                            cp.ToolbarItems.Add(tb);

                            var tb2 = new ToolbarItem { Text = "刪除" };
                            // Deletes the log file and pops this viewer page off its navigation
                            // stack.
                            tb2.Clicked += (s, e2) =>
                            {
                                File.Delete(path);
                                cp.Navigation.PopAsync();
                            };
                            cp.ToolbarItems.Add(tb2);
                        });
                        if (cp != null)
                        {
                            await MyNavigation.PushAsync(cp);
                        }
                    }, items);

                }
                else
                {
                    MessageBox.Toast("沒有錯誤文檔", ToastLength.Short);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        void DebugMode()
        {
        }
        /// <summary>
        /// Each time the page appears it takes back Common.UserMenu, and in mode "2" it also
        /// records itself as the current page that MyNavigation uses in other modes.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.UserMenu = this;
            if (App.AppMode == "2")
            {
                Common.PageInfo.CurrentPage = this;
            }
        }
        /// <summary>
        /// Shows the server-defined "UserPage" view: at once if the page XAML cache is loaded,
        /// otherwise once the "Pages_XamlLoaded" message arrives.
        /// </summary>
        void LoadXaml()
        {
            try
            {
                // A null Common.PageXaml also counts as not loaded, so the page waits for the
                // message.
                if (Common.PageXaml?.IsCacheLoaded != true)
                {
                    var name = "Pages_XamlLoaded";
                    MessagingCenter.Subscribe<XamlSettings>(this, name, x =>
                    {
                        // Unsubscribes on the first message so the content is replaced only once
                        // per page instance.
                        MessagingCenter.Unsubscribe<XamlSettings>(this, name);
                        ShowXamlContent();
                    });
                }
                else
                {
                    ShowXamlContent();
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        void ShowXamlContent()
        {
            var view = Common.PageXaml.XamlView("UserPage");
            // Without a "UserPage" view the compiled XAML content stays in place.
            if (view == null)
            {
                return;
            }
            Content = view;
        }
        /// <summary>
        /// Refreshes the header (name, building and house) and each entry's visibility and color
        /// from the current user data and settings. It returns early without touching anything when
        /// no user data is loaded.
        /// </summary>
        public void Arrange()
        {
            try
            {
                var ud = Common.UD.Datas;
                if (ud.IsNull())
                {
                    return;
                }
                Model.Name = ud.Get("name");
                // Tag always holds two entries, building name then house name, taken as the Get
                // calls return them.
                Model.Tag = new List<string> { ud.Get("buildingName"), ud.Get("houseName") };
                // A missing setting yields an empty filter, so no entry is hidden by name.
                var filter = Common.Xaml.GetSetting("UserPageFilter")?.Split(',') ?? new string[0];
                foreach (var item in Model.Items)
                {
                    // Filtered entries are hidden and skip the switch, so the filter wins over any
                    // mode or admin rule below.
                    if (filter.Contains(item.Type.ToString()))
                    {
                        item.IsVisible = false;
                        continue;
                    }
                    switch (item.Type)
                    {
                        case UserPageType.UserVersion:
                            item.Color = App.AppMode == "2" ? GlobalStyle.TextColor : GlobalStyle.MainColor;
                            // Shown only to admins, and only when ApiRequest.AppMode is not "2",
                            // which is read separately from App.AppMode.
                            item.IsVisible = Common.IsAdmin && ApiRequest.AppMode != "2";
                            item.OnPropertyChanged(nameof(UserItemModel.Color));
                            break;
                        case UserPageType.ShowError:
                            item.IsVisible = Common.IsAdmin;
                            break;
                        case UserPageType.NewUser:
                            item.IsVisible = App.AppMode == "2";
                            break;
                        case UserPageType.OpenWeb:
                            item.IsVisible = App.AppMode == "1";
                            break;
                        case UserPageType.OffLineDatas:
                            // Offline state can only turn this entry on here; no branch sets it
                            // back to hidden.
                            if (ApiRequest.IsOffLine)
                            {
                                item.IsVisible = true;
                            }
                            break;
                        case UserPageType.Favorite:
                            item.IsVisible = App.AppMode == "1";
                            break;
                    }
                }
                // Name and Tag are plain properties with no change notice, so the view is told
                // about them explicitly.
                Model.OnPropertyChanged(new[] { nameof(UserModel.Name), nameof(UserModel.Tag) });
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Reloads system settings and styles, drops the cached home page and request cache, then
        /// rebuilds the main page, with a progress indicator closed in finally whether or not the
        /// reload succeeded.
        /// </summary>
        public async Task Refresh()
        {
            try
            {
                MessageBox.OpenProgress();
                // The app-wide refresh event is raised before settings are reloaded.
                AppEvent.AppRefresh();
                await SystemSettings.LoadSystem();
                GlobalStyle.Init();
                Common.Home = null;
                ApiRequest.ClearCache();
                PreLoad.SetMainPage();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress();
            }
        }
        /// <summary>
        /// View model bound to the page: header data, menu entries, version text and commands that
        /// reach back to the owning page through Parent.
        /// </summary>
        public class UserModel : IModel
        {
            public UserPage Parent;

            #region 
            /// <summary>
            /// Read live from Common.UD on each access, and null when no user data object exists.
            /// </summary>
            public Dictionary<string, string> UserData => Common.UD?.Datas;
            #endregion
            public string Name { get; set; }
            private string _Version;
            /// <summary>
            /// Computed on first read only. The base text is set before SetVersion reaches any
            /// await, so the first read already returns it, and a later iOS build suffix arrives
            /// through a property change.
            /// </summary>
            public string Version
            {
                get
                {
                    if (_Version == null)
                    {
                        SetVersion();
                    }
                    return _Version;
                }
            }
            async void SetVersion()
            {
                // Base version text; on iOS a build number may be appended below.
                _Version = "版本 " + Base.AppVersion.VersionString;

                if (Device.RuntimePlatform == "iOS")
                {
                    // On iOS the build number is appended right away when the server URL contains
                    // a particular substring, and otherwise only when the cached
                    // "ShowVersionBuild" flag is set, which needs an await.
                    if (!ApiRequest.ApiServerUrl.IndexOf("smartcity").Equals(-1))
                    {
                        _Version += "." + VersionTracking.CurrentBuild;
                    }
                    else
                        if ((await Cache.GetPropertieAsync("ShowVersionBuild")).IsTrue())
                    {
                        _Version = _Version + "." + VersionTracking.CurrentBuild;
                    }
                }
                // Raised in every case, so bindings also pick up a value completed after the
                // await.
                OnPropertyChanged(nameof(Version));
            }
            public List<string> Tag { get; set; }
            public ObservableCollection<UserItemModel> Items { get; set; }
            public Thickness TopMargin { get; set; }
            public string Text { get; set; }
            public Thickness Margin { get; set; }
            /// <summary>
            /// Each read returns a new Command that opens the "ChangeUserData" template page.
            /// </summary>
            public Command ClickUser
            {
                get
                {
                    // Mode "2" pushes the page onto the owning page's stack; other modes close the
                    // flyout and open the page through Common.Home, which must not be null.
                    return new Command(() =>
                    {
                        var page = new SimpleTemplatePage("ChangeUserData");
                        if (App.AppMode == "2")
                        {
                            Parent.Navigation.PushAsync(page);
                        }
                        else
                        {
                            if (Application.Current.MainPage is FlyoutPage fp)
                            {
                                fp.IsPresented = false;
                            }
                            Common.Home.OpenProgram(page);
                        }
                    });
                }
            }

            /// <summary>
            /// Forwards to the owning page's tap counter, so Parent must be set before this command
            /// runs.
            /// </summary>
            public Command DebugClick
            {
                get
                {
                    return new Command(Parent.DebugClick);
                }
            }
        }
        /// <summary>
        /// One menu entry. Only IsVisible raises a change notice on set, so code that changes Color
        /// or Text must call OnPropertyChanged itself, as Arrange does for Color.
        /// </summary>
        public class UserItemModel : IModel
        {
            public UserPageType Type;
            public ImageSource Icon { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// 行動
            /// </summary>
            public Command Click { get; set; }
            /// <summary>
            /// Plain field; nothing in this page reads or sets it.
            /// </summary>
            public bool IsChecked;
            bool _IsVisible = true;
            public bool IsVisible { get => _IsVisible; set { _IsVisible = value; OnPropertyChanged(nameof(IsVisible)); } }
            public Thickness Margin { get; set; }
            public LayoutOptions HorizontalOptions { get; set; }

            /// <summary>
            /// Each entry starts with the global text color when created; Init and Arrange override
            /// it for the UserVersion entry.
            /// </summary>
            public Color Color { get; set; } = GlobalStyle.TextColor;
        }
    }
}
