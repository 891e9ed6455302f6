/*
 * Shows API-loaded rows as a scrollable grid with a fixed header row, built from the page
 * setting's field list. Assigning PageSetting copies its fields and chooses local or remote
 * sorting. Attaching to a parent runs Init, which builds the header cells, loads the first page
 * and wires row clicks. LoadDatasAsync and NextPage feed BindDatas, which turns each dictionary
 * into a row model through CreateRow, reapplies the current sort and rebuilds the subtotal row.
 * The shared IsLoading flag keeps page fetches from overlapping, and all visible state lives in
 * TModel, which is the XAML binding context.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

using Xamarin.Forms.Xaml;
using ObdeTec.Models;
using ObdeTec.Views.Api;
using WelretraCommon.Essentials;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TableLayout : IListLayout, IApiSetting, IDataList, IDatas
    {
        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public static readonly BindableProperty PageSettingProperty =
            Common.BindableProperty(nameof(PageSetting), typeof(PageSettings), typeof(TableLayout), false);

        /// <summary>
        /// Fields are seeded from the page setting only while none are set, so fields assigned
        /// earlier survive. The sort mode comes first from the page's own TableLayoutSortType
        /// property, then from the parent's XAML setting, and any value other than "Remote" means
        /// sorting in memory. Any exception here, including one from a null value reaching
        /// PageSetting.Properties, is logged rather than thrown.
        /// </summary>
        public override PageSettings PageSetting
        {
            get => base.PageSetting;
            set
            {
                base.PageSetting = value;
                try
                {
                    if (value != null && Fields.Count == 0)
                    {
                        // The list is new, but the FieldSettings objects are shared with
                        // PageSetting, so changes to a field (as SetCell makes) are seen through
                        // both.
                        Fields = new List<FieldSettings>(PageSetting.Fields.Values);

                        // SetTitles defers itself until a parent exists, so calling it here before
                        // the control is attached adds no headers yet.
                        SetTitles();
                    }
                    var s = "TableLayoutSortType";
                    var prop = PageSetting.Properties;
                    if (prop != null && prop.ContainsKey(s))
                    {
                        IsLocalSort = prop[s] != "Remote";
                    }
                    else
                    {
                        IsLocalSort = PageSetting.Parent?.Xaml?.GetSetting(s) != "Remote";
                    }
                    // A second API URL marks the table as saveable; in this file IsSave is only
                    // set here.
                    IsSave = !PageSetting.ApiUrl2.IsNull();

                }
                catch (Exception ex)
                {
                    Common.WriteError(ex);
                }
            }
        }
        /// <summary>
        /// Keeps SetTitles from adding header cells twice, since it can be reached from this
        /// setter, from Init and from deferred ParentSeted handlers.
        /// </summary>
        private bool IsTitleSeted = false;

        public bool IsSave = false;

        /// <summary>
        /// When set, the row OnClick command in CreateRow calls this instead of Item_Click.
        /// </summary>
        public Action<TableLayoutRowModel> OnClicked;

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public Xamarin.Forms.ScrollOrientation Orientation
        {
            get => _Orientation;
            set
            {
                _Orientation = value;
                OnPropertyChanged(nameof(Orientation));
                // The enclosing ScrollView can be found only once the control has a parent. When
                // that view reaches its scroll-end trigger, the next page is fetched unless a load
                // is already running.
                OnParentSet(() =>
                {
                    var ss = this.Parent<Xamarin.Forms.ScrollView>();
                    if (ss == null)
                    {
                        return;
                    }
                    ss.OnScrollToEnd(() =>
                    {
                        if (!IsLoading)
                            NextPage();
                    }, this, 0.8);
                });
            }
        }
        /// <summary>
        /// Stored on TModel so the XAML bound to it sees the value.
        /// </summary>
        public double TitleHeight { get => TModel.TitleHeight; set => TModel.TitleHeight = value; }

        /// <summary>目前使用的屬性</summary>
        public bool IsAutoWidth { get; set; }

        /// <summary>是否為列表checklist</summary>
        public bool IsListTable { get; set; }

        public event EventHandler<Xamarin.Forms.ScrolledEventArgs> ContentScrolled;

        private List<Dictionary<string, string>> _Datas;
        /// <summary>
        /// Assigning Datas appends rows rather than replacing them, because BindDatas does not
        /// clear TModel.Rows.
        /// </summary>
        public override List<Dictionary<string, string>> Datas
        {
            get => _Datas;
            set
            {
                _Datas = value;
                BindDatas(value);
            }
        }

        Dictionary<string, string> _QueryData;
        /// <summary>
        /// A non-null query starts a full reload; assigning null only clears the stored value.
        /// </summary>
        public override Dictionary<string, string> QueryData
        {
            get => _QueryData;
            set
            {
                _QueryData = value;
                if (QueryData != null)
                    LoadDatas();
            }
        }

        public event EventHandler OnBingDatased;

        /// <summary>
        /// Header cell of the last sort, which DataSort reuses when it is called without one, so
        /// newly bound pages keep the chosen order.
        /// </summary>
        TableLayoutCellModel SortModel;

        public DataTemplate ItemDataTemplate { get; set; }

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public double RowHeight { get; set; } = 50;

        /// <summary>
        /// Counts row models, so a subtotal row added by Total is included.
        /// </summary>
        public override int Count => TModel.Rows.Count;

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public override List<FieldSettings> Fields
        {
            get => GetValue(FieldsProperty) as List<FieldSettings>;
            set => SetValue(FieldsProperty, value);
        }

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public TableLayoutModel TModel { get; set; } = new TableLayoutModel();

        public bool IsLocalSort = true;

        private ScrollOrientation _Orientation = ScrollOrientation.Both;

        public TableLayout()
        {
            Fields = new List<FieldSettings>();
            LoadXaml();
        }

        public TableLayout(PageSettings ps)
        {
            Fields = new List<FieldSettings>();
            // PageSetting is assigned before LoadXaml, so Fields are filled before the view is
            // built, while the header cells wait for a parent.
            PageSetting = ps;
            LoadXaml();
        }

        /// <summary>
        /// Runs on every non-null parent assignment. It builds the header cells, loads data only if
        /// there are no rows yet, binds TModel, installs a default click handler and decides
        /// whether the custom scroll bar is shown.
        /// </summary>
        private async Task Init()
        {
            SetTitles();
            //陷阱:要先區後面的
            if (TModel.Rows.Count == 0)
                LoadDatas();

            Content.BindingContext = TModel; //綁定之後面會自動同步;
            //如果是設定編輯,則按下後轉向下一個page

            if (OnClicked == null)
            {
                // The default handler is installed only when a next page ID is configured; without
                // one, clicks fall through to Item_Click.
                if (PageSetting?.NextPageID.IsNull() == false)
                    OnClicked = row =>
                    {
                        // Records the current page as the return target before navigating to the
                        // next page with the row's data.
                        PageSetting.Parent.ReturnPage = Common.PageInfo.CurrentPage;
                        var page = PageSetting.NextPage.GetPage(row.Data);
                        if (page != null)
                            Navigation.PushAsync(page);
                    };
            }
            //當TitleSC的Content.Width已經給量出來時 但Content比TitleScroll大時, IsScrollBarVisible=true;
            await Common.DelayCount(() => { return TitleScroll.ContentSize.Width <= 0; });
            // After the header has been measured, the bar is shown when its content is more than
            // 10 units wider than the view: content 820 wide in an 800-wide view is 20 over, so
            // the bar appears.
            if (TitleScroll.ContentSize.Width - TitleScroll.Width > 10)
            {
                TModel.SetProperty(nameof(TModel.IsScrollBarVisible), true);
            }
        }

        private void LoadXaml()
        {
            // Automatic loading is turned off; loads here come from Init, QueryData, Refresh and
            // DataSort.
            IsAutoLoad = false;
            TModel.Parent = this;
            // When a XAML view is loaded at run time, the two scroll views are looked up by name;
            // otherwise the compiled fields from InitializeComponent are used.
            if (this.LoadXamlView())
            {
                TitleScroll = Content.FindByName<ScrollView>(nameof(TitleScroll));
                ContentScroll = Content.FindByName<ScrollView>(nameof(ContentScroll));
            }
            else
            {
                InitializeComponent();
            }
            // Either lookup may return null, so the sync handlers are attached only to the scroll
            // views that were found.
            if (TitleScroll != null)
                TitleScroll.Scrolled += TitleScroll_Scrolled;
            if (ContentScroll != null)
                ContentScroll.Scrolled += ContentScroll_Scrolled;
        }

        private void SetTitles()
        {
            // Before a parent exists, each call subscribes itself to ParentSeted and returns;
            // several early calls add several handlers, but IsTitleSeted stops all but the first
            // from adding headers.
            if (!IsParentSeted)
            {
                ParentSeted += (s, e) => SetTitles();
                return;
            }
            if (IsTitleSeted || Fields.Count == 0)
                return;
            Fields.Each(f =>
            {
                // Header visibility follows IsShowGrid for list tables and IsVisible otherwise,
                // the same rule CreateRow and Total use for body cells.
                var tm = new TableLayoutCellModel
                {
                    Text = f.Name,
                    TextColor = Color.White,
                    Field = f,
                    IsVisible = IsListTable ? f.IsShowGrid : f.IsVisible,
                    ClickCommand = new Command(SortChange)
                };
                if (f.Width > 0)
                    tm.WidthRequest = f.Width;

                if (f.Margin.HasValue)
                    tm.Margin = f.Margin.Value;

                // Only "Right" and "Center" change the alignment; any other value keeps the cell's
                // default.
                switch (f.Align)
                {
                    case "Right":
                        tm.HorizontalOptions = Xamarin.Forms.LayoutOptions.End;
                        break;

                    case "Center":
                        tm.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
                        break;
                }
                TModel.TitleItems.Add(tm);
            });

            IsTitleSeted = true;
        }

        /// <summary>目前使用的屬性</summary>
        public void LoadDatas(Dictionary<string, string> query = null)
        {
            // The task is not awaited, so callers return before rows arrive and any error is only
            // logged inside LoadDatasAsync.
            LoadDatasAsync(query);
        }

        private async Task LoadDatasAsync(Dictionary<string, string> query = null)
        {
            try
            {
                // A call made while a load is running returns at once. The flag is cleared at the
                // end even after a logged error, because the catch does not rethrow.
                if (IsLoading)
                    return;
                IsLoading = true;
                var ps = PageSetting;
                if (ps != null && !ps.ApiUrl.IsNull())
                {
                    // Rows are cleared before the request, so this is a full reload rather than an
                    // append.
                    Clear();

                    // An explicit query, such as the one DataSort passes, skips building one from
                    // the form. The first query used is stored as QueryData for later pages,
                    // written to the field directly so the setter does not start another load.
                    if (query == null)
                        query = await ps.GetApiQueryDataAsync(QueryData);
                    if (_QueryData == null)
                        _QueryData = query;

                    // Only the path before any '?' is used to decide whether the API pages.
                    Api = ps.ApiUrl.Split('?')[0];
                    //檢查是否需要設定paging=1&size=20
                    int? pageindex = null;
                    int? pagesize = null;
                    // Paging starts at page 1 when the API is a paging one and the query does not
                    // set its own size; a page size is sent only when the setting gives a positive
                    // one.
                    if (Api.IsPaging() && !query.ContainsKey("size"))
                    {
                        pageindex = TModel.PageIndex = 1;
                        if (ps.PageSize > 0)
                            pagesize = TModel.PageSize = ps.PageSize;
                    }

                    var datas = await this.GetListAsync(new ApiSettingRequest
                    {
                        Data = query,
                        PageIndex = pageindex,
                        PageSize = pagesize,
                        IsAddQueryParams = true
                    });
                    // A null result or a count different from PageSize marks the last page, which
                    // stops NextPage: 20 rows with PageSize 20 leaves more pages possible, while
                    // 13 rows ends it.
                    TModel.IsEndPage = datas?.Count != TModel.PageSize;

                    BindDatas(datas);
                }
                else if (!this.GetApi().IsNull())
                {
                    //創建表格時,如果查詢中沒有api,表格不會加載
                    Clear();
                    // On this path the API comes from the control itself rather than the page
                    // setting, and the request is made after a 100 ms pause.
                    await Task.Delay(100);

                    var data = await this.GetListAsync();
                    BindDatas(data);
                }

                // Ready triggers run after binding on either path and are not awaited.
                Field?.Triggers?.RunTriggersAsync(TriggerType.Ready);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            IsLoading = false;
        }

        public override void BindDatas(List<Dictionary<string, string>> datas = null)
        {
            // Before a parent exists, the call is queued through OnParentSet with the same list
            // and the method returns.
            if (!IsParentSeted)
            {
                OnParentSet(() => BindDatas(datas));
                return;
            }

            // Null fields or data leave the table unchanged, and no Total or OnBingDatased
            // follows.
            if (Fields.IsNull() || datas.IsNull())
                return;

            foreach (var data in datas)
            {
                AddRow(data);
            }
            // DataSort is not awaited, but its local branch has no await, so the sort finishes
            // before Total runs and the subtotal row is appended last.
            if (IsLocalSort)
                DataSort();
            Total();
            OnBingDatased?.Invoke(this, null);
        }

        /// <summary>目前使用的屬性</summary>
        private async Task NextPage()
        {
            if (TModel.IsEndPage || IsLoading)
                return;
            IsLoading = true;

            // The index moves before the request, so page 1 from LoadDatasAsync is followed by 2,
            // 3 and so on.
            TModel.PageIndex++;
            var datas = await this.GetListAsync(new ApiSettingRequest
            {
                Data = QueryData,
                PageIndex = TModel.PageIndex,
                PageSize = TModel.PageSize,
                IsAddQueryParams = true
            });
            IsLoading = false;
            // Uses the same end-of-data rule as the first load.
            TModel.IsEndPage = datas?.Count != TModel.PageSize;
            BindDatas(datas);
        }

        /// <summary>
        /// Each header tap cycles that column through none, descending and ascending, resets every
        /// other header to none, raises the changed properties and sorts.
        /// </summary>
        private void SortChange(object p)
        {
            try
            {
                var sender = p as TableLayoutCellModel;
                var field = sender.Field;

                switch (sender.Sort)
                {
                    case TableLayoutCellModel.SortMode.None:
                        sender.Sort = TableLayoutCellModel.SortMode.Desc;
                        sender.SortText = "↓";
                        sender.IsSortVisible = true;
                        break;

                    case TableLayoutCellModel.SortMode.Desc:
                        sender.Sort = TableLayoutCellModel.SortMode.Asc;
                        sender.SortText = "↑";
                        sender.IsSortVisible = true;
                        break;

                    case TableLayoutCellModel.SortMode.Asc:
                        sender.Sort = TableLayoutCellModel.SortMode.None;
                        sender.IsSortVisible = false;
                        break;
                }

                TModel.TitleItems.Each(tm =>
                {
                    if (tm == sender)
                        return;
                    tm.Sort = TableLayoutCellModel.SortMode.None;
                    tm.IsSortVisible = false;
                    // Only IsSortVisible is raised for the other headers, whose old arrow text is
                    // kept but hidden.
                    tm.OnPropertyChanged(nameof(TableLayoutCellModel.IsSortVisible));
                });

                sender.OnPropertyChanged(nameof(TableLayoutCellModel.SortText), nameof(TableLayoutCellModel.IsSortVisible));
                // Not awaited; passing the header also stores it as SortModel for later pages.
                DataSort(sender);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
        public async Task DataSort(TableLayoutCellModel m = null)
        {
            try
            {
                // With no argument the stored header is reused, which is how BindDatas reapplies
                // the last choice. A null stored header means no sort has been chosen, and nothing
                // happens.
                if (m == null)
                {
                    m = SortModel;
                }
                else
                {
                    SortModel = m;
                }
                if (m == null) return;

                var field = m.Field;

                if (IsLocalSort)
                {
                    IEnumerable<TableLayoutRowModel> rows = null;
                    switch (m.Sort)
                    {
                        case TableLayoutCellModel.SortMode.None:
                            // Mode None restores load order through each row's Index.
                            rows = TModel.Rows.OrderBy(r => r.Index);
                            break;

                        case TableLayoutCellModel.SortMode.Desc:
                            // Number fields sort by parsed value, and unparsable text counts as 0.
                            // Other fields compare as strings, so "10" sorts before "9" in
                            // ascending order.
                            if (field.ControlType == ControlType.NumberField)
                            {
                                rows = TModel.Rows.OrderByDescending(r =>
                                {
                                    double d;
                                    double.TryParse(r.Data.Get(m.Field.Field), out d);
                                    return d;
                                });
                            }
                            else
                            {
                                rows = TModel.Rows.OrderByDescending(r =>
                                {
                                    return r.Data.Get(m.Field.Field);
                                });
                            }
                            break;

                        case TableLayoutCellModel.SortMode.Asc:
                            if (field.ControlType == ControlType.NumberField)
                            {
                                rows = TModel.Rows.OrderBy(r =>
                                {
                                    double d;
                                    double.TryParse(r.Data.Get(m.Field.Field), out d);
                                    return d;
                                });
                            }
                            else
                            {
                                rows = TModel.Rows.OrderBy(r =>
                                {
                                    return r.Data.Get(m.Field.Field);
                                });
                            }
                            break;
                    }
                    // The collection is replaced rather than reordered, so the change is raised by
                    // hand for the binding to pick up the new instance.
                    TModel.Rows = new System.Collections.ObjectModel.ObservableCollection<TableLayoutRowModel>(rows);
                    TModel.OnPropertyChanged(nameof(TModel.Rows));
                }
                else
                {
                    if (PageSetting == null) return;

                    //2020年11月7日 api排序
                    var sorting = "sorting";
                    // The clause holds the field name, the lowercased mode and an id tie-break:
                    // field price in Desc gives "price desc,id desc".
                    var query = $"{field.Field} {m.Sort.ToString().ToLower()},id desc";
                    // On the list page the query is read from the form's query fields and handed
                    // to that page. Elsewhere it comes from the page setting and reloads this
                    // table.
                    if (PageSetting.ContentPage == Common.PageInfo.ListPage)
                    {
                        var page = Common.PageInfo.ListPage as TableListPage;
                        var dataQuery = PageSetting.Parent.GetFormDatas(PageIDType.Query, false);

                        // Existing sorting text is extended with a comma rather than replaced.
                        // Mode None sends the query without adding a clause.
                        if (m.Sort != TableLayoutCellModel.SortMode.None)
                        {
                            if (dataQuery.Get(sorting).IsNull())
                                dataQuery[sorting] = query;
                            else
                                dataQuery[sorting] += "," + query;
                        }

                        page.Query(dataQuery);
                    }
                    else
                    {
                        var pageQuery = await PageSetting.GetApiQueryDataAsync();

                        if (m.Sort != TableLayoutCellModel.SortMode.None)
                        {
                            if (pageQuery.Get(sorting).IsNull())
                                pageQuery[sorting] = query;
                            else
                                pageQuery[sorting] += "," + query;
                        }


                        //讀取框架中使用的頁面
                        LoadDatas(pageQuery);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        public void AddRow(Dictionary<string, string> data, int index = -1)
        {
            try
            {
                // Rows are skipped while there are no fields, since each cell comes from a field.
                if (Fields.Count == 0)
                    return;
                var tm = CreateRow(data);
                // An index of -1 appends; any other value inserts at that position.
                if (index == -1)
                {
                    TModel.Rows.Add(tm);
                }
                else
                {
                    TModel.Rows.Insert(index, tm);
                }
                // IsInited is set only after the row is in the collection.
                tm.IsInited = true;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        public TableLayoutRowModel CreateRow(Dictionary<string, string> data)
        {
            // Stripe colour and Index come from the row count before adding, so rows alternate
            // white and SpaceColor and Index records load order for the none sort. An inserted row
            // gets the count, not its position.
            var color = TModel.Rows.Count % 2 == 0 ? Color.White : GlobalStyle.SpaceColor;
            var row = new TableLayoutRowModel
            {
                Data = data,
                BackgroundColor = color,
                Index = TModel.Rows.Count,
                TableModel = TModel
            };

            Fields.Each(f =>
            {
                var cell = new TableLayoutCellModel
                {
                    Field = f,
                    IsVisible = IsListTable ? f.IsShowGrid : f.IsVisible,
                    RowModel = row
                };
                // Cells are added in Fields order, which Total relies on when it reads Cells by
                // position.
                cell.SetValue(null); //綁定必要資料
                row.Cells.Add(cell);
            });
            row.OnClick = new Command(() =>
            {
                // The clicked row becomes CurrentRow before the handler runs, and RefreshCurrent
                // and the AfterSave handler in Item_Click act on it.
                TModel.CurrentRow = row;
                if (OnClicked != null)
                    OnClicked(row);
                else
                    Item_Click(row);
            });

            return row;
        }

        private void Total()
        {
            // Without a field whose event is Sum, no subtotal row is built.
            if (Fields.Where(f => f.Event == MobileEvent.Sum).Count() == 0)
            {
                return;
            }
            // The subtotal row of an earlier page (the row without data) gives way to this one.
            TModel.Rows.Where(r => r.Data.IsNull()).Each(r => TModel.Rows.Remove(r));
            // The subtotal row keeps the alternating colour. Its Index equals the row count before
            // it is added, so ordering by Index puts it after every data row (after an earlier
            // subtotal it may tie with the last row, which the stable ordering keeps before it).
            var color = TModel.Rows.Count % 2 == 0 ? Color.White : GlobalStyle.SpaceColor;
            var row = new TableLayoutRowModel
            {
                BackgroundColor = color,
                Index = TModel.Rows.Count,
                TableModel = TModel
            };
            var index = 0;
            // index walks Fields in step with the cells CreateRow built in the same order.
            Fields.Each(f =>
            {
                var cell = new TableLayoutCellModel
                {
                    Field = f,
                    IsVisible = IsListTable ? f.IsShowGrid : f.IsVisible,
                    RowModel = row
                };

                //設定事件
                var value = 0.0;
                if (f.Event == MobileEvent.Sum)
                {

                    double v;
                    // Sums every row still in the collection; the old subtotal was removed above
                    // and is not counted. Values 12, "x" and 3.5 give 15.5.
                    foreach (var r in TModel.Rows)
                    {
                        if (double.TryParse(r.Cells[index].Value, out v))
                            value += v;
                    }
                    cell.Value = cell.Text = value.ToString();
                    cell.SetStyle();
                }
                else
                    cell.SetValue(null);
                row.Cells.Add(cell);
                index++;
            });

            // The first cell's text becomes the subtotal label, whatever that column holds.
            if (row.Cells.Count > 0)
                row.Cells[0].Text = "小計";
            TModel.Rows.Add(row);
        }

        private void Item_Click(TableLayoutRowModel row)
        {
            try
            {
                // A bound ClickCommand takes precedence. Otherwise, with a next page set, that
                // page opens in edit mode with the row's data.
                if (ClickCommand != null)
                {
                    ClickCommand.Execute(row);
                }
                else
                {
                    var ps = PageSetting?.NextPage;
                    if (ps != null)
                    {
                        ps.State = DataState.Edit;
                        Navigation.PushAsync(ps.GetPage(row.Data));

                        //只需要設定一次就好了 因為事件中自己是清空再建立
                        this.PageSetting.Parent.Event.AddEvent(EventType.AfterSave, (r) =>
                        {
                            // After a save, the current row takes the saved data and redraws its
                            // cells.
                            TModel.CurrentRow.Data = r.Data;
                            TModel.CurrentRow.ChangeCells();
                        });
                        // Click triggers get the row data and are not awaited.
                        PageSetting.Trigger?.RunTriggersAsync(TriggerType.Click, row.Data);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            if (TModel?.CurrentRow == null)
                return;
            // Without data, the current row is fetched again by its id from ApiUrl. A null or
            // empty result leaves the row unchanged.
            if (data.IsNull())
                data = await Request.GetDataByIdAsync(PageSetting?.ApiUrl, TModel.CurrentRow.Data.Get("id"));

            if (!data.IsNull())
            {
                TModel.CurrentRow.Data = data;
                TModel.CurrentRow.ChangeCells();
            }
        }

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public void SetCell(int rowIndex, string field, string propertyName, object value)
        {
            // A field unknown to the page setting makes the call do nothing.
            var fs = PageSetting?.Fields.Get2(field);
            if (fs == null)
                return;

            // A negative rowIndex with IsVisible also updates the header cell and the shared field
            // flag, which rows and headers built later read.
            if (rowIndex < 0 && propertyName == nameof(TableLayoutCellModel.IsVisible))
            {
                TModel.TitleItems.Where(c => c.Field == fs).FirstOrDefault()?.SetProperty(propertyName, value);
                // Only values that parse as booleans change the field setting.
                if (bool.TryParse(value?.ToString(), out bool visible))
                {
                    //2021年12月2日 checkbox隱藏,table隱藏。要分開
                    if (IsListTable)
                        fs.IsShowGrid = visible;
                    else
                        fs.IsVisible = visible;
                }
            }

            // A negative rowIndex applies the property to the matching cell in every row; an index
            // past the end does nothing.
            if (rowIndex < 0)
            {
                foreach (var r in TModel.Rows)
                {
                    r.Cells.Where(c => c.Field == fs).FirstOrDefault()?.SetProperty(propertyName, value);
                }
            }
            else if (TModel.Rows.Count > rowIndex)
            {
                TModel.Rows[rowIndex].Cells.Where(c => c.Field == fs).FirstOrDefault()?.SetProperty(propertyName, value);
            }
        }

        public void SetRow(int rowIndex, string propertyName, object value)
        {
            // A negative index applies to every row, including a subtotal row; an index past the
            // end is ignored.
            if (rowIndex < 0)
            {
                foreach (var r in TModel.Rows) { r.SetProperty(propertyName, value); }
            }
            else if (TModel.Rows.Count > rowIndex)
            {
                TModel.Rows[rowIndex].SetProperty(propertyName, value);
            }
        }

        public void SetTitle(int rowIndex, string field, string propertyName, object value)
        {
            // rowIndex is not used; the header cell is found by its field setting alone.
            var fs = PageSetting?.Fields.Get2(field);
            if (fs == null)
                return;

            TModel.TitleItems.Where(c => c.Field == fs).FirstOrDefault()?.SetProperty(propertyName, value);
        }

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public void RemoveAt(int index)
        {
            // Throws for an index outside the rows, and a subtotal row counts as a position.
            TModel.Rows.RemoveAt(index);
        }

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public override void Clear()
        {
            // Clears rows only; header cells and SortModel stay.
            TModel.Rows.Clear();
        }

        private void ContentScroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            try
            {
                // The header follows the body's horizontal offset while keeping its own vertical
                // one.
                TitleScroll.ScrollToAsync(e.ScrollX, TitleScroll.ScrollY, false);
                ContentScrolled?.Invoke(sender, e);
                var x = ContentScroll.ScrollX;
                var y = ContentScroll.ScrollY;

                // A negative offset on either axis is pushed back to 0.
                if (x < 0 || y < 0)
                {
                    if (x < 0)
                        x = 0;
                    if (y < 0)
                        y = 0;
                    ContentScroll.ScrollToAsync(x, y, false);
                }

                if (TModel.IsScrollBarVisible)
                {
                    // The thumb width follows the scrolled fraction of the extra width: 400 extra,
                    // ScrollX 100 and a 360-wide control give 90. NaN (no extra width) or anything
                    // under 40 becomes 40.
                    var max = ContentScroll.ContentSize.Width - ContentScroll.Width;
                    var width = ContentScroll.ScrollX / max * Content.Width;
                    if (double.IsNaN(width) || width < 40)
                        width = 40;
                    TModel.ScrollWidth = width;
                    TModel.OnPropertyChanged(nameof(TModel.ScrollWidth));
                }
            }
            catch (Exception ex)
            {
                // Errors here are written out with WriteLine rather than WriteError.
                Common.WriteLine(ex.ToString(), false);
            }
        }

        private void TitleScroll_Scrolled(object sender, ScrolledEventArgs e)
        {
            // Syncs the other way, so dragging the header also moves the body horizontally.
            ContentScroll.ScrollToAsync(e.ScrollX, ContentScroll.ScrollY, false);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Init is not awaited and runs again each time a new parent is set.
            if (Parent != null)
                Init();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Uses the same 10-unit rule as Init after every layout pass; a width of -1 means the
            // header has not been laid out yet.
            if (this.TitleScroll.Width != -1)
                TModel.SetProperty("IsScrollBarVisible", TitleScroll.ContentSize.Width - TitleScroll.Width > 10);
        }

        public override void Refresh()
        {
            // A full reload through LoadDatas, which clears the rows; it does nothing while a load
            // is running.
            LoadDatas();
        }

        /// <summary>
        /// 目前使用的屬性
        /// </summary>
        public override Task SetItem(ListLayoutItemModel item)
        {
            // Appends only, with no re-sort or subtotal, unlike BindDatas.
            AddRow(item.Data);
            return Task.CompletedTask;
        }

        protected override void SetPaging()
        {
            // Paging by flag, local paging or a paging API attaches the scroll-end hook to the
            // body once the containing page is known.
            if (IsPaging || IsLocalPaging || this.GetApi().IsPaging())
            {
                this.OnParentContentPageSet((cp) =>
                {
                    ContentScroll.OnScrollToEnd(() =>
                       {
                           if (!IsLoading)
                               NextPage(ContentScroll);
                       }, this, 0.8);
                });
            }
        }
    }
}
