/*
 * Builds a settings page whose content is swapped for a runtime-loaded XAML view when one exists,
 * then binds a model of commands and the stored font scale. Init is not awaited by the
 * constructor, so the binding context is set only after the layout load and the "FontScale" read
 * finish. The font command saves and applies a new scale, while the other commands open other
 * pages or clear stored properties.
 */
using System;
using System.Threading.Tasks;
using ObdeTec.Views.Special;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static WelretraCommon.Extend;
using static WelretraCommon.Essentials.Cache;

namespace ObdeTec.Views.User
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSettings : ContentPage
    {
        public class UserSettingsModel : IModel
        {
            public Command ChangePasswordCommand { get; set; }
            public double FontSize { get; set; }
            public Command FontSizeCommand { get; set; }
            public Command ClearCacheCommand { get; set; }
            public Command ChangeUserDataCommand { get; set; }
        }

        /// <summary>
        /// Null until Init finishes; the commands that read it are bound only after it is set.
        /// </summary>
        UserSettingsModel Model;

        public UserSettings()
        {
            InitializeComponent();
            Init();
        }

        async void Init()
        {
            await LoadXaml();
            var model = new UserSettingsModel()
            {
                ChangePasswordCommand = new Command(ChangePassword),
                FontSize = double.Parse((await GetPropertieAsync("FontScale")).Default("1")),
                FontSizeCommand = new Command(FontSizeCompleted),
                ClearCacheCommand = new Command(ClearCache),
                ChangeUserDataCommand = new Command(ChangeUserData),
            };

            this.BindingContext = Model = model;
        }

        void ChangePassword()
        {
            Navigation.PushAsync(new ChangePassword());
        }

        void FontSizeCompleted(object value)
        {
            // Null or non-numeric input is ignored.
            if (!double.TryParse(value?.ToString(), out double result))
            {
                return;
            }                

            // Compares against the scale read in Init, since Model.FontSize is not updated here.
            if (result == Model.FontSize)
            {
                return;
            }

            SetPropertieAsync("FontScale", result.ToString(), "Propertie");
            GlobalStyle.SetFontScale(result);
        }

        void ClearCache()
        {
            ClearPropertie();
            MessageBox.Toast("清理成功");
        }

        void ChangeUserData()
        {
            Navigation.PushAsync(new SimpleTemplatePage(nameof(ChangeUserData)));
        }

        async Task LoadXaml()
        {
            var panel = await XamlSettings.CreateAsync("UserSettings");
            var mainView = panel?.XamlView("Main");
            // With no panel or no "Main" view, the content built by InitializeComponent stays.
            if (mainView != null)
            {
                Content = mainView;
            }
        }
    }
}
