/*
 * Opens a query page for `PageID` when the search icon is tapped, and maps the submitted form data
 * back through the control's maps. The page is built on the first click and cached. It is built
 * from the parent page's program settings when those hold an entry for `PageID`, and from the ID
 * alone otherwise.
 */
using ObdeTec.Views.Api;
using WelretraCommon;
using Xamarin.Forms;
namespace ObdeTec.Controls {
    public class QueryButton : IContentView {
        QueryPage _QueryPage = null;
        public string PageID { get; set; }
        public QueryButton() {
            AppExtend.Clicked(this, () => {
                // With no `PageID` set, the click does nothing and no page is created.
                if (PageID.IsNull()) return;
                if (_QueryPage == null) {
                    // Any null link in this chain (no parent page, no program, no matching entry)
                    // gives null settings, and the page is then built from the ID alone.
                    PageSettings settings = AppExtend.ParentIContentPage(this)?.Pro?.PageSettings.Get2(PageID);
                    _QueryPage = settings == null ? new QueryPage(PageID) : new QueryPage(settings);
                    // The submit handler is attached once, when the page is created, so later
                    // clicks reuse both the page and this handler.
                    _QueryPage.OnSubmit = () => {
                        Maps.SetMapValue(this, data: _QueryPage.FormData);
                    };
                }
                // Every click pushes the same cached `QueryPage` instance, so values entered
                // earlier are kept between openings.
                Navigation.PushAsync(_QueryPage);
            });
            var image = new Image {
                Source = "search",
                WidthRequest = 30,
                HeightRequest = 30
            };
            Content = image;
        }
    }
}
