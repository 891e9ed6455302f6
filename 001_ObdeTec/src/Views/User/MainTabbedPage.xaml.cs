/*
 * A Xamarin.Forms tabbed page whose tabs come from its build-time-compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.User
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainTabbedPage : TabbedPage
    {
        public MainTabbedPage ()
        {
            // Builds the XAML-declared tabs; none exist before this call.
            InitializeComponent();
        }
    }
}
