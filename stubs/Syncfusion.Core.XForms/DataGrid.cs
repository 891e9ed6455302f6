// Stands in for Syncfusion's SfDataGrid: a header row and one row of labels per item; tapping a row selects it.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    public enum ColumnSizer { None, Star }

    public class DataGridStyle
    {
        public Color HeaderBackgroundColor { get; set; } = Color.Default;
        public Color HeaderForegroundColor { get; set; } = Color.Default;
        public Color RowBackgroundColor { get; set; } = Color.Default;
        public Color RowForegroundColor { get; set; } = Color.Default;
        public Color SelectionBackgroundColor { get; set; } = Color.LightBlue;
        public Color SelectionForegroundColor { get; set; } = Color.Default;
    }

    public class GridColumn
    {
        public string MappingName { get; set; }
        public string HeaderText { get; set; }
        public bool IsHidden { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public ColumnSizer ColumnSizer { get; set; }
        public double Width { get; set; } = -1;
    }

    public class GridTextColumn : GridColumn { }

    public class SfDataGrid : ContentView
    {
        /// <summary>
        /// Only a new ItemsSource redraws the grid; items added to or removed from the same
        /// collection appear only at the next redraw, whereas Syncfusion's grid follows the
        /// collection's change notifications.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid), null,
            propertyChanged: (b, o, n) => ((SfDataGrid)b).Refresh());

        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataGridStyle GridStyle { get; set; } = new DataGridStyle();
        public ObservableCollection<GridColumn> Columns { get; } = new ObservableCollection<GridColumn>();
        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();
        /// <summary>
        /// Stored but never read: this stub shows only the columns added to Columns, so an empty
        /// Columns gives rows with no cells, whereas Syncfusion's grid, when this is true, creates
        /// columns from the properties of the items.
        /// </summary>
        public bool AutoGenerateColumns { get; set; } = true;
        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;

        public SfDataGrid()
        {
            Columns.CollectionChanged += (s, e) => Refresh();
            SelectedItems.CollectionChanged += (s, e) => Refresh();
        }

        public void ClearSelection() => SelectedItems.Clear();

        public void SelectAll()
        {
            foreach (var item in Rows().Where(i => !SelectedItems.Contains(i)).ToList()) SelectedItems.Add(item);
        }

        IEnumerable<object> Rows() => (ItemsSource is DataTable t ? t.DefaultView : ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();

        static object Cell(object item, string name) => item is DataRowView v
            ? (v.Row.Table.Columns.Contains(name) ? v[name] : null)
            : item?.GetType().GetProperty(name)?.GetValue(item);

        Grid Row(object item, bool header)
        {
            bool selected = !header && SelectedItems.Contains(item);
            var g = new Grid { ColumnSpacing = 4, BackgroundColor = header ? GridStyle.HeaderBackgroundColor : selected ? GridStyle.SelectionBackgroundColor : GridStyle.RowBackgroundColor };
            var text = header ? GridStyle.HeaderForegroundColor : selected ? GridStyle.SelectionForegroundColor : GridStyle.RowForegroundColor;
            foreach (var c in Columns.Where(c => !c.IsHidden))
            {
                g.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = c.ColumnSizer == ColumnSizer.Star ? GridLength.Star : c.Width >= 0 ? new GridLength(c.Width) : GridLength.Auto
                });
                var l = new Label { Text = header ? c.HeaderText ?? c.MappingName : Cell(item, c.MappingName)?.ToString(), HorizontalTextAlignment = c.TextAlignment, TextColor = text };
                Grid.SetColumn(l, g.ColumnDefinitions.Count - 1);
                g.Children.Add(l);
            }
            if (!header && SelectionMode != SelectionMode.None)
            {
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) =>
                {
                    if (SelectedItems.Contains(item))
                    {
                        if (SelectionMode == SelectionMode.Multiple) SelectedItems.Remove(item);
                        return;
                    }
                    if (SelectionMode == SelectionMode.Single) SelectedItems.Clear();
                    SelectedItems.Add(item);
                };
                g.GestureRecognizers.Add(tap);
            }
            return g;
        }

        void Refresh()
        {
            var stack = new StackLayout { Spacing = 1, Children = { Row(null, true) } };
            foreach (var item in Rows()) stack.Children.Add(Row(item, false));
            Content = new ScrollView { Content = stack };
        }
    }
}
