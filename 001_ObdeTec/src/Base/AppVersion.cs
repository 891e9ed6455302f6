using System;
using WelretraCommon;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Base
{
    /// <summary>
    /// The installed app version and the check against the newest one named in the system settings.
    /// </summary>
    public static class AppVersion
    {
        public static string VersionString => AppInfo.VersionString;

        /// <summary>
        /// Settings "{platform}Version" (e.g. AndroidVersion) newer than the installed version asks
        /// the user to update and opens "{platform}UpdateUrl".
        /// </summary>
        public static void Check()
        {
            try
            {
                var v = Common.Xaml?.GetSetting(Device.RuntimePlatform + "Version");
                if (!Version.TryParse(v, out var nv) || !Version.TryParse(VersionString, out var cv) || nv <= cv) return;
                var url = Common.Xaml.GetSetting(Device.RuntimePlatform + "UpdateUrl");
                MessageBox.Confirm(null, $"有新版本 {v}，是否更新?", () =>
                {
                    if (!url.IsNull()) _ = Launcher.OpenAsync(url);
                });
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
    }
}
