using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using global::System;
using global::WelretraCommon;
using global::WelretraCommon.Essentials;

namespace ObdeTec
{
    /// <summary>
    /// Loads an assembly shipped as a base64 app setting and creates its types by short name under
    /// the WelretraReflection namespace.
    /// </summary>
    public class Reflection
    {
        public Assembly Assembly;
        public object RefCommon;

        public async Task<bool> Init()
        {
            // On iOS nothing is requested and Init always returns false.
            if (Common.CurrentApp.IsIOS) return false;
            try
            {
                var pid = Xamarin.Essentials.AppInfo.PackageName + "_Reflection";
                string base64 = null;
                var setting =
                    await A.Request.RequestSettingAsync("pro/appSetting/getAll?proId=" + pid);
                if (!setting.Setting.IsNull())
                {
                    base64 = setting.Setting;
                }
                if (base64?.Length > 0)
                {
                    Assembly = AppDomain.CurrentDomain.Load(Convert.FromBase64String(base64));
                    RefCommon = CreateInstance("Common");
                    var tc = RefCommon.GetType();
                    // The loaded Common type must expose public static Token and ApiRequest
                    // fields. Otherwise GetField returns null and the exception is caught, so Init
                    // returns false even though Assembly is already set.
                    tc.GetField("Token", BindingFlags.Static | BindingFlags.Public)
                        .SetValue(null, ApiRequest.Token);
                    tc.GetField("ApiRequest", BindingFlags.Static | BindingFlags.Public)
                        .SetValue(null, A.Request);
                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), null);
                Common.WriteError(ex);
            }
            return false;
        }
        public object CreateInstance(string className, params object[] args)
        {
            try
            {
                // Returns null when Assembly is null, the type is missing or construction fails.
                var type = Assembly?.GetType("WelretraReflection." + className);
                if (type != null) return Activator.CreateInstance(type, args);
            }
            catch (Exception ex)
            {
                Common.WriteLine(ex.ToString());
            }
            return null;
        }

    }
}
