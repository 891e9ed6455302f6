/*
 * Bindable display state for a label with an optional icon and title. Only the Icon and Title
 * setters raise change notices, and they also notify their derived visibility and size properties.
 * Other properties raise none when assigned.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Xamarin.Forms.Internals;
using WelretraCommon;

namespace ObdeTec.Controls
{
    public class LabelModel : IModel
    {
        public bool IsTextVisible { get; set; } = true;

        public Color TextColor { get; set; }

        public bool IsTextVisible2 { get; set; }

        private ImageSource _Icon;

        public ImageSource Icon
        {
            get { return _Icon; }
            set
            {
                _Icon = value;
                // The visibility and size names are notified too, so bindings to them refresh when
                // the icon changes.
                this.OnPropertyChanged("Icon", "IsIconVisible", "IconWidth", "IconHeight");
            }
        }

        private string _Title;

        public string Title
        {
            get { return _Title; }
            set
            {
                _Title = value;
                this.OnPropertyChanged("Title", "IsTitleVisible");
            }
        }

        public string Text { get; set; }

        public double IconWidth { get; set; } = 20;

        public double IconHeight { get; set; } = 20;

        /// <summary>
        /// Read from GlobalStyle when each instance is created.
        /// </summary>
        public double FontSize { get; set; } = GlobalStyle.FontSize;

        public bool IsIconVisible => this.Icon != null;

        public bool IsTitleVisible => !Title.IsNull();

        public FormattedString FormattedText { get; set; }

        public LabelModel(    )
        {
        }
    }
}
