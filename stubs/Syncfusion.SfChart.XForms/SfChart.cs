// Stands in for Syncfusion's SfChart: lists each series' points as plain labels ("x" then its data-marker label or y value); tapping a point runs the selection behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class SfChart : ContentView
    {
        public static readonly BindableProperty SeriesProperty = BindableProperty.Create(nameof(Series), typeof(ChartSeriesCollection), typeof(SfChart), null,
            propertyChanged: (b, o, n) => ((SfChart)b).OnSeriesChanged((ChartSeriesCollection)o, (ChartSeriesCollection)n),
            defaultValueCreator: b => new ChartSeriesCollection());

        public ChartSeriesCollection Series { get => (ChartSeriesCollection)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
        public List<ChartBehavior> ChartBehaviors { get; } = new List<ChartBehavior>();
        ChartLegend legend;
        public ChartLegend Legend { get => legend; set { legend = value; Adopt(value); Refresh(); } }
        /// <summary>
        /// PrimaryAxis is only stored and ShowMajorGridLines is never read, so no axes or grid
        /// lines are drawn here, unlike Syncfusion's chart.
        /// </summary>
        public ChartAxis PrimaryAxis { get; set; }
        public ChartAxis SecondaryAxis { get; set; }

        public SfChart() => OnSeriesChanged(null, Series);

        void OnSeriesChanged(ChartSeriesCollection o, ChartSeriesCollection n)
        {
            if (o != null) o.CollectionChanged -= SeriesChanged;
            if (n != null) n.CollectionChanged += SeriesChanged;
            SeriesChanged(null, null);
        }

        void SeriesChanged(object sender, EventArgs e)
        {
            foreach (var s in Series ?? new ChartSeriesCollection()) Adopt(s);
            Refresh();
        }

        void Adopt(BindableObject o)
        {
            if (o == null) return;
            if (o is ChartSeries s) s.Chart = this;
            if (o is ChartLegend l) l.Chart = this;
            SetInheritedBindingContext(o, BindingContext);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            SeriesChanged(null, null);
            Adopt(Legend);
        }

        static object Value(object item, string path) => string.IsNullOrEmpty(path) ? item : item?.GetType().GetProperty(path)?.GetValue(item);

        internal void Refresh()
        {
            var stack = new StackLayout { Spacing = 2 };
            double? max = null;
            foreach (var s in Series ?? new ChartSeriesCollection())
            {
                if (!string.IsNullOrEmpty(s.Label)) stack.Children.Add(new Label { Text = s.Label, FontAttributes = FontAttributes.Bold });
                int index = 0;
                foreach (var item in (s.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
                {
                    var y = Value(item, s.YBindingPath);
                    if (double.TryParse(y?.ToString(), out var d)) max = Math.Max(max ?? d, d);
                    var marker = s.DataMarker?.LabelTemplate?.CreateContent() as View;
                    if (marker != null) marker.BindingContext = item;
                    var style = s.DataMarker?.LabelStyle;
                    var row = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            new Label { Text = Value(item, s.XBindingPath)?.ToString() },
                            marker ?? new Label { Text = y?.ToString(), TextColor = style?.TextColor ?? Color.Default, BackgroundColor = style?.BackgroundColor ?? Color.Default }
                        }
                    };
                    if (s.EnableDataPointSelection)
                    {
                        int i = index;
                        var tap = new TapGestureRecognizer();
                        // A tap only hands the series and point index to each selection behaviour;
                        // nothing stays selected or takes SelectedDataPointColor, whereas
                        // Syncfusion's chart highlights the selected point and raises its own
                        // selection events.
                        tap.Tapped += (_, e) => { foreach (var b in ChartBehaviors.OfType<ChartSelectionBehavior>()) b.Select(s, i); };
                        row.GestureRecognizers.Add(tap);
                    }
                    stack.Children.Add(row);
                    index++;
                }
            }
            if (SecondaryAxis is NumericalAxis axis) axis.VisibleMaximum = axis.Maximum ?? max;
            if (Legend?.IsVisible == true)
                stack.Children.Insert(0, new Label { Text = string.Join("  ", (Series ?? new ChartSeriesCollection()).Select(s => s.Label)) });
            Content = stack;
        }
    }

    public class ChartSeriesCollection : ObservableCollection<ChartSeries> { }

    public abstract class ChartBehavior { }

    public class ChartSelectionChangingEventArgs : EventArgs
    {
        public ChartSeries SelectedSeries { get; internal set; }
        public int SelectedDataPointIndex { get; internal set; }
    }

    public class ChartSelectionBehavior : ChartBehavior
    {
        protected virtual void OnSelectionChanging(ChartSelectionChangingEventArgs args) { }
        internal void Select(ChartSeries series, int index) => OnSelectionChanging(new ChartSelectionChangingEventArgs { SelectedSeries = series, SelectedDataPointIndex = index });
    }

    public class ChartLegend : BindableObject
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartLegend), true,
            propertyChanged: (b, o, n) => ((ChartLegend)b).Chart?.Refresh());
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        internal SfChart Chart;
    }

    public abstract class ChartAxis
    {
        public bool ShowMajorGridLines { get; set; } = true;
    }

    public class CategoryAxis : ChartAxis { }

    public class NumericalAxis : ChartAxis
    {
        public double? Maximum { get; set; }
        public double? VisibleMaximum { get; internal set; }
    }

    public class DataMarkerLabelStyle
    {
        public Color BackgroundColor { get; set; } = Color.Default;
        public Color TextColor { get; set; } = Color.Default;
    }

    public class ChartDataMarker : BindableObject
    {
        public static readonly BindableProperty LabelTemplateProperty = BindableProperty.Create(nameof(LabelTemplate), typeof(DataTemplate), typeof(ChartDataMarker), null,
            propertyChanged: (b, o, n) => ((ChartDataMarker)b).Series?.Chart?.Refresh());
        public DataTemplate LabelTemplate { get => (DataTemplate)GetValue(LabelTemplateProperty); set => SetValue(LabelTemplateProperty, value); }
        public DataMarkerLabelStyle LabelStyle { get; set; }
        internal ChartSeries Series;
    }

    public enum ChartColorPalette { Custom }

    public class ChartColorModel
    {
        public ChartColorPalette Palette { get; set; }
        public List<Color> CustomBrushes { get; set; }
    }
}
