/*
 * Scroll view that loads further pages into the first ListLayout it contains as the user nears the
 * bottom. Each load builds request parameters from the page's data, asks for the next page index
 * and appends the returned items. A failed or empty page stops further loads.
 */
using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class PagingScroll : ScrollView
    {
        public int PageSize { get; set; } = 15;
        ListLayout _ListLayout;
        int PageIndex = 1;
        DateTime ScrollTime;
        public PagingScroll()
        {
            Scrolled += Scroll_Scrolled;
        }
        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);
            // Only the first ListLayout found is kept, whether it is the added child itself or
            // nested inside it.
            if (_ListLayout == null)
            {
                if (child is ListLayout listLayout)
                    _ListLayout = listLayout;
                else
                {
                    var findList = AppExtend.FindView<ListLayout>(child);
                    if (findList != null)
                        _ListLayout = findList;
                }
            }
        }
        bool IsEndPage;
        private async void Scroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            const string methodName = "Scroll_Scrolled";
            try
            {
                var api = _ListLayout?.GetApi();
                if (!A.Request.IsPaging(api))
                {
                    // A non-paging API unsubscribes this handler, so the control never checks
                    // again.
                    Scrolled -= Scroll_Scrolled;
                    return;
                }

                var contentSize = ContentSize;
                // Fires past 80% of the scrollable distance, at most once every three seconds.
                // With content 2000 high and a viewport of 800, the threshold is ScrollY 960.
                // ScrollTime starts at its default value, so the first check passes.
                if ((contentSize.Height - Height) * 0.8 <= e.ScrollY && !IsEndPage
                    && (DateTime.Now - ScrollTime).TotalSeconds > 3)
                {
                    ScrollTime = DateTime.Now;
                    MessageBox.OpenProgress(memberName: methodName);

                    var urlParse = api.SignParse();
                    var parentDictionary = this.ParentContentPageData();
                    var desDictionary = parentDictionary;
                    // In query mode, the Query form data blended with the page data fills the URL.
                    // The URL's own parameters are then merged back into the form data.
                    if (_ListLayout.IsQueryParams)
                    {
                        desDictionary = Common.CurrentPro?.GetFormDatas("Query");
                        urlParse = urlParse.Format(desDictionary.Blend(parentDictionary, BlendMode.Combine));
                        desDictionary = desDictionary.Blend(urlParse.GetUrlDictionary(), BlendMode.Left);
                    }
                    else
                    {
                        urlParse = urlParse.Format(desDictionary);
                        desDictionary = urlParse.GetUrlDictionary();
                    }

                    // PageIndex starts at 1, so the first request sent from here asks for page 2.
                    // The query string is dropped because its values now travel in the dictionary.
                    desDictionary["page"] = (++PageIndex).ToString();
                    desDictionary["size"] = PageSize.ToString();
                    urlParse = urlParse.Split('?')[0];

                    var data = await A.Request.GetAsync(urlParse, desDictionary);
                    if (!data.IsSuccess || data.Datas.Count == 0)
                        IsEndPage = true;
                    data.Datas.Each((d) =>
                    {
                        _ListLayout.AddItem(d);
                    });

                    MessageBox.CloseProgress(memberName: methodName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress(memberName: methodName);
                ex.WriteError();
            }
        }
    }
}
