/*
 * Lets the settings document override the two default token patterns at startup. Each pattern
 * matches a "#word" token wrapped in "@@" or braces; BindingDataPattern also allows leading text
 * without quotes.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using WelretraCommon;
using WelretraCommon.Essentials;
using static WelretraCommon.Essentials.Common;

namespace ObdeTec
{
    public class Global
    {
        public static string FormatPattern = @"(@@|{)[^@\{\}]*?#\w+(@@|})";
        public static string BindingDataPattern = @"[^""]*(@@|{)[\w&|]*?#\w+(@@|})";

        public static void Init()
        {
            if (Common.Xaml == null)
            {
                return;
            }
            // A setting replaces the built-in pattern only when it is present, so any missing key
            // keeps its default.
            string value = Common.Xaml.GetSetting("FormatPattern");
            if (!value.IsNull())
            {
                FormatPattern = value;
            }
            value = Common.Xaml.GetSetting("BindingDataPattern");
            if (!value.IsNull())
            {
                BindingDataPattern = value;
            }
        }
    }
}
