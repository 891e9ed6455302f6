/*
 * A chart page that builds a ChartPageModel from program and page settings, binds it, then fills
 * in the query data and a date-range caption. The constructors set Pro, PageID, PageSetting and
 * Data before calling Init, which reads them. Init loads the view, configures the chart-type
 * choices, default chart, visibility flags and child chart items, then calls Query after a short
 * pause. Query takes its data either from a query form or from the data passed in, and derives the
 * caption text from date-like keys or from query fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObdeTec.Controls;
using ObdeTec.Views.Api;
using WelretraCommon;

namespace ObdeTec.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChartPage : IContentPage
    {
        ChartPageModel Model;
        public ChartPage()
        {
            // With no arguments Pro stays null, so Init skips every settings step and only binds
            // the model and queries.
            Init();
        }
        public ChartPage(ProgramSettings pro, string pageid = null, Dictionary<string, string> data = null)
        {
            Pro = pro;
            PageID = pageid;
            Data = data;
            Init();
        }
        public ChartPage(PageSettings ps, Dictionary<string, string> data = null)
        {
            // The program settings come from the page settings' Parent, so ps must not be null.
            Pro = ps.Parent;
            PageID = ps.PageID;
            PageSetting = ps;
            Data = data;
            Init();
        }
        public async override void Init()
        {
            base.Init();
            // InitializeComponent runs only when LoadXamlView reports that it did not load the
            // view itself.
            if (!XamlSettingsExtend.LoadXamlView(this))
                InitializeComponent();
            Model = new ChartPageModel(this);
            if (Pro != null)
            {
                // A null PageID makes this the list page, and Query is handed to
                // QueryPage.SetQuery.
                if (PageID == null)
                {
                    PageID = PageIDType.List.ToString();
                    QueryPage.SetQuery(this, Query);
                }
                SetPageID(PageID);
                Model.PageSetting = PageSetting;
                var xdata = Pro.Xaml?.Root;
                var types = PageSetting?.GetPageProperty("ChartTypes");
                // ChartTypes accepts three forms: "all" in any case adds every chart type; "!A,B"
                // adds every type except A and B; "A,B" adds only known keys, in the listed order.
                // Keys are matched exactly and are not trimmed, so "A, B" looks up " B".
                if (!types.IsNull())
                {
                    Model.IsChartTypesVisible = true;
                    Model.ChartTypes = new System.Collections.ObjectModel.ObservableCollection<ComboBoxModel>();
                    var chartTypes = ChartList.ChartTypes;
                    if (types.ToLower() == "all")
                        foreach (var key in chartTypes.Keys)
                            Model.ChartTypes.Add(new ComboBoxModel { Text = chartTypes[key], Value = key });
                    else if (types.StartsWith("!"))
                    {
                        var keys = types.Substring(1).Split(',');
                        foreach (var key in chartTypes.Keys)
                            if (!keys.Contains(key))
                                Model.ChartTypes.Add(new ComboBoxModel { Text = chartTypes[key], Value = key });
                    }
                    else
                    {
                        var keys = types.Split(',');
                        foreach (var key in keys)
                            if (chartTypes.ContainsKey(key))
                                Model.ChartTypes.Add(new ComboBoxModel { Text = chartTypes[key], Value = key });
                    }
                }
                var defaultChart = PageSetting?.GetPageProperty("DefaultChart");
                // DefaultChart falls back to the shared control settings, and if neither value
                // parses as a ChartType, StackingColumn is used.
                if (defaultChart == null)
                    defaultChart = Common.ControlXaml?.Get("DefaultChart");
                if (Enum.TryParse(defaultChart, out ChartType chartType))
                    Model.ChartType = chartType.ToString();
                else
                    Model.ChartType = ChartType.StackingColumn.ToString();
                // Each flag changes only when its text parses as a bool; otherwise the model keeps
                // its own default.
                if (bool.TryParse(xdata?.Get("IsChartSizeVisible"), out bool ischartsizevisible))
                    Model.IsChartSizeVisible = ischartsizevisible;
                if (bool.TryParse(PageSetting?.GetPageProperty("OnlyTotal"), out bool onlytotal))
                    Model.OnlyTotal = onlytotal;
                if (bool.TryParse(PageSetting?.GetPageProperty("OnlyTotalVisible"), out bool onlytotalvisible))
                    Model.OnlyTotalVisible = onlytotalvisible;
                var pss = PageSetting?.NextPages;
                if (pss != null)
                    foreach (var ps in pss)
                        if (ps.ListType == ListType.List && ps.Fields.Count > 0 && !ps.ApiUrl.IsNull())
                            Model.Items.Add(new ChartPageItemModel { Parent = Model, PageSetting = ps });
            }
            BindingContext = Model;
            Title ??= "圖表";
            // Query runs only after BindingContext and Title are set and a 100 ms wait has passed.
            await System.Threading.Tasks.Task.Delay(100);
            Query();
        }
        private void Query(QueryPage queryPage = null)
        {
            // On the list page, Data is replaced by the query page's form data, or else by the
            // program's query form; without Pro this can be null.
            if (PageID == PageIDType.List.ToString())
                Data = Model.QueryData = queryPage?.FormData ?? Pro?.GetFormDatas(PageIDType.Query, false, false);
            else
                Model.QueryData = Data;
            Model.OnPropertyChanged(nameof(Model.QueryData));
            // An OnlyTotal entry in the data overrides the value taken from page settings.
            if ((Data?.ContainsKey("OnlyTotal") ?? false) && bool.TryParse(Data["OnlyTotal"], out bool onlytotal))
                Model.SetProperty(nameof(Model.OnlyTotal), onlytotal);
            if (Data == null)
                return;
            //DateSetting
            string start_date = null, end_date = null;
            foreach (var key in Data.Keys)
            {
                var kstr = key.ToLower();
                // A key containing "date" whose value parses as a date counts as a start if it
                // contains "start", otherwise as an end if it contains "end". Later matching keys
                // overwrite earlier ones.
                if (kstr.IndexOf("date") != -1)
                    if (DateTime.TryParse(Data[key], out DateTime date))
                        if (kstr.IndexOf("start") != -1)
                            start_date = date.ToString("yyyy/MM/dd");
                        else if (kstr.IndexOf("end") != -1)
                            end_date = date.ToString("yyyy/MM/dd");
            }
            // Query fields are used only when no key gave either date, and their raw values are
            // taken without reformatting.
            if (start_date == null && end_date == null)
                foreach (var field in Pro.GetFields(PageIDType.Query))
                    switch (field.ControlType)
                    {
                        case ControlType.TimeField:
                        case ControlType.DateField:
                        case ControlType.DateTime:
                            var fieldstr = field.Field?.ToLower();
                            if (fieldstr?.StartsWith("start") == true)
                                start_date = Data.Get(field.Field);
                            else if (fieldstr?.StartsWith("end") == true)
                                end_date = Data.Get(field.Field);
                            break;
                    }
            // If only one end is known the other side stays blank, for example "start - ".
            if (start_date != null || end_date != null)
            {
                Model.ChartDateText = $"{start_date} - {end_date}";
                Model.OnPropertyChanged(nameof(Model.ChartDateText));
            }
        }
    }
}
