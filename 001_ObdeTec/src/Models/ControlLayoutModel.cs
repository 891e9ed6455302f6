/*
 * Binds the state of a ControlLayout. Visibility reads and writes the layout itself instead of
 * FieldModel's stored flag, so the base setter's change check and notification are bypassed, while
 * IsLoading notifies on every set and the content view and colour are plain values.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using System.Runtime.CompilerServices;
    using Xamarin.Forms;

    public class ControlLayoutModel: FieldModel
    {
        private ControlLayout Layout;
        public ControlLayoutModel(ControlLayout layout)
        {
            Layout = layout;
        }

        public override bool IsVisible 
        { 
            get { return Layout.IsVisible; } 
            set { Layout.IsVisible = value; }
        }

        public bool IsShowTag { get; set; }

        private bool _IsLoading;
        public bool IsLoading 
        { 
            get { return _IsLoading; } 
            set { _IsLoading = value; OnPropertyChanged(); } 
        }

        public View Content{ get; set; }
        public Color Color { get; set; } = GlobalStyle.TextColor;
    }
}
