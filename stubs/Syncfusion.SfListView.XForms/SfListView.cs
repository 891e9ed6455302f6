// Stands in for Syncfusion's SfListView: each item shown through ItemTemplate in a scrolling stack; tapping one raises ItemTapped and selects it.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    // Named apart from Xamarin.Forms.ItemTappedEventArgs so that files importing both namespaces still compile.
    public class ListViewItemTappedEventArgs : EventArgs
    {
        public object ItemData { get; internal set; }
    }

    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView), null,
            propertyChanged: (b, o, n) => ((SfListView)b).OnItemsSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SfListView), null,
            propertyChanged: (b, o, n) => ((SfListView)b).Refresh());
        public static readonly BindableProperty IsScrollBarVisibleProperty = BindableProperty.Create(nameof(IsScrollBarVisible), typeof(bool), typeof(SfListView), true,
            propertyChanged: (b, o, n) => ((SfListView)b).Refresh());

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public bool IsScrollBarVisible { get => (bool)GetValue(IsScrollBarVisibleProperty); set => SetValue(IsScrollBarVisibleProperty, value); }
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;
        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        /// <summary>
        /// ItemTapped is the only event here; Syncfusion's list view also raises SelectionChanging
        /// and SelectionChanged when a tap changes SelectedItems.
        /// </summary>
        public event EventHandler<ListViewItemTappedEventArgs> ItemTapped;

        public SfListView() => SelectedItems.CollectionChanged += (s, e) => Refresh();

        public void SelectAll()
        {
            foreach (var item in (ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>()).Where(i => !SelectedItems.Contains(i)).ToList()) SelectedItems.Add(item);
        }

        void OnItemsSourceChanged(INotifyCollectionChanged o, INotifyCollectionChanged n)
        {
            if (o != null) o.CollectionChanged -= Refill;
            if (n != null) n.CollectionChanged += Refill;
            Refresh();
        }

        void Refill(object sender, NotifyCollectionChangedEventArgs e) => Refresh();

        void Refresh()
        {
            var stack = new StackLayout { Spacing = 0 };
            foreach (var item in ItemsSource ?? new object[0])
            {
                var template = ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, this) : ItemTemplate;
                var view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                // Selected items get a fixed LightBlue background; this stub has no
                // SelectionBackgroundColor, the property Syncfusion's list view colours them with.
                if (SelectedItems.Contains(item)) view.BackgroundColor = Color.LightBlue;
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => Tapped(item);
                view.GestureRecognizers.Add(tap);
                stack.Children.Add(view);
            }
            var visibility = IsScrollBarVisible ? ScrollBarVisibility.Default : ScrollBarVisibility.Never;
            Content = new ScrollView { Content = stack, VerticalScrollBarVisibility = visibility };
        }

        void Tapped(object item)
        {
            ItemTapped?.Invoke(this, new ListViewItemTappedEventArgs { ItemData = item });
            if (SelectionMode == SelectionMode.None) return;
            if (SelectedItems.Contains(item))
            {
                if (SelectionMode == SelectionMode.Multiple) SelectedItems.Remove(item);
                return;
            }
            if (SelectionMode == SelectionMode.Single) SelectedItems.Clear();
            SelectedItems.Add(item);
        }
    }
}
