// Stands in for Syncfusion's SfComboBox: an entry that shows the text, with the choices listed below it while the drop-down is open.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    public enum MultiSelectMode { None, Token }

    public class SelectionChangedEventArgs : EventArgs
    {
        public object Value { get; internal set; }
    }

    public class SfComboBox : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SfComboBox), null, BindingMode.TwoWay);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfComboBox)b).SelectionChanged?.Invoke(b, new SelectionChangedEventArgs { Value = n }));
        public static readonly BindableProperty DataSourceProperty = BindableProperty.Create(nameof(DataSource), typeof(IEnumerable<object>), typeof(SfComboBox), null,
            propertyChanged: (b, o, n) => ((SfComboBox)b).OnDataSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));
        public static readonly BindableProperty WatermarkProperty = BindableProperty.Create(nameof(Watermark), typeof(string), typeof(SfComboBox), null);
        public static readonly BindableProperty DisplayMemberPathProperty = BindableProperty.Create(nameof(DisplayMemberPath), typeof(string), typeof(SfComboBox), null,
            propertyChanged: (b, o, n) => ((SfComboBox)b).ShowItems());
        public static readonly BindableProperty IsDropDownOpenProperty = BindableProperty.Create(nameof(IsDropDownOpen), typeof(bool), typeof(SfComboBox), false,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((SfComboBox)b).ShowItems());
        public static readonly BindableProperty ShowClearButtonProperty = BindableProperty.Create(nameof(ShowClearButton), typeof(bool), typeof(SfComboBox), true);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SfComboBox), Color.Default,
            propertyChanged: (b, o, n) => ((SfComboBox)b).entry.TextColor = (Color)n);
        public static readonly BindableProperty TextSizeProperty = BindableProperty.Create(nameof(TextSize), typeof(double), typeof(SfComboBox), -1d,
            propertyChanged: (b, o, n) => ((SfComboBox)b).entry.FontSize = (double)n);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public IEnumerable<object> DataSource { get => (IEnumerable<object>)GetValue(DataSourceProperty); set => SetValue(DataSourceProperty, value); }
        public string Watermark { get => (string)GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }
        public bool IsDropDownOpen { get => (bool)GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }
        /// <summary>
        /// Stored only: no clear button is shown, while Syncfusion's combo box shows one that
        /// empties the text.
        /// </summary>
        public bool ShowClearButton { get => (bool)GetValue(ShowClearButtonProperty); set => SetValue(ShowClearButtonProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double TextSize { get => (double)GetValue(TextSizeProperty); set => SetValue(TextSizeProperty, value); }
        /// <summary>
        /// MultiSelectMode, IsSelectedItemsVisibleInDropDown and SelectedIndices are only stored;
        /// picking an item here always replaces the single SelectedItem, where Syncfusion's Token
        /// mode keeps several selections as tokens.
        /// </summary>
        public MultiSelectMode MultiSelectMode { get; set; }
        public bool IsSelectedItemsVisibleInDropDown { get; set; } = true;
        public List<int> SelectedIndices { get; set; }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        readonly Entry entry = new Entry();
        readonly StackLayout items = new StackLayout { Spacing = 0 };

        public SfComboBox()
        {
            entry.SetBinding(Entry.TextProperty, new Binding(nameof(Text), BindingMode.TwoWay, source: this));
            entry.SetBinding(Entry.PlaceholderProperty, new Binding(nameof(Watermark), source: this));
            entry.SetBinding(IsEnabledProperty, new Binding(nameof(IsEnabled), source: this));
            entry.Focused += (s, e) => IsDropDownOpen = true;
            Content = new StackLayout { Spacing = 0, Children = { entry, items } };
        }

        void OnDataSourceChanged(INotifyCollectionChanged o, INotifyCollectionChanged n)
        {
            if (o != null) o.CollectionChanged -= Refill;
            if (n != null) n.CollectionChanged += Refill;
            ShowItems();
        }

        void Refill(object sender, NotifyCollectionChangedEventArgs e) => ShowItems();

        string Display(object item)
        {
            var path = DisplayMemberPath;
            return (string.IsNullOrEmpty(path) ? item : item?.GetType().GetProperty(path)?.GetValue(item))?.ToString();
        }

        void ShowItems()
        {
            items.Children.Clear();
            if (!IsDropDownOpen || DataSource == null) return;
            foreach (var item in DataSource)
            {
                var b = new Button { Text = Display(item) };
                b.Clicked += (s, e) =>
                {
                    Text = Display(item);
                    IsDropDownOpen = false;
                    SelectedItem = item;
                };
                items.Children.Add(b);
            }
        }
    }
}
