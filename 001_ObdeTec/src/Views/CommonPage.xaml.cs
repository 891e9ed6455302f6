/*
 * A XAML-compiled page whose content ShowWebView can swap for a WebView that loads a given URL.
 */
namespace ObdeTec.Views {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class CommonPage : IContentPage {
        
        public CommonPage() {
            this.InitializeComponent();
        }

        public void ShowWebView(string url)
        {
            // The string converts implicitly to a URL web view source.
            var webView = new WebView()
            {
                Source = url
            };
            // This replaces all content built by InitializeComponent.
            this.Content = webView;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
	}
}
