/*
 * Code-behind for a compiled XAML page that adds no logic beyond loading its markup.
 */
namespace ObdeTec.Views
{
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalendarPage : IContentPage
    {
        public CalendarPage()
        {
            // Builds the elements declared in the page's XAML; without it the page stays empty.
            this.InitializeComponent();
        }
    }
}
