using WelretraCommon;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 可以使用的日期
    /// </summary>
    public enum CalendarDayMode
    {
        /// <summary>
        /// 全部
        /// </summary>
        All,
        /// <summary>
        /// 之前
        /// </summary>
        Before,
        /// <summary>
        /// 之前加上今日
        /// </summary>
        BeforeAndToday,
        /// <summary>
        /// 之後
        /// </summary>
        After,
        /// <summary>
        /// 之後加上今日
        /// </summary>
        AfterAndToday
    }
}
