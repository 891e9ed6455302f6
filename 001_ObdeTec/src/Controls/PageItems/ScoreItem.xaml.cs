/*
 * A Xamarin.Forms view that pairs an icon with content built from a data template, and whose
 * content click toggles SelectorLayout's visibility. Setting ContentTemplate rebuilds
 * ItemContent's children, and each binding-context change calls ResolveLayoutChanges on
 * ItemLayout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls.PageItems
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
     public partial class ScoreItem : ContentView
    {
        private DataTemplate _ContentTemplate;

        public DataTemplate ContentTemplate
        {
            get
            {
                return _ContentTemplate;
            }
            set
            {
                _ContentTemplate = value;
                // A null template leaves ItemContent's current children in place.
                if (ContentTemplate != null)
                {
                    this.ItemContent.Children.Clear();
                    var c = this.ContentTemplate.CreateContent();
                    // Template output that is not a View is dropped, which leaves ItemContent
                    // empty.
                    if (c is View view)
                    {
                        this.ItemContent.AddView(view);
                    }
                }
            }

        }


        public ImageSource IconSource
        {
            // No backing field: the value lives on the Icon element.
            get { return this.Icon.Source; }
            set { this.Icon.Source = value; }
        }

        public ScoreItem()
        {
            InitializeComponent();            
            // ItemContent exists only after InitializeComponent, so the handler must be attached
            // here.
            this.ItemContent.Clicked(ItemContent_Clicked);
        }
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            this.ItemLayout.ResolveLayoutChanges();
        }

        void ItemContent_Clicked()
        {
            this.SelectorLayout.IsVisible = !this.SelectorLayout.IsVisible;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
        } 
    }
}
