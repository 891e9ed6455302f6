/*
 * Static events that broadcast app-wide moments: HomeReady tells subscribers the home page is
 * initialized, and AppRefresh tells them the home menu changed.
 */
using System;

namespace ObdeTec
{
    /// <summary>
    /// 统一调用事件
    /// </summary>
    public class AppEvent
    {
        /// <summary>
        /// 首页初始化完成后调用
        /// </summary>
        public static event EventHandler OnHomeReady;
        public static void HomeReady()
        {
            OnHomeReady?.Invoke(Common.Home, null);
            // Subscribers are cleared after firing, so each runs only once.
            OnHomeReady = null;
        }

        /// <summary>
        /// 首页菜单改变时调用，调用前需先验证是否为首页已初始化
        /// </summary>
        public static event EventHandler OnAppRefresh;

        public static void AppRefresh()
        {
            OnAppRefresh?.Invoke(Common.UserMenu, null);
        }
    }
}
