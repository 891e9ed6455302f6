/*
 * Shows a popup listing selectable action items under a title, bound to a nested model. Show
 * points every item back at this popup, swaps in a new item collection and then displays the
 * popup. The close command and the binding context are only assigned once the popup gets a parent.
 */
using WelretraCommon;
using Rg.Plugins.Popup.Pages;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionSheetPopup : PopupBase
    {
        public MyActionSheet ActionSheet;

        #region Properties

        public string Title
        {
            get
            {
                return Model.Title;
            }
            set
            {
                Model.Title = value;
            }
        }

        MyActionSheetModel Model = new MyActionSheetModel();

        #endregion

        public ActionSheetPopup()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so a view supplied through Common.ControlXaml
            // replaces the compiled layout; if none is supplied, the compiled layout stays.
            LoadXaml();
        }

        void LoadXaml()
        {
            var xamlView = Common.ControlXaml?.XamlView(nameof(ActionSheetPopup));
            if (xamlView != null)
            {
                base.Content = xamlView;
            }

        }

        public void Show(IEnumerable<ActionSheetModelItem> items, INavigation Navigation = null)
        {
            items.Each(i =>
            {
                i.ParentPopup = this;
            });

            Model.Items = new ObservableCollection<ActionSheetModelItem>(items);

            // Items is a plain auto-property, so assigning it raises nothing; this call makes
            // bindings pick up the new collection.
            Model.OnPropertyChanged(nameof(Model.Items));

            base.Show(Navigation);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            Model.Close = new Command(() =>
            {
                Close();
            });

            // Title and Items live on Model, so values set before this line still appear once
            // bound.
            this.BindingContext = Model;
        }

        public class MyActionSheetModel : IModel
        {
            public string Title { get; set; }
            public ObservableCollection<ActionSheetModelItem> Items { get; set; }
            public Command Close { get; set; }
        }
    }
}
