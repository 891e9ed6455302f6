/*
 * Chart kinds; None comes first, so an unset value selects no chart type.
 */
namespace ObdeTec.Controls
{
    public enum ChartType
    {
        None,
        Column,
        Line,
        Pie,
        Bar,
        /// <summary>
        /// 堆疊型圖形
        /// </summary>
        StackingColumn,
        StackingBar,
        Doughnut
    }
}
