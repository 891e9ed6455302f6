/*
 * Code-behind for a XAML-compiled ContentView whose constructor only builds its markup-defined
 * layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComboBox2 : ContentView
    {
        public ComboBox2()
        {
            InitializeComponent();
        }
    }
}
