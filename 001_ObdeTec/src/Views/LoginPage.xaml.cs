/*
 * Runs the login screen of a Xamarin.Forms app, with a nested LoginModel whose commands call back
 * into the page's handlers. Init builds the model, can replace the layout and title from the
 * "Login" XamlSettings, and fills in remembered credentials from Cache. A user signs in with user
 * ID, password and a four-character verification code, or by scanning a code that carries userId
 * and hashCode. After a successful login the company selector may take over; otherwise the main
 * page is shown through OnSubmit or PreLoad. A failed password login fetches a new verification
 * image.
 */
using Newtonsoft.Json.Linq;
using ObdeTec.Views.User;
using ObdeTec.Controls;
using ObdeTec.Resources;
using ObdeTec.Views.Special;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class LoginPage : IContentPage
    {
        /// <summary>
        /// Key used both to encrypt the cached user ID and password and to decrypt them in
        /// ShowCache; both sides must use the same key or the cached values will not decode.
        /// </summary>
        const string CacheKey = "YOUR_CACHE_KEY";

        LoginModel Model;
        public Action OnSubmit;

        /// <summary>
        /// Holds the change-password page pushed from a scan so that OnAppearing can read its
        /// outcome when the user navigates back.
        /// </summary>
        ChangePassword ChangePassword;

        public LoginPage()
        {
            Init();
        }

        /// <summary>
        /// 用戶退出 
        /// </summary>
        /// <param name="userid"></param>
        public LoginPage(string userid)
        {
            Init();
            // Init returns at its first await, so this line runs before ShowCache; ShowCache then
            // sees a user ID and leaves the cached one unused.
            Model.SetProperty(nameof(Model.UserID), userid);
        }

        /// <summary>
        /// Async void: callers continue once the first await is reached, so Model exists at once
        /// but the layout and BindingContext come later, and errors are only logged.
        /// </summary>
        public override async void Init()
        {
            try
            {
                InitializeComponent();
                A.Request.RemovePushToken();
                // Must be created before the first await, because the constructor, OnParentSet and
                // LoadXaml use Model.
                Model = new LoginModel(this);
                NavigationPage.SetHasNavigationBar(this, false);
                Common.PageInfo.CurrentPage = this;

                await Task.Delay(10);
                await LoadXaml();
                // Set last, after LoadXaml may have replaced Content with a view from settings.
                BindingContext = Model;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 登入事件
        /// </summary>
        async void Login_Clicked()
        {
            try
            {
           // The progress indicator is keyed by the method name, and the finally block closes it
           // with the same key on success, failure or exception.
           MessageBox.OpenProgress(null, nameof(Login_Clicked));
                // A null ID becomes empty and spaces are trimmed; the same trimmed value is sent
                // to login and stored in the cache.
                var userid = Model.UserID?.Trim() ?? string.Empty;
                if (await UserDatas.Login(userid, Model.Password, Model.Code.Default(string.Empty)))
                {

                    //如果有選取記住帳密 儲存下來
                    if (Model.IsSaveCache)
                    {
                        // Not awaited; both values are encrypted with CacheKey and read back by
                        // ShowCache the next time this page loads.
                        Cache.SetPropertieAsync(
                            "LoginUserid", WelretraCommon.Essentials.Common.Encrypt(userid, CacheKey),
                            "LoginPassword", WelretraCommon.Essentials.Common.Encrypt(Model.Password, CacheKey)
                            );
                        //紀錄登入帳號
                        Common.UD.LogLoginUser();

                    }
                    else
                    {
                        // Unticking the remember option clears both keys, so ShowCache finds
                        // nothing next time.
                        Cache.RemovePropertieAsync("LoginUserid", "LoginPassword");
                    }

                    // When the company selector returns true, the main page is not shown from
                    // here.
                    if (await UserPage.ShowCompSelecotr(Navigation)) return;

                    ShowMainPage();

                }
                else
                {
                    // Loads a new verification image and clears Code, which disables the login
                    // button until four characters are typed again.
                    Model.SetVerifyCode();
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress(nameof(Login_Clicked));
            }
        }

        /// <summary>
        /// 顯示首頁內容
        /// </summary>
        private void ShowMainPage()
        {
            // Show supplies OnSubmit, which replaces Application.MainPage; without it
            // PreLoad.SetMainPage sets the app content.
            if (OnSubmit == null)
            {
                PreLoad.SetMainPage(); //設定App的主內容
            }
            else
            {
                OnSubmit.Invoke();
            }
        }


        /// <summary>
        /// 顯示密碼
        /// </summary>
        void ShowPassWord_Tapped()
        {
            Model.IsPassword = !Model.IsPassword;
            // The closed-eye icon matches masked input; these properties raise no events
            // themselves, hence the explicit notification.
            Model.PasswordEyeIcon = Model.IsPassword ? "icon_eyeclose" : "icon_eye";
            Model.OnPropertyChanged(nameof(Model.IsPassword), nameof(Model.PasswordEyeIcon));
        }

        /// <summary>
        /// 讀白XAML
        /// </summary>
        /// <returns></returns>
        private async Task LoadXaml()
        {
            try
            {
                // If no settings come back, only the cached credentials are shown and the compiled
                // layout stays.
                XamlSettings xamlSettings = await XamlSettings.CreateAsync("Login");

                if (xamlSettings != null)
                {
                    // Content is replaced only when a "Main" view is defined.
                    View view =  xamlSettings.XamlView("Main");
                    if (view != null)
                         Content = view;

                    //設定標題
                    var host = xamlSettings.Root?.Element("HostSetting")?.Element(ApiRequest.Host);
                    var title = host?.Element("Title")?.Value;
                    // The title is read from the HostSetting child named after ApiRequest.Host; in
                    // mode "2" Title2 is preferred and Title is the fallback, e.g. a host with
                    // only Title gives the same title in every mode.
                    if (App.AppMode == "2")
                    {
                        title = host?.Element("Title2")?.Value;
                        if (title.IsNull()) title = host?.Element("Title")?.Value;

                    } else
                    title = host?.Element("Title")?.Value;
                    // A missing or empty title keeps the model's default title.
                    if (!title.IsNull()&& Model != null)
                        Model.Title = title;

                    ShowCache();
                }
                else
                    ShowCache();
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        async void ShowCache()
        {
            try
            {
                // Cache is consulted only when no user ID is present yet, e.g. not after
                // LoginPage(string).
                if (!Model.UserID.IsNull()) return;

                Model.UserID =
                    await Cache.GetPropertieAsync("LoginUserid");

                if (!Model.UserID.IsNull())
                    Model.UserID = WelretraCommon.Essentials.Common.Decrypt(Model.UserID, CacheKey);

                // Each cached value is decrypted only when one was found, so an empty cache leaves
                // the fields empty.
                Model.Password = await Cache.GetPropertieAsync("LoginPassword");
                if (!Model.Password.IsNull())
                    Model.Password = WelretraCommon.Essentials.Common.Decrypt(Model.Password, CacheKey);

                //顯示讀取到的值
                Model.OnPropertyChanged(nameof(Model.UserID), nameof(Model.Password));
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 掃描條碼
        /// </summary>
        void Scan_Clicked()
        {
            // Scanned text starting with "http" in any case is parsed as URL parameters, JSON text
            // as a dictionary, and anything else is ignored.
            Common.GetBarcode(async (r) => 
            {
                try
                {
                    if (r.IsNull()) return;
                    r = r.Trim();

                    Dictionary<string, string> dic = null;
                    if (r.ToLower().StartsWith("http"))
                    {
                        dic = r.GetUrlDictionary();
                    }
                    else if (r.IsJson())
                    {
                        dic = r.ToDictionary();
                    }

                    if (dic == null) return;

                    // Both userId and hashCode are required; with an extra "type" key the data
                    // opens the change-password page instead of logging in.
                    if (dic.ContainsKey("userId") && dic.ContainsKey("hashCode"))
                    {
                        if (dic.ContainsKey("type"))
                        {
                            ChangePassword = new ChangePassword(dic);
                            await Navigation.PushAsync(ChangePassword);
                            return;
                        }

                        MessageBox.OpenProgress(null, nameof(Scan_Clicked));
                        // Exchanges the scanned pair for a token, which this synchronous Login
                        // overload then uses.
                        var token = await ApiRequest.SetTokenQrcode(dic["userId"], dic["hashCode"]);
                        if (UserDatas.Login(
                            token))
                        {

                            if (await UserPage.ShowCompSelecotr(Navigation))
                            {
                                // The progress indicator is closed on every exit: here, after the
                                // login attempt, and in the catch.
                                MessageBox.CloseProgress(nameof(Scan_Clicked));
                                return;
                            }
                            ShowMainPage();
                        }
                        MessageBox.CloseProgress(nameof(Scan_Clicked));
                    }
                    else
                    {
                        // Codes without userId and hashCode only show their text to the user.
                        MessageBox.Show("此功能尚未開放，掃描內容是 " + r);
                    }


                }
                catch (Exception ex)
                {
                    WelretraCommon.Essentials.Common.WriteError(ex);
                    MessageBox.CloseProgress(nameof(Scan_Clicked));
                }
            });
        }


        /// <summary>
        /// Also runs when returning from the change-password page; on success it fills in that
        /// page's user name, clears the password, and drops the reference so the check runs once.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;

            if (ChangePassword != null)
            {
                if (ChangePassword.IsSuccess)
                {
                    Model.SetProperty(nameof(Model.UserID), ChangePassword.UserName);
                    Model.SetProperty(nameof(Model.Password), string.Empty);
                }
                ChangePassword = null;
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // When OnSubmit is set, as Show does, the return button is hidden.
            if (Parent != null && OnSubmit != null)
            {
                Model.SetProperty(nameof(Model.IsReturnVisible), false);
            }
        }

        /// <summary>
        /// 開啟登入畫面
        /// </summary>
        public static void Show()
        {
            LoginPage s = null;
            s = new LoginPage()
            {
                OnSubmit = () =>
                {
                    Page page;
                    // Mode "2" opens MainTabbedPage; every other mode opens MainPage.
                    if (App.AppMode == "2")
                        page = new MainTabbedPage();
                    else page = new MainPage();

                        Application.Current.MainPage = page;
                }
            };

            Common.CurrentApp.SetMainPage(s, true);
        }

        /// <summary>
        /// Most properties are plain auto-properties without change events, so callers raise
        /// OnPropertyChanged after setting them.
        /// </summary>
        public class LoginModel : IModel
        {
            public string UserID { get; set; }
            public string Password { get; set; }

            string _Code;
            public string Code
            {
                get { return _Code; }
                set { _Code = value;
                    // Login is enabled only for exactly four characters: "12" or null gives a
                    // disabled gray button, "1234" an enabled MainColor one.
                    if (_Code?.Length == 4)
                    {
                        IsLoginEnabled = true;
                        LoginColor = GlobalStyle.MainColor;
                    }
                    else
                    {
                        IsLoginEnabled = false;
                        LoginColor = Color.LightGray;
                    }
                    OnPropertyChanged(new string[] { nameof(IsLoginEnabled), nameof(LoginColor) });
                }
            }

            public bool IsReturnVisible { get; set; } = true;
            public bool IsLoginEnabled { get; set; } 

            public bool IsPassword { get; set; } = true;

            

            public Xamarin.Forms.Command ForgetPassword { get; set; }

            public Xamarin.Forms.Command Login { get; set; }
            public Xamarin.Forms.Color LoginColor { get; set; } = Color.LightGray;

            public Xamarin.Forms.Command ShowPassWord { get; set; }

            public Xamarin.Forms.Command Scan { get; set; }

            public Xamarin.Forms.Command VerifyCode { get; set; }

            public Xamarin.Forms.Command Return { get; set; }


            public ImageSource PasswordEyeIcon { get; set; } = "icon_eyeclose";

            public ImageSource VerifyCodeSource { get; set; }

            /// <summary>
            /// Default title, kept when settings supply none.
            /// </summary>
            private string _Title = "物業管理系統";

            public string Title
            {
                get { return _Title; }
                set { _Title = value; OnPropertyChanged(nameof(Title)); }
            }

            public bool IsSaveCache { get; set; } = true;

            /// <summary>
            /// The commands point at the page's private handlers, and the first verification image
            /// is requested at construction.
            /// </summary>
            public LoginModel(LoginPage lp)
            {
                Login = new Xamarin.Forms.Command(lp.Login_Clicked);

                ShowPassWord = new Xamarin.Forms.Command(lp.ShowPassWord_Tapped);

                Scan = new Xamarin.Forms.Command(lp.Scan_Clicked);

                VerifyCode = new Xamarin.Forms.Command(SetVerifyCode);

                ForgetPassword = new Xamarin.Forms.Command(() =>
                {
                    // Passes the current UserID, which may be null, to the forget-password page
                    // under "userName".
                    Dictionary<string, string> dic = new Dictionary<string, string>{
                            {"userName",UserID },
                        };
                    lp.Navigation.PushAsync(new SimpleTemplatePage("ForgetPassword", dic));
                });

                Return = new Xamarin.Forms.Command(() =>
                {
                    lp.Navigation.PopAsync();
                });

                SetVerifyCode();
            }

            public async void SetVerifyCode()
            {
                try
                {

                    // Awaited on every call, so each refresh requests a new image; a null stream
                    // keeps the old image, but Code is cleared anyway.
                    Stream s = await ApiRequest.VerifyCode;
                    if (s != null)
                    {
                        VerifyCodeSource = ImageSource.FromStream(() => s);
                    }
                    Code = null;
                    OnPropertyChanged(nameof(Code), nameof(VerifyCodeSource));

                }
                catch (Exception ex)
                {
                    WelretraCommon.Essentials.Common.WriteError(ex.ToString());
                }
            }
        }
    }
}
