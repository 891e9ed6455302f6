/*
 * Builds the home menu page. On construction it registers itself as the shared home page and
 * starts loading a menu model, whose XAML view and menu source load asynchronously under a
 * progress indicator keyed "Init". Loading runs only while the page is visible; if it is called
 * while the page is hidden, a flag defers it to the next appearance. A failed load, whether from
 * an unsuccessful menu source or an exception, closes the progress indicator and retries after
 * three seconds. The second part pushes program pages onto this page's navigation stack and reads
 * per-item data from the loaded model.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObdeTec.Models;
using ObdeTec.Base;

namespace ObdeTec.Views.User
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserMenu : ContentPage, IHomePage
    {
        public MenuPageModel Model { get; set; }
        IHomeModel IHomePage.Model { get { return Model; } }
        public bool IsReady { get; set; }
        /// <summary>
        /// Starts true so the constructor's Init call runs before the first OnAppearing.
        /// </summary>
        bool IsAppearing = true;
        /// <summary>
        /// Set when Init is called while the page is hidden; OnAppearing clears it and restarts
        /// Init.
        /// </summary>
        bool InitStopped;

        public UserMenu()
        {
            Common.Home = this;
            InitializeComponent();
            Init();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
            CommonEvent.RunEvent(CommonEventType.HomeAppearing);
            IsAppearing = true;
            if (InitStopped)
            {
                InitStopped = false;
                _ = Init();
            }
            if(Model!=null)
            {
                // Refreshes the badge of the last opened item, then clears the selection so the
                // next appearance does not update it again.
                Model.UpdateItemBadge(Model.CurrentItem?.ProID);
                Model.CurrentItem = null;
            }
            // Once more than 16 hours have passed since login (for example 17), the token is
            // refreshed and the app version is checked.
            if((DateTime.Now - Common.UD.LoginTime).TotalHours>16)
            {
                await UserDatas.RefreshToken();
                Base.AppVersion.Check();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            IsAppearing = false;
        }

        public async Task Init()
        {
            if(IsAppearing)
            {
                MessageBox.OpenProgress(null, "Init");
                try
                {
                    PageTitle.Text = Common.UD?.Datas.Get("companyName");
                    Model = new MenuPageModel();
                    View view;
                    await Model.InitXaml();
                    MessagingCenter.Send(Model, "Init");
                    view = Model.Xaml?.XamlView("Menu");
                    if (view != null)
                    {
                        Content = view;
                    }
                    await Model.InitMenuSource();
                    if (!Model.IsSuccess)
                    {
                        MessageBox.CloseProgress("Init");
                        // The return skips setting BindingContext and IsReady, so the page stays
                        // not ready until a retry succeeds.
                        Reinit();
                        return;
                    }
                    BindingContext = Model;
                    IsReady = true;
                    AppEvent.HomeReady();
                    MessageBox.CloseProgress("Init");
                }
                catch (Exception ex)
                {
                    MessageBox.CloseProgress("Init");
                    MessageBox.Toast("連結服務器失敗");
                    WelretraCommon.Essentials.Common.WriteError(ex);
                    Reinit();
                }
            }
            else
            {
                InitStopped = true;
            }
        }

        /// <summary>
        /// Retries repeat until loading succeeds; if the page is hidden by then, Init only sets
        /// InitStopped and OnAppearing resumes it.
        /// </summary>
        async void Reinit()
        {
            await Task.Delay(3000);
            _ = Init();
        }

    }

    public partial class UserMenu
    {
        public async Task OpenProgram(Page page)
        {
            if (page == null)
                return;
            MainTabbedPage tabbedPage = Application.Current.MainPage as MainTabbedPage;
            if (tabbedPage != null)
            {
                // Switches the tabbed shell to its second child before resetting this page's
                // navigation stack.
                tabbedPage.CurrentPage = tabbedPage.Children[1];
            }
            await Navigation.PopToRootAsync(false);
            page.Parent = null;
            await Navigation.PushAsync(page);
        }

        public Dictionary<string, string> GetData(string proid)
        {
            // Yields null if Get2 finds nothing; Model must already be created by Init.
            return Model.Items.Get2(proid)?.Data;
        }
    }

}
