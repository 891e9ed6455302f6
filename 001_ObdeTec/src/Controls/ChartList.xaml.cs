/*
 * Renders row data as Syncfusion charts inside a Xamarin.Forms view, with settings taken from a
 * PageSettings object found on the binding context. Setting QueryData fetches rows from the API.
 * Setting Datas groups those rows into ChartSource and ChartItem series. ShowChart then turns the
 * series into ChartItemModel entries on the ChartModel that the XAML content is bound to.
 * Cartesian types are split into several charts of GroupQty points each, while pie and doughnut
 * draw one pie per category. The setters of Type, TypeName, Datas, QueryData and ExtraSize run
 * this pipeline at once, so assigning them redraws, reloads or resizes immediately.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using Syncfusion.SfChart.XForms;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChartList : ContentView, IApiSetting, ICustomView
    {
        /// <summary>
        /// Set in OnBindingContextChanged; while it is null, no page-driven settings are applied
        /// and Share reads no Unit.
        /// </summary>
        public PageSettings PageSetting;
        public static readonly BindableProperty TypeNameProperty = Common.BindableProperty(nameof(TypeName), typeof(string), typeof(ChartList), false, null, BindingMode.OneWay);
        private string _TypeName;
        /// <summary>
        /// Assigning Type rebuilds the charts at once through ShowChart, whereas
        /// OnBindingContextChanged writes _Type directly so no redraw happens there.
        /// </summary>
        public ChartType Type { get => _Type; set { _Type = value; ShowChart(); } }
        public string TypeName
        {
            get => _TypeName; set
            {
                _TypeName = value;
                // Names that do not parse as a ChartType become None, and ShowChart's default
                // branch then looks for a Syncfusion series class built from TypeName.
                if (System.Enum.TryParse(value, out ChartType type))
                    Type = type;
                else
                    Type = ChartType.None;
            }
        }
        public string ControlName { get; set; }
        public string DisplayField { get; set; }
        public string GroupBy { get; set; }
        public string NavigationPro { get; set; }
        public string NavigationPath { get; set; }
        public string NavigationParameters { get; set; }
        public bool IsAddQueryParams { get; set; }
        public static readonly BindableProperty QueryDataProperty = Common.BindableProperty(nameof(QueryData), typeof(Dictionary<string, string>), typeof(ChartList), false, null, BindingMode.OneWay);
        private Dictionary<string, string> _QueryData;
        /// <summary>
        /// Assigning QueryData starts LoadDatas, so each new query triggers a fetch.
        /// </summary>
        public Dictionary<string, string> QueryData { get => _QueryData; set { _QueryData = value; LoadDatas(); } }
        List<Dictionary<string, string>> _Datas;
        public static readonly BindableProperty DatasProperty = Common.BindableProperty(nameof(Datas), typeof(List<Dictionary<string, string>>), typeof(ChartList), false, null, BindingMode.OneWay);
        /// <summary>
        /// Assigning Datas runs BindDatas, so the awaited result in LoadDatas flows straight into
        /// source building and drawing.
        /// </summary>
        public List<Dictionary<string, string>> Datas { get => _Datas; set { _Datas = value; BindDatas(); } }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        /// <summary>
        /// Shared view model set as the content's binding context; it holds the chart Items and
        /// every ChartData built by AddSource.
        /// </summary>
        public ChartModel Model = new ChartModel();
        public List<ChartSource> Sources { get; set; } = new List<ChartSource>();
        ChartType _Type = ChartType.Column;
        public double ChartHeight { get; set; } = 360;
        public List<Color> CustomColors { get; set; } = new List<Color>();
        /// <summary>
        /// -1 means no page size is sent; LoadDatas copies only positive values into the request.
        /// </summary>
        public int PageSize { get; set; } = -1;
        /// <summary>
        /// Points per chart in Share; replaced with int.MaxValue when GroupBy is set, so grouped
        /// sources are not split.
        /// </summary>
        public int GroupQty { get; set; } = 5;
        public static readonly BindableProperty ExtraSizeProperty = Common.BindableProperty(nameof(ExtraSize), typeof(double), typeof(ChartList), false, null, BindingMode.OneWay);
        private double _ExtraSize;
        /// <summary>
        /// Assigning ExtraSize resizes through SetChartSize.
        /// </summary>
        public double ExtraSize { get => _ExtraSize; set { _ExtraSize = value; SetChartSize(); } }
        public Color SelectedDataPointColor { get; set; }
        public PieGroupMode GroupMode { get; set; }
        public PieMode PieMode { get; set; }
        public double GroupTo { get; set; }
        /// <summary>
        /// First Label or DateField field of the page, which supplies DisplayField, the key of each
        /// category.
        /// </summary>
        FieldSettings LabelField;
        public static readonly BindableProperty OnlyTotalProperty = Common.BindableProperty(nameof(OnlyTotal), typeof(bool), typeof(ChartList), false, null, BindingMode.OneWay);
        private bool _OnlyTotal;
        public bool OnlyTotal
        {
            get => _OnlyTotal;
            set
            {
                // Equal values return early, so unchanged assignments do not relabel every point.
                if (_OnlyTotal == value)
                {
                    return;
                }

                _OnlyTotal = value;
                SetValue(OnlyTotalProperty, value);
                // Relabels every data point already built, so the label change shows without
                // rebuilding the charts.
                Model.ChartDatas.Each(d => { d.ChangeLabelText(); });
            }
        }
        public DataTemplate LabelTemplate { get; set; }
        /// <summary>
        /// Width captured on the first SetChartSize call after layout; later resizes are measured
        /// from it.
        /// </summary>
        double? OrgWidth;

        public ChartList()
        {
            // When LoadXamlView returns false, the compiled XAML is loaded instead.
            if (!this.LoadXamlView())
                InitializeComponent();
            // Gives the model a link back to this view before its content is bound to it.
            Model.Parent = this;
            Content.BindingContext = Model;
            Init();
        }
        private void Init()
        {
            // Runs on a background task; a ChartHeight setting that parses as an int overrides the
            // default of 360.
            Task.Run(() =>
            {
                LabelTemplate = Content.Resources["LabelTemplate"] as DataTemplate;
                if (int.TryParse(Common.ControlXaml?.GetSetting(nameof(ChartHeight)), out int chartHeight))
                {
                    ChartHeight = chartHeight;
                }
                // Colors are read only while the list is empty, so colors assigned beforehand are
                // kept.
                if (CustomColors.Count == 0)
                {
                    // Comma-separated hex list with a three-color default when no ChartColors
                    // setting exists.
                    string colorStr = Common.ControlXaml.GetColor("ChartColors", "#4987e6,#9ecf65,#ffbf00");
                    CustomColors.AddRange(colorStr.Split(',').Select(s => Color.FromHex(s)));
                }
            });
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The binding context is probed for a PageSetting property; all configuration below
            // depends on finding one.
            PageSetting = BindingContext.GetProperty("PageSetting") as PageSettings;
            if (PageSetting != null)
            {
                PageSetting.PageElement = this;
                var fields = PageSetting.Fields.Values;
                IsAddQueryParams = true;
                Api = PageSetting.ApiUrl;
                PageSize = PageSetting.PageSize;
                // DisplayField is derived from this field through FormatParse.Default(Field).
                LabelField = fields.Where(f => f.ControlType == ControlType.Label || f.ControlType == ControlType.DateField).FirstOrDefault();
                if (LabelField != null)
                {
                    DisplayField = LabelField.FormatParse.Default(LabelField.Field);
                }
                // The Collection field chosen by One() becomes GroupBy, which splits the rows into
                // one source per group value.
                var groupField = fields.Where(f => f.ControlType == ControlType.Collection).One();
                if (groupField != null)
                {
                    GroupBy = groupField.FormatParse.Default(groupField.Field);
                }

                string chartType = PageSetting.GetPageProperty("DefaultChart");
                if (!chartType.IsNull())
                {
                    // Backing fields are written directly, so the default chart type is stored
                    // without calling ShowChart.
                    _TypeName = chartType;
                    if (System.Enum.TryParse(chartType, out ChartType type1))
                    {
                        _Type = type1;
                    }
                }
                if (System.Enum.TryParse(PageSetting.GetPageProperty("GroupMode"), out PieGroupMode gm))
                {
                    GroupMode = gm;
                }
                if (double.TryParse(PageSetting.GetPageProperty("GroupTo"), out double gt))
                {
                    GroupTo = gt;
                }
                if (System.Enum.TryParse(PageSetting.GetPageProperty("PieMode"), out PieMode pm))
                {
                    PieMode = pm;
                }
                // Only the exact string "1" turns OnlyTotal on; nothing here turns it off.
                if (PageSetting.GetPageProperty("OnlyTotal") == "1")
                {
                    OnlyTotal = true;
                }
                var hex = PageSetting.GetPageProperty("SelectedDataPointColor");
                if (hex != null)
                    SelectedDataPointColor = Color.FromHex(hex);
                NavigationPro = PageSetting.GetPageProperty("NavigationPro");
                NavigationPath = PageSetting.GetPageProperty("NavigationPath");
                NavigationParameters = PageSetting.GetPageProperty("NavigationParameters");
                // GroupQty is read from the page only without grouping; with GroupBy set,
                // int.MaxValue keeps each group in one chart.
                if (GroupBy.IsNull())
                {
                    if (int.TryParse(PageSetting.GetPageProperty("GroupQty"), out int qty))
                    {
                        GroupQty = qty;
                    }
                }
                else
                {
                    GroupQty = int.MaxValue;
                }
            }
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();
        }
        public async void LoadDatas()
        {
            try
            {
                // QueryData can override OnlyTotal; bool.TryParse accepts "true" or "false" in any
                // case, and other values are ignored.
                if (QueryData?.ContainsKey("OnlyTotal") == true)
                {
                    if (bool.TryParse(QueryData["OnlyTotal"], out bool r1))
                    {
                        OnlyTotal = r1;
                    }
                }
                ApiSettingRequest request = new ApiSettingRequest() { Data = QueryData, IsAddQueryParams = IsAddQueryParams };
                if (PageSize > 0)
                {
                    request.PageSize = PageSize;
                }
                // When CheckApi returns true the method returns early, yet the finally block still
                // calls CloseProgress with the same key.
                if (this.CheckApi(request))
                {
                    return;
                }
                MessageBox.OpenProgress(null, "LoadDatas");
                // This assignment runs BindDatas through the Datas setter.
                Datas = await this.GetListAsync(request);
            }
            catch (System.Exception ex)
            {
                // Errors are logged rather than rethrown, since an async void method has no caller
                // to receive them.
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("LoadDatas");
            }
        }
        public void BindDatas()
        {
            // When IsNull holds, the method returns early and the existing sources and charts stay
            // as they are.
            if (Datas.IsNull())
            {
                return;
            }
            // Both collections are cleared first, so rebinding does not append to earlier points.
            Sources.Clear();
            Model.ChartDatas.Clear();
            if (!GroupBy.IsNull())
            {
                Dictionary<string, List<Dictionary<string, string>>> dic = new Dictionary<string, List<Dictionary<string, string>>>();
                foreach (var data in Datas)
                {
                    // GroupBy is tried as a field name and otherwise used as a format template;
                    // rows with regions N, S, N give two sources, N with 2 rows and S with 1.
                    var key = data.Get(GroupBy) ?? StringFormat.Format(GroupBy, data);
                    dic.GetOrNew(key).Add(data);
                }
                foreach (var key in dic.Keys)
                {
                    var datas = dic[key];
                    Add(datas, key);
                }
            }
            else
            {
                Add(Datas);
            }
            ShowChart();
        }
        private void Add(List<Dictionary<string, string>> datas, string title = null)
        {
            ChartSource item = new ChartSource(this) { Title = title };
            // Each series that the new ChartSource exposes in Items is filled from the same rows.
            foreach (var sitem in item.Items)
            {
                AddSource(sitem, datas);
            }
            Sources.Add(item);
        }

        private void AddSource(ChartItem item, List<Dictionary<string, string>> datas)
        {
            // Cleared so that refilling an item replaces its points instead of adding to them.
            item.ItemsSource.Clear();
            item.Datas.Clear();

            string[] checkValue = null;
            if (!item.CheckValue.IsNull())
            {
                checkValue = item.CheckValue.Split(',');
            }
            // In Count mode each row adds 1 to its category; otherwise the value is parsed as a
            // number, and unparsable values give 0.
            bool isCount = item.FieldSetting?.Mode == "Count";
            double valueDefault = isCount ? 1 : 0;
            foreach (var data in datas)
            {
                // The category key comes from DisplayField as a field name, or else from
                // DisplayField used as a template; rows with a null key are skipped.
                var key = data.Get(DisplayField) ?? StringFormat.Format(DisplayField, data);
                string value;
                if (item.Format.IsNull())
                {
                    value = data.Get(item.Field);
                }
                else
                {
                    value = StringFormat.Format(item.Format, data);
                }
                if (!key.IsNull())
                {
                    double v = 0;
                    // Gives the value of a row that matches CheckValue: 1 in Count mode, else the
                    // ValueField or Field column parsed as an int, leaving 0 for decimals or text.
                    void Set()
                    {
                        if (isCount)
                        {
                            v = 1;
                        }
                        else
                        {
                            if (int.TryParse(data.Get(item.ValueField.Default(item.Field)), out int vInt))
                            {
                                v = vInt;
                            }
                        }
                    }
                    if (checkValue != null)
                    {
                        // JSON values are reduced to their "id" entry before comparing.
                        if (value.IsJson())
                        {
                            value = value.ToDictionary().Get("id");
                        }
                        // A comma list matches by membership: with CheckValue "A,B", values A and
                        // B count and C adds 0.
                        if (checkValue.Length > 1)
                        {
                            if (checkValue.Contains(value))
                            {
                                Set();
                            }
                        }
                        else if (item.CheckValue.StartsWith("!") && value != item.CheckValue.Substring(1) || value == item.CheckValue)
                        {
                            Set();
                        }
                    }
                    else if (value == null)
                    {
                        v = valueDefault;
                    }
                    else
                    {
                        v = double.TryParse(value, out double dValue) ? dValue : valueDefault;
                    }
                    // Rows with the same key add into one point: Count mode with keys A, A, B
                    // gives A=2 and B=1.
                    if (item.Datas.ContainsKey(key))
                    {
                        item.Datas[key].Value += v;
                    }
                    else
                    {
                        ChartData newd = new ChartData(v, key) { Data = data, Item = item };
                        // Each new point is registered on the model too, so OnlyTotal can relabel
                        // it later.
                        Model.ChartDatas.Add(newd);
                        item.ItemsSource.Add(item.Datas[key] = newd);
                    }
                }
            }
            // A JavaScript default is used as a template with {0} as the total and {1} as the
            // category text; its result replaces the value.
            if (item.FieldSetting != null && item.FieldSetting.DefaultType == DefaultType.JavaScript && !item.FieldSetting.OriginalDefaultValue.IsNull())
            {
                foreach (var item2 in item.Datas.Values)
                {
                    MyJavaScript javaScript = new MyJavaScript() { Element = this, Data = item2.Data };
                    var str1 = string.Format(item.FieldSetting.OriginalDefaultValue, item2.Value, item2.Text);
                    if (double.TryParse(javaScript.Execute(str1), out double value))
                    {
                        // Convert.ToInt32 rounds to the nearest integer with ties to even: 2.5
                        // gives 2 and 3.5 gives 4.
                        item2.Value = System.Convert.ToInt32(value);
                    }
                }
            }
        }

        public void SetChartSize()
        {
            // Width is -1 before layout, so nothing is resized or captured until the view has been
            // measured.
            if (this.Width < 0 || ExtraSize < 0)
            {
                return;
            }
            // The first measured width is kept, so ExtraSize does not accumulate: width 300 with
            // ExtraSize 200 gives 500, then ExtraSize 100 gives 400.
            var orgWidth = OrgWidth ?? (OrgWidth = Width).GetValueOrDefault();
            if (Type == ChartType.Bar)
            {
                // Bar charts grow downward, so every chart's height becomes ChartHeight plus
                // ExtraSize and its change is raised by hand.
                foreach (ChartItemModel item in Model.Items)
                {
                    item.ChartHeight = ChartHeight + ExtraSize;
                    item.OnPropertyChanged(nameof(item.ChartHeight));
                }
            }
            else
            {
                WidthRequest = orgWidth + ExtraSize;
            }
        }

        private async void ShowChart()
        {
            // With no sources the current charts are left untouched.
            if (Sources.Count == 0) return;
            Model.Items.Clear();
            // Raised after clearing so the content re-reads its item template for the new chart
            // type.
            Model.OnPropertyChanged("ItemTemplate");
            switch (Type)
            {
                case ChartType.Column:
                    Share(item => new ColumnSeries());
                    break;
                case ChartType.Line:
                    Share(item => new LineSeries());
                    break;
                case ChartType.StackingColumn:
                    Share(item => new StackingColumnSeries() { GroupingLabel = item.FieldSetting?.Group });
                    break;
                case ChartType.Pie:
                case ChartType.Doughnut:
                    Pie();
                    break;
                case ChartType.Bar:
                    Share(item => new BarSeries());
                    break;
                case ChartType.StackingBar:
                    Share(item => new StackingBarSeries());
                    break;
                default:
                    // For types outside the switch, a Syncfusion class named from TypeName plus
                    // "Series" is tried; if none exists or it fails, the method returns without
                    // sizing.
                    try
                    {
                        var str = typeof(ColumnSeries).Assembly.CreateInstance("Syncfusion.SfChart.XForms." + TypeName + "Series");
                        if (str is ChartSeries csSender)
                        {
                            // The probe instance serves only to find the type; Share creates a
                            // fresh instance of it for every series.
                            Share(item => (ChartSeries)System.Activator.CreateInstance(csSender.GetType()));
                            break;
                        }
                    }
                    catch
                    {

                    }
                    return;
            }
            SetChartSize();
            // Waits a second before reading axis ranges; the maxima read afterwards are
            // VisibleMaximum values.
            await Task.Delay(1000);
            // All charts share the largest visible maximum: if the maxima are 80 and 120, every
            // numerical axis gets 120, so page-split charts use one scale.
            double? max = Model.Items.Max(item => (item.Chart.SecondaryAxis as NumericalAxis)?.VisibleMaximum);
            foreach (ChartItemModel chart in Model.Items)
            {
                if (chart.Chart.SecondaryAxis is NumericalAxis axis)
                {
                    axis.Maximum = max;
                }
            }
        }
        private void Share(System.Func<ChartItem, ChartSeries> chartSeries)
        {
            foreach (ChartSource source in Sources)
            {
                if (source.Items.Count == 0)
                    continue;
                // The number of charts per source comes from the first series' points grouped by
                // GroupQty; chart i takes the points from index i*GroupQty with length GroupQty.
                int groupCount = source.Items[0].ItemsSource.GroupBy(GroupQty).Count;
                for (int i = 0; i < groupCount; i++)
                {
                    ChartItemModel chartModel = new ChartItemModel(Model) { Title = source.Title };
                    string unit = PageSetting?.GetPageProperty("Unit");
                    if (unit != null)
                    {
                        chartModel.Unit = unit;
                        chartModel.UnitVisible = true;
                    }
                    // The legend is shown only when a source has more than one series.
                    if (source.Items.Count > 1)
                    {
                        chartModel.IsLegentVisible = true;
                    }
                    foreach (ChartItem series in source.Items)
                    {
                        series.IsVisible = false;
                        // Series whose Filter lists the current TypeName are hidden and get no
                        // ChartSeries for this chart type.
                        if (!series.Filter.Contains(TypeName))
                        {
                            series.IsVisible = true;
                            ChartSeries cs = chartSeries.Invoke(series);
                            cs.ItemsSource = series.ItemsSource.GetList(i * GroupQty, GroupQty);
                            cs.DataMarker = new ChartDataMarker()
                            {
                                LabelStyle = new DataMarkerLabelStyle() { BackgroundColor = series.FieldSetting.GetColor(2) ?? Color.Transparent, TextColor = series.FieldSetting.GetColor(1) ?? GlobalStyle.LabelColor },
                                LabelTemplate = LabelTemplate,
                            };
                            cs.Label = series.Text;
                            cs.XBindingPath = "Text";
                            cs.EnableAnimation = true;
                            // Points bind by their Text for the category axis and by their Value
                            // for the numeric axis.
                            cs.SetProperty("YBindingPath", "Value");
                            cs.EnableDataPointSelection = true;
                            if (series.Color != Color.Default)
                            {
                                cs.Color = series.Color;
                            }
                            // With no page color, selected points keep the series color.
                            cs.SelectedDataPointColor = SelectedDataPointColor == Color.Default ? cs.Color : SelectedDataPointColor;
                            chartModel.Series.Add(cs);
                            // The created series is stored back on the ChartItem.
                            series.ChartSeries = cs;
                        }
                    }
                    Model.Items.Add(chartModel);

                }
            }
        }
        private void Pie()
        {
            foreach (ChartSource source in Sources)
            {
                // One pie is built per category of the first series, and each visible series
                // becomes one slice of it.
                foreach (var item in source.Items[0].ItemsSource)
                {
                    ObservableCollection<ChartData> datas = new ObservableCollection<ChartData>();
                    double total = 0;
                    List<Color> colors = new List<Color>();
                    foreach (var series in source.Items)
                    {
                        if (!series.Filter.Contains(TypeName))
                        {
                            // Each slice takes that series' value for the pie's category through
                            // Get2.
                            var data = new ChartData() { Text = series.Text, Value = series.Datas.Get2(item.Text).Value, Item = series, Data = item.Data };
                            total += data.Value;
                            datas.Add(data);
                            // Colors are collected only for slices with a non-zero value.
                            if (data.Value != 0)
                            {
                                colors.Add(series.Color);
                            }
                        }
                    }
                    foreach (var d in datas)
                    {
                        // Percentages are each slice over the pie's total: values 3 and 1 give 75
                        // and 25; a total of 0 makes every result NaN.
                        d.Percentage = (d.Value / total) * 100;
                    }
                    var model = new ChartItemModel(Model)
                    {
                        SeriesLabel = item.Text,
                        Unit = PieMode == PieMode.Percentage ? "%" : "件",
                        ItemsSource = datas,
                        IsLegentVisible = true,
                        Title = GroupBy.IsNull() ? item.Text : source.Title + " " + item.Text,
                        LabelTemplate = Content.Resources["PieLabel" + PieMode] as DataTemplate,
                        ColorModel = new ChartColorModel() { Palette = ChartColorPalette.Custom, CustomBrushes = colors },
                    };
                    Model.Items.Add(model);
                }
            }
        }

        /// <summary>
        /// Maps chart type names to display labels, read from the ChartTypes element of the control
        /// XAML or else from the built-in table below.
        /// </summary>
        public static Dictionary<string, string> ChartTypes
        {
            get
            {
                var s1 = Common.ControlXaml?.Root?.Element("ChartTypes")?.Value;
                if (s1 != null)
                {
                    return s1.ToDictionary();
                }
                else
                {
                    return new Dictionary<string, string>()
                    {
                        { nameof(ChartType.StackingColumn), "堆疊直條圖" },
                        { nameof(ChartType.StackingBar), "堆疊橫條圖" },
                        { nameof(ChartType.Doughnut), "環圈圖" },
                        { nameof(ChartType.Line), "折線圖" },
                        { nameof(ChartType.Column), "直條圖" },
                        { nameof(ChartType.Pie), "餅圖" },
                        { nameof(ChartType.Bar), "橫條圖" },
                    };
                }
            }
        }
    }
}
