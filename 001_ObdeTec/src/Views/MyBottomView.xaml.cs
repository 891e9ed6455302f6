/*
 * Builds a bottom bar whose commands pop the current page's navigation stack to its root or open
 * the flyout menu. It then swaps its content for XAML fetched under "BottomView" when that lookup
 * returns something.
 */
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyBottomView: ContentView
    {
        public MyBottomView()
        {
            // In app mode "2" the view hides and returns before InitializeComponent, so Main and
            // its binding context are never set up.
            if (App.AppMode == "2")
            {
                IsVisible = false;
                return;
            }
            InitializeComponent();
            BindingContext = new
            {
                HomeCommand = new Command((o) =>
                {
                    Common.PageInfo.CurrentPage.Navigation.PopToRootAsync();
                }),
                ToggleToolCommand = new Command((o) =>
                {
                    // The menu opens only when the main page is a FlyoutPage; otherwise the
                    // command does nothing.
                    if (Xamarin.Forms.Application.Current.MainPage is FlyoutPage f)
                    {
                        f.IsPresented = true;
                    }
                })
            };
            LoadXaml();
        }
        void LoadXaml()
        {
            var xaml = Common.Xaml.GetXaml("BottomView");
            // When no XAML is found, the compiled layout from InitializeComponent stays in place.
            if (WelretraCommon.Extend.IsNull(xaml))
            {
                return;
            }
            // The existing children are cleared before Main is loaded from the fetched XAML.
            Main.Children.Clear();
            Main.LoadFromXaml(xaml);
        }
    }
}
