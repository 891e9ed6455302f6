/*
 * Describes one tab: its title, API settings, templates, navigation targets, and an Allow check
 * that runs AllowJs as script.
 */
using Newtonsoft.Json;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    public class TabViewItem : Element, IApiSetting 
    {
        public TabList2 Tab;

        public string Title { get; set; }

        public string Api { get; set; }

        public ApiBuilder ApiBuilder { get; set; }

        public string ProID { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        public DataTemplate ContentTemplate { get; set; }

        public string XamlName { get; set; }

        public string NodeName { get; set; }

        /// <summary>
        /// -1 is the default when no limit is configured.
        /// </summary>
        public int MaxLength { get; set; } = -1;

        public string PageID { get; set; }
        public string AllowJs { get; set; }

        public Navigation Navigation { get; set; }

        public Navigation MoreNavigation { get; set; }

        /// <summary>
        /// With no script, Allow is true. Otherwise the script's result is parsed as a boolean,
        /// e.g. "False" gives false. Any result that is not a boolean keeps the tab allowed.
        /// </summary>
        public bool Allow
        {
            get
            {
                if (AllowJs.IsNull())
                {
                    return true;
                }
                MyJavaScript js = new MyJavaScript();
                bool isCheck = true;
                if (bool.TryParse(js.Execute(this.AllowJs), out bool allow))
                {
                    isCheck = allow;
                }
                return isCheck;
            }
        }
    }
}
