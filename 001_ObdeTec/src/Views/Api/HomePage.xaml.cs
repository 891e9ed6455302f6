/*
 * Hosts the home page. Attaching the page to a parent triggers Init, which binds MenuPageModel,
 * loads the "Home" layout and the menu, and retries after three seconds until the menu loads.
 * IsAppearing gates Init, so retries stop while the page is hidden, and OnAppearing starts them
 * again if the page is not yet ready. Each appearance also refreshes the badge of the last opened
 * item, renews the token once sixteen hours have passed since login, and runs an optional
 * state-check script.
 */
using ObdeTec.Base;
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Syncfusion.SfDataGrid.XForms;
using System.Web;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage, IHomePage
    {
        #region 屬性
        INavigation IHomePage.Navigation => Navigation;
        IHomeModel IHomePage.Model => Model;

        public bool IsReady { get; set; }

        public MenuPageModel Model { get; set; } = new MenuPageModel();

        #endregion

        #region 事件
        public HomePage()
        {
            Common.Home = this;
            Common.PageInfo.CurrentPage = this;
            InitializeComponent();
        }

        /// <summary>
        /// Starts true so that the first Init from OnParentSet runs; OnDisappearing clears it,
        /// which makes any pending Init return early.
        /// </summary>
        private bool IsAppearing = true;
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;

            if (!IsAppearing)
            {
                IsAppearing = true;
                if (!IsReady)
                {
                    Init();
                }
            }

            CommonEvent.RunEvent(CommonEventType.HomeAppearing);

            if (Model != null)
            {
                // Refreshes the badge of the item opened last, then clears it so that a later
                // appearance passes null instead of the same item again.
                Model.UpdateItemBadge(Model.CurrentItem?.ProID);
                Model.CurrentItem = null;
            }



            if (DateTime.Now - Common.UD.LoginTime > new TimeSpan(16, 0, 0)) //登錄超過16小時要RefreshToken
            {
                await UserDatas.RefreshToken();
                Base.AppVersion.Check();
            }

            // The script runs on a worker thread, so its closeApp callback switches back to the
            // main thread before closing the app.
            Task.Run(() =>
            {
                var check = Common.Xaml.GetPackValue("CheckAppState");
                if (check != null && check.Length > 0)
                {
                    MyJavaScript js = new MyJavaScript();


                    js.JsEngine.SetValue("closeApp", new Action(() =>
                    {
                        Common.MainInvokeAsync(() =>
                        {
                            Common.CrossCommon.CloseApp();
                        });
                    }));

                    js.Execute(check);
                }
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            IsAppearing = false;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            if(Parent != null)
            {
                Init();
            }
        }

        public async Task Init()
        {
            if(!IsAppearing)
            {
                return;
            }

            MessageBox.OpenProgress(null, "Init");
            try
            {
                BindingContext = Model;
                await Model.InitXaml();

                View view = Model.Xaml?.XamlView("Home");

                if (view != null)
                {
                    Content = view;
                }

                await Model.InitMenuSource();

                // On failure, Retry waits three seconds and calls Init again; this return still
                // runs the finally block that closes the progress indicator.
                if(!Model.IsSuccess)
                {
                    Retry();
                    return;
                }

                IsReady = true;
                AppEvent.HomeReady();
            }
            catch(Exception e)
            {
                MessageBox.Toast("連結服務器失敗", ToastLength.Short);
                WelretraCommon.Essentials.Common.WriteError(e);
                Retry();
            }
            finally
            {
                MessageBox.CloseProgress("Init");
            }
        }
        #endregion

        #region 函式

        public async Task OpenProgram(Page page)
        {
            if (page == null)
            {
                return;
            }

            //重置
            await Navigation.PopToRootAsync();

            // Detaches the page from any previous parent before it is pushed onto the stack that
            // was just reset to the root.
            page.Parent = null;
            await Navigation.PushAsync(page);
        }

        public Dictionary<string, string> GetData(string proid)
        {
            // Returns null when Get2 finds no item for proid.
            return Model.Items.Get2(proid)?.Data;
        }

        private async void Retry()
        {
            await Task.Delay(3000);
            // Not awaited. If the page has disappeared, Init returns at once, and OnAppearing
            // calls it again later because IsReady is still false.
            Init();
        }

        #endregion
    }
}
