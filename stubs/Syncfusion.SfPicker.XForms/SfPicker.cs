// Stands in for Syncfusion's SfPicker: a header and one Forms Picker per column (a flat ItemsSource makes one column).
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfPicker.XForms
{
    /// <summary>
    /// Carries NewValue only; Syncfusion's event arguments also give OldValue.
    /// </summary>
    public class SelectionChangedEventArgs : EventArgs
    {
        public object NewValue { get; internal set; }
    }

    public class SfPicker : ContentView
    {
        public static readonly BindableProperty HeaderTextProperty = BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(SfPicker), null);
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfPicker), null, propertyChanged: Rebuild);
        public static readonly BindableProperty ColumnHeaderTextProperty = BindableProperty.Create(nameof(ColumnHeaderText), typeof(ObservableCollection<string>), typeof(SfPicker), null, propertyChanged: Rebuild);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfPicker), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfPicker)b).ShowSelection());
        public static readonly BindableProperty ShowHeaderProperty = BindableProperty.Create(nameof(ShowHeader), typeof(bool), typeof(SfPicker), true);
        public static readonly BindableProperty ShowColumnHeaderProperty = BindableProperty.Create(nameof(ShowColumnHeader), typeof(bool), typeof(SfPicker), false, propertyChanged: Rebuild);
        /// <summary>
        /// ShowFooter is stored but nothing reads it, so no footer appears, whereas Syncfusion's
        /// picker shows a footer with OK and Cancel buttons when it is true.
        /// </summary>
        public static readonly BindableProperty ShowFooterProperty = BindableProperty.Create(nameof(ShowFooter), typeof(bool), typeof(SfPicker), false);

        public string HeaderText { get => (string)GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }
        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public ObservableCollection<string> ColumnHeaderText { get => (ObservableCollection<string>)GetValue(ColumnHeaderTextProperty); set => SetValue(ColumnHeaderTextProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public bool ShowHeader { get => (bool)GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }
        public bool ShowColumnHeader { get => (bool)GetValue(ShowColumnHeaderProperty); set => SetValue(ShowColumnHeaderProperty, value); }
        public bool ShowFooter { get => (bool)GetValue(ShowFooterProperty); set => SetValue(ShowFooterProperty, value); }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        readonly StackLayout columns = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center };
        Picker[] pickers = new Picker[0];
        bool multi, showing;

        public SfPicker()
        {
            var header = new Label { HorizontalTextAlignment = TextAlignment.Center };
            header.SetBinding(Label.TextProperty, new Binding(nameof(HeaderText), source: this));
            header.SetBinding(IsVisibleProperty, new Binding(nameof(ShowHeader), source: this));
            Content = new StackLayout { Children = { header, columns } };
        }

        static void Rebuild(BindableObject b, object o, object n) => ((SfPicker)b).Rebuild();

        void Rebuild()
        {
            var items = (ItemsSource as IEnumerable)?.Cast<object>().ToList();
            multi = items?.Count > 0 && items.All(i => i is IList);
            var lists = multi ? items.Cast<IList>().ToArray() : items == null ? new IList[0] : new IList[] { items };
            pickers = lists.Select(l => new Picker { ItemsSource = l }).ToArray();
            columns.Children.Clear();
            for (int i = 0; i < pickers.Length; i++)
            {
                pickers[i].SelectedIndexChanged += Picked;
                var title = ColumnHeaderText?.ElementAtOrDefault(i);
                columns.Children.Add(new StackLayout { Children = { new Label { Text = title, IsVisible = ShowColumnHeader, HorizontalTextAlignment = TextAlignment.Center }, pickers[i] } });
            }
            ShowSelection();
        }

        void ShowSelection()
        {
            showing = true;
            var values = multi ? SelectedItem as IList : new[] { SelectedItem };
            for (int i = 0; i < pickers.Length && values != null && i < values.Count; i++)
                pickers[i].SelectedItem = values[i];
            showing = false;
        }

        void Picked(object sender, EventArgs e)
        {
            if (showing) return;
            object value = multi ? new ObservableCollection<object>(pickers.Select(p => p.SelectedItem)) : pickers[0].SelectedItem;
            SelectedItem = value;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs { NewValue = value });
        }
    }
}
