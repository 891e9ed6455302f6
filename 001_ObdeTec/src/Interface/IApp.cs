/*
 * App-level contract: the current main page, platform and running flags, two SetMainPage
 * overloads, handling of connectivity changes with an optional access value, and resume and sleep
 * events.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Interface
{
    public interface IApp
    {
        Page MainPage { get; }
        bool IsIOS { get;  }
        bool IsRuning { get; }
        void SetMainPage(Page page, bool isNavigation = true);
        void SetMainPage();
        void ConnectivityChanged(NetworkAccess? access = null);
        /// <summary>
        /// 行動裝置APP復原
        /// </summary>
        event System.EventHandler Resumed;
        /// <summary>
        /// 行動裝置APP休眠
        /// </summary>
        event System.EventHandler Sleeped;
    }
}
