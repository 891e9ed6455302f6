// Stands in for Syncfusion's chart series types: they hold the points, paths and settings that SfChart lists.
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public abstract class ChartSeries : BindableObject
    {
        /// <summary>
        /// Only a new ItemsSource or Label redraws the chart; items added to the same collection
        /// wait for the next redraw, whereas Syncfusion's chart follows the collection's change
        /// notifications.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(ChartSeries), null, propertyChanged: Changed);
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(ChartSeries), null, propertyChanged: Changed);

        protected static void Changed(BindableObject b, object o, object n) => ((ChartSeries)b).Chart?.Refresh();

        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        public bool EnableAnimation { get; set; }
        public bool EnableDataPointSelection { get; set; }
        public Color Color { get; set; } = Color.Default;
        public Color SelectedDataPointColor { get; set; } = Color.Default;
        ChartDataMarker dataMarker;
        public ChartDataMarker DataMarker
        {
            get => dataMarker;
            set
            {
                dataMarker = value;
                if (value == null) return;
                value.Series = this;
                SetInheritedBindingContext(value, BindingContext);
            }
        }
        internal SfChart Chart;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (DataMarker != null) SetInheritedBindingContext(DataMarker, BindingContext);
        }
    }

    public class ColumnSeries : ChartSeries { }
    public class LineSeries : ChartSeries { }
    public class BarSeries : ChartSeries { }
    public class StackingBarSeries : ChartSeries { }

    public class StackingColumnSeries : ChartSeries
    {
        public string GroupingLabel { get; set; }
    }

    public enum PieGroupMode { Value, Percentage }

    public enum CircularSeriesDataMarkerPosition { OutsideExtended }

    public abstract class CircularSeries : ChartSeries
    {
        public static readonly BindableProperty ColorModelProperty = BindableProperty.Create(nameof(ColorModel), typeof(ChartColorModel), typeof(CircularSeries), null);
        public static readonly BindableProperty GroupModeProperty = BindableProperty.Create(nameof(GroupMode), typeof(PieGroupMode), typeof(CircularSeries), PieGroupMode.Value);
        /// <summary>
        /// GroupMode, GroupTo and ColorModel are only stored; this stub lists every point alone,
        /// whereas Syncfusion's circular series merge points below GroupTo and colour slices from
        /// ColorModel.
        /// </summary>
        public static readonly BindableProperty GroupToProperty = BindableProperty.Create(nameof(GroupTo), typeof(double), typeof(CircularSeries), double.NaN);

        public ChartColorModel ColorModel { get => (ChartColorModel)GetValue(ColorModelProperty); set => SetValue(ColorModelProperty, value); }
        public PieGroupMode GroupMode { get => (PieGroupMode)GetValue(GroupModeProperty); set => SetValue(GroupModeProperty, value); }
        public double GroupTo { get => (double)GetValue(GroupToProperty); set => SetValue(GroupToProperty, value); }
        public double CircularCoefficient { get; set; } = 1;
        public CircularSeriesDataMarkerPosition DataMarkerPosition { get; set; }
        public bool ExplodeOnTouch { get; set; }
        public bool EnableSmartLabels { get; set; }
    }

    public class PieSeries : CircularSeries { }

    public class DoughnutSeries : CircularSeries
    {
        public double DoughnutCoefficient { get; set; }
    }
}
