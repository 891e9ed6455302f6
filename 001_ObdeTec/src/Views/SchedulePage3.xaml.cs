/*
 * Shows a calendar where each day is marked with how many records match the page's query, and
 * points a list at the records of a selected day. Init builds the view, creates the model, wires
 * its commands, picks the date field and the label fields, and then calls Query. Query waits for
 * the calendar to have items, finds the query fields that bound a day, and sends one background
 * request per uncached day. Each request writes its total into _Cache and onto the day item on the
 * main thread. Replacing _Cache discards results still in flight, and _QueryGeneration stops older
 * calls from waiting. ShowDetail uses the same start and end fields to load one day into the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObdeTec.Code.Extension;
using ObdeTec.Controls;
using ObdeTec.Models;
using ObdeTec.Views.Api;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.Code.Extension.DateHelper;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SchedulePage3 : IContentPage
    {
        private SchedulePageModel Model;
        private FieldSettings DateField;
        private FieldSettings startField;
        private FieldSettings endField;
        /// <summary>
        /// Raised by every Query call, so a call waiting on its requests can tell that a newer call
        /// has started.
        /// </summary>
        private int _QueryGeneration = 0;
        /// <summary>
        /// Maps a day's date to its record count. It is replaced with a new dictionary rather than
        /// cleared, so background tasks that hold the old reference can see that their results are
        /// stale.
        /// </summary>
        Dictionary<DateTime, int> _Cache = new Dictionary<DateTime, int>();
        public SchedulePage3():base()
        {
            Init();
        }

        public SchedulePage3(ProgramSettings pro,string pageid="List"):base()
        {
            // Registers the page as both current page and list page before Init runs.
            Common.PageInfo.CurrentPage = this;
            Common.PageInfo.ListPage = this;
            Pro = pro;
            PageID = pageid;
            Init();
        }

        public override void Init()
        {
            try
            {
                base.Init();
                // The view comes from the program's XAML element named after PageID. Failing that,
                // LoadXamlView is tried, and only if that returns false is the compiled layout
                // used.
                var xamlView = Pro.Xaml.Root?.Element(PageID)?.FirstNode?.ToString().XamlView();
                if (xamlView != null)
                {
                    Content = xamlView;
                }
                else if (!this.LoadXamlView())
                {
                    InitializeComponent();
                }

                Model = new SchedulePageModel(this);
                // Changing month keeps the cache, so days already counted are not requested again.
                Model.ChangeMonthCommand = new Command(() =>
                {
                    Query();
                });

                if (Pro.Xaml.Root?.Element(PageID + "ItemsContent")?.FirstNode?.ToString().XamlView() is { } itemContent)
                {
                    Model.ItemsContent = itemContent;
                }
                if (Pro.Xaml.GetText("New") is { } NewText)
                {
                    Model.NewText = NewText;
                }
                // A changed query filter makes every cached count wrong, so the cache is replaced
                // before querying.
                QueryPage.SetQuery(this, qp =>
                {
                    _Cache = new Dictionary<DateTime, int>();
                    Query();
                });
                var pageSetting = Pro.GetPageSetting(PageIDType.Head);
                // A NewProID setting takes precedence. New then opens that program's page in the
                // New state rather than relying on the head page setting.
                if (Pro.Xaml.GetSetting("NewProID") is { } proid)
                {
                    Model.NewCommand = new Command(() =>
                    {
                        var pageid = Pro.Xaml.GetSetting("NewPageID", "Head");
                        var pro = A.Common.CreateProgram(proid);
                        pro.IsOpenOnMain = false;
                        pro.OpenPage(pageid, DataState.New);
                    });
                    Model.IsNewVisible = true;
                }
                else if (pageSetting is { })
                {
                    if (pageSetting.Fields.Values.Count > 0 || pageSetting.ListType == ListType.XmlTemplate)
                    {
                        Model.IsNewVisible = true;
                    }
                }
                // The date field comes from this page's own settings, not the head setting above.
                // If it is missing, Query returns right after publishing the query data.
                var dateFields = PageSetting.Fields.Values.Where(f => f.ControlType == ControlType.DateField);
                DateField = dateFields.One();
                Model.DateField = DateField?.Field;
                Model.TextFields = PageSetting.Fields.Values.Where(f => f.ControlType == ControlType.Label).ToList();
                Model.TextFields.Each(f=> 
                {
                    f.IsNameVisible=false;
                }); 
                BindingContext = Model;
                Query();
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        public async Task Query()
        {
            // Each call takes a new generation number. An older call that is still waiting sees _QueryGeneration
            // change and stops, so only the latest query fires AfterQuery.
            int generation = ++_QueryGeneration;
            try
            {
                // The query data is published before any early return, so bindings show the
                // current filters even when no counts are loaded.
                Dictionary<string, string> qd = Model.QueryData = Pro.GetFormDatas(PageIDType.Query, false, false);
                Model.OnPropertyChanged("QueryData");
                if (DateField == null)
                {
                    return;
                }
                // Polls once a second until the calendar exists and has at least one item.
                while (Model.Calendar == null || Model.Calendar.Model.Items.Count == 0)
                {
                    await Task.Delay(1000);
                }
                var fs = Pro.GetFields(PageIDType.Query);
                var ldf = Model.DateField.ToLower();
                // A query field is taken as a bound when its lowercased name contains "start" or
                // "end" and also the date field's name. For example, with DateField "Date",
                // "StartDate" becomes startField and "EndDate" becomes endField. A later match
                // overwrites an earlier one.
                fs.Each(f =>
                {
                    var name = f.Field.ToLower();
                    if (name.IndexOf("start") != -1 && name.IndexOf(ldf) != -1)
                    {
                        startField = f;
                    }
                    if (name.IndexOf("end") != -1 && name.IndexOf(ldf) != -1)
                    {
                        endField = f;
                    }
                });
                if (startField == null || endField == null)
                {
                    return;
                }
                // Only TotalElements is read, so one row per request is enough.
                qd["size"] = "1";
                int wait = 0;
                // Captures the current cache so each task can check whether it was replaced while
                // the request ran.
                var cache = _Cache;
                foreach (var item in Model.Calendar.Model.Items.ToList())
                {
                // Items dated DateTime.MinValue get no count.
                if (item.Date == DateTime.MinValue)
                {
                    continue;
                }
                if (_Cache.ContainsKey(item.Date))
                {
                    SetDayCount(item, _Cache[item.Date]);
                    continue;
                }
                Interlocked.Increment(ref wait);
                // Each day gets its own copy of the query data, so the parallel tasks never share
                // one dictionary. The start and end of that day are set as UTC strings.
                var iqd = new Dictionary<string, string>(qd)
                    {
                        [startField.Field] = DateHelper.FormatDate(DateType.ToDayStart, item.Date).ToUtcString(false),
                        [endField.Field] = DateHelper.FormatDate(DateType.ToDayEnd, item.Date).ToUtcString(false)
                    };

                    _ = Task.Run(async () =>
                    {
                        var data = await A.Request.QueryDatasAsync(Pro, PageID, iqd,false);
                        // A null response counts as zero records.
                        int total = data?.TotalElements ?? 0;
                        await Common.MainInvokeAsync(() =>
                        {
                            // A refresh or filter change that happened meanwhile makes this result
                            // stale, so it is dropped.
                            if (cache != _Cache)
                            {
                                return;
                            }
                            SetDayCount(item,total);
                            cache[item.Date] = total;
                            
                        }, "Query");
                        // The decrement comes after the main-thread update has been awaited, so
                        // wait reaches zero only once every count has been applied.
                        Interlocked.Decrement(ref wait);
                    });
                }
                // Checks every 300 ms. A newer Query call ends this one, so only the latest call
                // fires AfterQuery.
                while (Volatile.Read(ref wait)!=0)
                {
                    if (_QueryGeneration != generation)
                    {
                        return;
                    }
                    await Task.Delay(300);
                }

                Pro.Event.RunEvent(EventType.AfterQuery, null);
                // Applies the configured control maps. When none exist, ItemsLayout is hidden
                // instead.
                var cms = Xaml?.GetClassList<ControlMap>("QueryControlMap");
                if (!cms.IsNull())
                {
                    foreach (var cm in cms)
                    {
                        cm.SetMapValue(this);
                    }
                }
                else
                {
                    new ControlMap { ControlName = "ItemsLayout", PropertyName = "IsVisible", Value = "False" }.SetMapValue(Content);
                }
            }
            catch (Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Count is written only when total is positive, so a day with zero keeps its earlier Count
        /// and is just marked with SetDay(false).
        /// </summary>
        internal static void SetDayCount(CalendarItemModel item, int total)
        {
            if (total > 0)
            {
                item.Count = total;
                item.SetDay(true);
            }
            else
            {
                item.SetDay(false);
            }
        }


        /// <summary>
        /// Extends ScheduleModel with the list that ShowDetail loads.
        /// </summary>
        public class SchedulePageModel : ScheduleModel
        {
            public SchedulePageModel(IContentPage page) : base(page)
            {

            }
            public IListLayout List { get; set; }
        }

        /// <summary>
        /// Waits 300 ms before reading the current calendar item. It does nothing until Query has
        /// found the start and end fields and a list is set.
        /// </summary>
        public async void ShowDetail() {          
            await Task.Delay(300);
            var item = Model.Calendar?.CurrentItem;
            if (item == null||Model.List==null||startField==null||endField==null)
            {
                return;
            }
            // Rebuilds the query data from the form, replacing Model.QueryData, then narrows it to
            // one day with pages of 15 rows.
            var qd = Model.QueryData = Pro.GetFormDatas(PageIDType.Query, false, false);
            qd["size"] = "15";
            qd[startField.Field] = DateHelper.FormatDate(DateType.ToDayStart, item.Date).ToUtcString(false);
            qd[endField.Field] = DateHelper.FormatDate(DateType.ToDayEnd, item.Date).ToUtcString(false);

            Model.List.Api = A.Request.GetQueryUrl(Pro, PageID, qd);
            Model.List.LoadDatas();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.CurrentPro = Pro;
        }

        /// <summary>
        /// The data argument is not used. The cache is dropped so every day is requested again.
        /// </summary>
        public override async Task RefreshData(Dictionary<string, string> data = null)
        {
            _Cache = new Dictionary<DateTime, int>();
            await Query();
        }

        /// <summary>
        /// Same as RefreshData: the cache is reset and all counts are requested again.
        /// </summary>
        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            _Cache = new Dictionary<DateTime, int>();
            await Query();
        }
    }
}
