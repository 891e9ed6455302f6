/*
 * Extends the Syncfusion chart so that selecting a data point runs that point's click command, and
 * gives each chart's bound ChartItemModel a reference back to the chart.
 */
using System.Collections.Generic;
using WelretraCommon;
using Syncfusion.SfChart.XForms;

namespace ObdeTec.Controls
{
    public class Chart : SfChart
    {
        #region
        public Chart()
        {
            ChartBehaviors.Add(new ChartSelectionBehaviorExt());
        }
        #region
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var v = BindingContext as ChartItemModel;
            if (v != null)
            {
                // The model holds this chart after every binding change that supplies a
                // ChartItemModel.
                v.Chart = this;
            }
        }
        #endregion
    }
    public class ChartSelectionBehaviorExt : ChartSelectionBehavior
    {
        protected override void OnSelectionChanging(ChartSelectionChangingEventArgs args)
        {
            if (args.SelectedSeries.ItemsSource is IEnumerable<ChartData> list)
            {
                // A null point or null command is skipped, and the point is the command's
                // parameter.
                ChartData data = list.Get(args.SelectedDataPointIndex);
                data?.ClickCommand?.Execute(data);
            }
        }
    }
}
#endregion
