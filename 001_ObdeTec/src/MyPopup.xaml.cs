/*
 * Shows a popup that stacks caller-supplied views in the Main layout and shows submit and cancel
 * buttons according to which callbacks are set. Init either finds the named controls after
 * LoadXamlView succeeds or falls back to InitializeComponent. OnAppearing then hides or widens
 * buttons. Either button runs its callback and then closes the popup, and Show records the
 * instance in Current.
 */
using WelretraCommon;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup;
using Rg.Plugins.Popup.Extensions;
using ObdeTec;

namespace ObdeTec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyPopup : PopupBase
    {
        /// <summary>
        /// Set on each Show and never cleared here, so it refers to the most recently shown popup.
        /// </summary>
        public static MyPopup Current;
        public Action OnSubmit, OnCancel ;

        public MyPopup()
        {
            Init();
        }
        public MyPopup(params View [] views)
        {
            Init(views);
        }
        void Init(params View[] views)
        {
            // On this path the button handlers are attached here by name lookup.
            if (this.LoadXamlView()) {
                BtnSubmit = this.Content.FindByName("BtnSubmit") as Button;
                BtnSubmit.Clicked += BtnSubmit_Clicked;

                BtnCancel = this.Content.FindByName("BtnCancel") as Button;
                BtnCancel.Clicked += BtnCancel_Clicked;

                BottomLayout = this.Content.FindByName("BottomLayout") as Grid;
                Main = this.Content.FindByName("Main") as StackLayout;
            }
            else
            {
                this.InitializeComponent();
            }
            AddViews(views);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Example: OnSubmit set and OnCancel null hides BtnCancel and stretches BtnSubmit
            // across both columns.
            if (OnSubmit == null && OnCancel == null)
            {
                BottomLayout.IsVisible = false;
                return;
            }
            if (OnSubmit == null)
            {
                BtnSubmit.IsVisible = false;
                // Cancel moves to column 0 and spans two columns so it fills the row left by the
                // hidden submit button.
                Grid.SetColumn (BtnCancel,0);
                Grid.SetColumnSpan(BtnCancel, 2);
                return;
            }
            if (OnCancel == null)
            {
                BtnCancel.IsVisible = false;
                Grid.SetColumnSpan(BtnSubmit, 2);
                return;
            }
        }
        public void AddViews(params View[] views)
        {
            // Views are appended in argument order after any children Main already has.
            views.Each(v => {
                Main.Children.Add(v);
            });
        }


        void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            // The callback runs before Close, while the popup is still on the stack.
            OnSubmit?.Invoke();
            Close();
        }
        void BtnCancel_Clicked(object sender, EventArgs e)
        {
            OnCancel?.Invoke();
            Close();
        }
        public override void Show(INavigation Navigation = null)
        {
            base.Show(Navigation);
            // base.Show is async void, so the push may not have finished when Current is assigned.
            Current = this;
        }
    }
}
