/*
 * Provides a Xamarin.Forms view that shows a list of checkable visitor entries, together with the
 * item type it displays. Bindings to Datas and ListHeight set the bindable properties, and their
 * change callbacks pass the new value to the CLR setters, which write it onto the DataList control
 * created in XAML. Items announce changes only to their Checked flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Content
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VisitorManageCheck : ContentView
    {

        /// <summary>
        /// A bound collection reaches OnItemsSourcePropertyChanged, which hands it to the Datas
        /// setter so the list control receives it.
        /// </summary>
        public static readonly BindableProperty DatasProperty =
          BindableProperty.Create(propertyName: "Datas", returnType: typeof(ObservableCollection<VisitorManageCheckData>)
              , declaringType: typeof(VisitorManageCheck), defaultValue: null
              , defaultBindingMode: BindingMode.OneWay,
              propertyChanged: OnItemsSourcePropertyChanged);

        public ObservableCollection<VisitorManageCheckData> Datas
        {
            get { return (ObservableCollection<VisitorManageCheckData>)GetValue(DatasProperty); }
            set
            {
                SetValue(DatasProperty, value);
                // Storing the value alone does not reach the list; this assignment is what makes
                // the items appear.
                this.DataList.ItemsSource = value;
            }
        }
        public static readonly BindableProperty ListHeightProperty =
          BindableProperty.Create(propertyName: "ListHeight", returnType: typeof(double)
              , declaringType: typeof(VisitorManageCheck), defaultValue: null
              , defaultBindingMode: BindingMode.OneWay,
              propertyChanged: OnListHeightPropertyChanged);

        /// <summary>
        /// Reads and writes DataList.HeightRequest directly, so the getter reports the control's
        /// height rather than the stored bindable value.
        /// </summary>
        public double ListHeight
        {
            get { return DataList.HeightRequest; }
            set
            {
                DataList.HeightRequest = value;
            }
        }
        private static void OnItemsSourcePropertyChanged(BindableObject bindable,
            object oldValue, object newValue)
        {
            // A null collection is ignored, so the list keeps showing its previous items.
            if (newValue == null)
                return;
            (bindable as VisitorManageCheck).Datas =
               newValue as ObservableCollection<VisitorManageCheckData>;
        }
        private static void OnListHeightPropertyChanged(BindableObject bindable,
          object oldValue, object newValue)
        {
            // The cast below assumes any non-null bound value is a double.
            if (newValue == null)
                return;
            (bindable as VisitorManageCheck).ListHeight = (double)newValue;
        }
        public VisitorManageCheck()
        {
            // Runs before any property setter can touch DataList, which this call creates.
            InitializeComponent();

        }
    }

    public class VisitorManageCheckData : INotifyPropertyChanged
    {
        private bool _Checked;
        /// <summary>
        /// Only this property raises PropertyChanged; later edits to Name, Phone or Test are not
        /// announced to bindings.
        /// </summary>
        public bool Checked { get { return this._Checked; } set { this._Checked = value; this.OnPropertyChanged("Checked"); } }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Test { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling member's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
