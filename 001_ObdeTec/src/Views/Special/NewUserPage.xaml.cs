/*
 * Shows a page with a fixed default title, then asynchronously swaps in a view and a title read
 * from the "NewUser" XAML settings, keeping either default when nothing is loaded for it.
 */
using ObdeTec.Controls;
using ZXing.Net.Mobile.Forms;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Newtonsoft.Json;
using WelretraCommon;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Special
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewUserPage : IContentPage
    {
        public NewUserPage()
        {
            InitializeComponent();
            this.Title = "同戶開通";
            // LoadXaml is async void and not awaited, so the constructor returns before the loaded
            // view and title replace the defaults.
            LoadXaml();
        }

        private async void LoadXaml() {
            var s = await XamlSettings.CreateAsync("NewUser");
            View v = s?.XamlView(); //未指定init，預設為Main
            if (v != null)
            {
                // Set only when a view was built, so the compiled XAML content stays otherwise.
                this.Content = v;
            }
            var title = s?.Root?.Element("Title")?.Value;
            if (!(title.IsNull()))
            {
                this.Title = title;
            }
        }
    }
}
