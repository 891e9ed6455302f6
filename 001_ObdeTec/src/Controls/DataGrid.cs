/*
 * Loads rows from the configured API and renders each row as one view per Columns template, plus
 * an optional Space view, appended after the children that existed when the grid got its parent.
 * Setting QueryData or calling LoadDatas fetches rows into Datas, and the Datas setter rebuilds
 * every row view through ListDatas. When paging is on, OnParentSet hooks the enclosing ScrollView
 * so scrolling to the end calls NextPage, which fetches the next page and appends only those rows.
 * The IsLoading flag is shared by LoadDatas and NextPage so that a page request is not started
 * while another fetch is running.
 */
using ObdeTec.Models;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;


namespace ObdeTec.Controls
{
    public class DataGrid : GridBase, IApiSetting, IDatas, IPaging
    {
        public string Api { get; set; }

        public ApiBuilder ApiBuilder { get; set; }

        public DataTemplate Space { get; set; }

        public Navigation DataNavigation { get; set; }

        /// <summary>
        /// Count of children present before any data rows, captured in OnParentSet; Clear removes
        /// only children past this index, so views declared in markup survive reloads.
        /// </summary>
        private int OrgChildCount;

        /// <summary>
        /// Each row yields one view per template, in list order; 10 rows with 3 columns add 30
        /// views, plus one Space view per row if Space is set.
        /// </summary>
        public List<DataTemplate> Columns { get; } = new List<DataTemplate>();

        #region QueryData
        public static readonly BindableProperty QueryDataProperty = Common.BindableProperty("QueryData", typeof(Dictionary<string, string>), typeof(IListLayout), null, BindingMode.TwoWay);

        private Dictionary<string, string> _QueryData;
        public virtual Dictionary<string, string> QueryData
        {
            // Computed on every read by combining the stored query with the parent content page's
            // data via Blend in Complement mode.
            get { return _QueryData.Blend(this.ParentContentPageData(), BlendMode.Complement); }
            set
            {
                // Incoming values are merged into the stored dictionary in Overwrite mode rather
                // than replacing it, then a reload starts at once.
                _QueryData = _QueryData.Blend(value, BlendMode.Overwrite);
                LoadDatas();
            }
        }
        #endregion

        #region Datas
        public static readonly BindableProperty DatasProperty = Common.BindableProperty("Datas", typeof(List<Dictionary<string, string>>), typeof(DataGrid), null, BindingMode.TwoWay);

        private List<Dictionary<string, string>> _Datas;
        /// <summary>
        /// 数据
        /// </summary>
        public List<Dictionary<string, string>> Datas
        {
            get { return _Datas; }
            set
            {
                // Assigning any list, including one from LoadDatas, clears and rebuilds all row
                // views through ListDatas with no argument.
                _Datas = value;
                ListDatas();
            }
        }
        #endregion

        /// <summary>
        /// Set by ListDatas when a batch holds fewer rows than PageSize, for example 9 rows with
        /// PageSize 15; NextPage stops fetching once it is true.
        /// </summary>
        public bool IsEndPage { get; set; }

        /// <summary>
        /// 载入时的页数
        /// </summary>
        public int PageIndex { get; set; } = 1;
        /// <summary>
        /// 页面加载数据条数
        /// </summary>
        public int PageSize { get; set; } = 15;
        /// <summary>
        /// 是否自动加载
        /// </summary>
        public bool IsAutoLoad { get; set; } = true;
        /// <summary>
        /// 分页
        /// </summary>
        public bool IsPaging { get; set; }

        /// <summary>
        /// When set, NextPage hands the ScrollView to this command and skips the built-in page
        /// loading entirely.
        /// </summary>
        public Command NextPageCommand { get; set; }

        public DataGrid()
        {
            
        }

        private bool IsLoading;
        /// <summary>
        /// Async void, so callers cannot await it; failures are caught and written out. Paging mode
        /// resets PageIndex to 1 so a new query starts from the first page again.
        /// </summary>
        public async void LoadDatas()
        {
            try
            {
                IsLoading = true;
                if (IsPaging)
                {
                    PageIndex = 1;
                    Datas = await this.GetListAsync(new ApiSettingRequest() { Data = QueryData, PageIndex = PageIndex, PageSize = PageSize });
                }
                else
                {
                    Datas = await this.GetListAsync(QueryData);
                }

            }
            catch (Exception e)
            {
                e.WriteError();
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Without an argument it clears and redraws everything in Datas; with a batch it appends
        /// that batch to Datas, or adopts it through the backing field to avoid the setter's full
        /// rebuild, and adds views only for the new rows.
        /// </summary>
        public void ListDatas(List<Dictionary<string, string>> datas = null)
        {
            if (datas == null)
            {
                datas = Datas;
                Clear();
            }
            else if (Datas == null)
                _Datas = datas;
            else
                Datas.AddRange(datas);

            if (datas != null)
            {
                foreach (var data in datas)
                {
                    // Space is optional; its view spans AutoArrange columns and precedes the row's
                    // column views.
                    var space = Space?.CreateContent() as View;
                    if (space != null)
                    {
                        // Each view gets its own IModel, but all views of a row wrap the same
                        // dictionary instance.
                        space.BindingContext = new IModel() { Data = data };
                        SetColumnSpan(space, AutoArrange);
                        this.Children.Add(space);
                    }

                    foreach (var item in Columns)
                    {
                        if (item.CreateContent() is View v)
                        {
                            v.BindingContext = new IModel() { Data = data };
                            this.Children.Add(v);
                            SetNavigation(v);
                        }
                    }
                }

                // On a full rebuild this compares the whole Datas count with PageSize, which with
                // paging is the first page's count.
                IsEndPage = datas.Count < PageSize;
            }

            // Runs even when there are no rows, so the layout is refreshed after Clear leaves only
            // the original children.
            Arrange();
        }

        public void Clear()
        {
            // Removing repeatedly at the same index works because each removal shifts the later
            // children down.
            while (this.Children.Count > OrgChildCount)
                this.Children.RemoveAt(OrgChildCount);
        }

        private void SetNavigation(View v)
        {
            if (DataNavigation != null)
            {
                // DataNavigation is shared, so each click first loads the clicked row's model and
                // data into it before running the navigation action.
                v.Clicked(() =>
                {
                    if (v.BindingContext is IModel m)
                    {
                        DataNavigation.BindingContext = m;
                        DataNavigation.Data = m.Data;
                    }
                    DataNavigation.NavigationAction(v, null);
                });
            }
        }

        private async void NextPage(ScrollView sv)
        {
            try
            {
                if (NextPageCommand != null)
                {
                    NextPageCommand.Execute(sv);
                    return;
                }

                if (IsLoading || IsEndPage)
                    return;

                IsLoading = true;
                try
                {
                    // The pre-increment advances the page before the request: after LoadDatas sets
                    // 1, the first scroll asks for page 2. The index stays advanced if the request
                    // fails.
                    var datas = await this.GetListAsync(new ApiSettingRequest() { Data = QueryData, PageIndex = ++PageIndex, PageSize = PageSize });

                    ListDatas(datas);
                }
                finally
                {
                    // Cleared even when the request throws, so a later scroll can try again.
                    IsLoading = false;
                }
            }
            catch (Exception e)
            {
                e.WriteError();
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // Removal from a parent only runs the base handler.
            if (this.Parent == null)
                return;

            OrgChildCount = this.Children.Count;

            // Paging turns on when the API reports paging or IsPaging was already set.
            if (this.GetApi().IsPaging())
                IsPaging = true;

            if (IsPaging)
                this.OnParentContentPageSet(cp =>
                {
                    var scroll = this.Parent<ScrollView>();
                    scroll?.OnScrollToEnd(() =>
                    {
                        if (!IsLoading)
                            NextPage(scroll);
                    }, this, 0.8);
                });

            // Auto loading runs each time a non-null parent is set.
            if (IsAutoLoad)
                LoadDatas();
        }

    }
}
