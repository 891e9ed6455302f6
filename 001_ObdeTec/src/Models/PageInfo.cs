/*
 * Tracks the current content page and finds neighboring pages on the navigation stack. Setting
 * CurrentPage keeps CurrentPage2 in step, holding the same page when it implements IContentPage
 * and null otherwise. LastPage and PrePage read the stack of MainPage. MainPage is Common.Home
 * when that is a Page, else the selected tab of a TabbedPage main page, else the main page itself.
 */
using System.Linq;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public class PageInfo
    {
        private ContentPage _CurrentPage;

        #region Property
        public ContentPage CurrentPage
        {
            get
            {
                return _CurrentPage;
            }
            set
            {
                _CurrentPage = value;
                // Keeps the interface view in step so CurrentPage2 never points at a previous
                // page.
                if (_CurrentPage is IContentPage icp)
                {
                    this.CurrentPage2 = icp;
                }
                else
                {
                    this.CurrentPage2 = null;
                }
            }
        }

        public Page LastPage
        {
            get
            {
                return MainPage?.Navigation?.NavigationStack?.LastOrDefault();
            }
        }

        public Page PrePage
        {
            get
            {
                try
                {
                    var r = MainPage?.Navigation?.NavigationStack;
                    if (r is null) return null;
                    // Second to last entry, e.g. a stack of 3 gives index 1; a stack of 1 gives
                    // null.
                    var i = r.Count - 2;
                    return i >= 0 ? r[i] : null;
                }
                catch
                {
                    // Any failure reading the stack yields null.
                    return null;
                }
            }
        }

        Page MainPage
        {
            get
            {
                Page page = Common.Home as Page;
                if (page == null)
                {
                    if (Application.Current.MainPage is TabbedPage tp)
                    {
                        page = tp.CurrentPage;
                    }
                    else
                    {
                        page = Application.Current.MainPage;
                    }
                }
                return page;
            }
        }



        /// <summary>
        /// CurrentPage的替身
        /// </summary>
        public IContentPage CurrentPage2;

        public IContentPage ListPage;

        #endregion
    }
}
