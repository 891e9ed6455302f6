/*
 * Settings object implementing IApiSetting. It holds strings naming a project, page, XAML and
 * node, a value and field, check JSON, script and API settings, and has no behavior of its own.
 */
using WelretraCommon;
using WelretraCommon.Essentials;

namespace ObdeTec.Controls
{
    public class NavigationParameter : IApiSetting
    {
        public string ProID { get; set; }
        public string PageID { get; set; }
        public string XamlName { get; set; }
        public string NodeName { get; set; }
        public string Value { get; set; }
        public string Field { get; set; }
        public string CheckJson { get; set; }
        public string JavaScript { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
    }
}
