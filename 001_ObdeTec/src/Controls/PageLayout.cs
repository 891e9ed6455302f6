/*
 * Stack layout that registers itself under its PageID in the current page's ContentLayout map; an
 * empty ID is ignored.
 */
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class PageLayout : StackLayout
    {
        public string PageID { set { if (value.IsNull()) return; Common.PageInfo.CurrentPage2.ContentLayout[value] = this; } }
        public DataState State { get; set; }
    }
}
