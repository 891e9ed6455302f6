// Stand-in for Rg.Plugins.Popup: a pop-up page shown as a Forms modal page.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>
        /// Has no effect here; the plugin closes the pop-up on a background tap.
        /// </summary>
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    using Rg.Plugins.Popup.Pages;

    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation navigation, PopupPage page, bool animate = true) => navigation.PushModalAsync(page, animate);

        public static Task PopPopupAsync(this INavigation navigation, bool animate = true) => navigation.PopModalAsync(animate);
    }
}
