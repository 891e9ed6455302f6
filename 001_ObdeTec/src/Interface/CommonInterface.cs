/*
 * Platform service contract covering file paths, screen orientation, status bar color, image
 * compression and rotation, screen brightness, the app version, icon badges, notifications,
 * opening files, clearing cookies and closing the app.
 */
using System.Collections.Generic;
using WelretraCommon.Models;

namespace ObdeTec.Interface
{
    public interface CommonInterface
    {
        string FilePath(string type = null, string fileName = null);
        /// <summary>
        /// 設定螢幕方向
        /// </summary>
        /// <param name="so"></param>
        void Orientation(ScreenOrientation so);
        /// <summary>
        /// 設定Android狀態列顏色
        /// </summary>
        /// <param name="value"></param>
        void SetStatusBarColor(object value);
        /// <summary>
        /// Defaults to 1280 by 720 at Quality 100 when only the model is given.
        /// </summary>
        byte[] CompressImage(FileModel fileModel, int newWidth = 1280, int newHeight = 720, int Quality = 100);
        byte[] RotateImage(FileModel model, float rotate);
        float Brightness { get; set; }
        Models.AppVersion GetAppVersion();
        /// <summary>
        /// 設定APP的ICON上的數字
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        void SetBadge(int num);
        /// <summary>
        /// The data and badge parameters may be left out; both default to null.
        /// </summary>
        void SendNotification(string title, string content, IDictionary<string, string> data = null, int? badge = null);
        /// <summary>
        /// Reports its outcome as a bool; title is optional.
        /// </summary>
        bool OpenFile(string path, string title = null);
        void ClearCookies();
        void CloseApp();
        System.Threading.Tasks.Task<object> Test();
    }
}
