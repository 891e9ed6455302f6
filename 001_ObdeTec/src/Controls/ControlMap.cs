/*
 * Runs a declarative rule, usually declared in XAML, that moves values and data from a source
 * element into target views, view models, page data, messages, dialogs or navigation. SetMapValue
 * is the entry point. It applies the Limit, TimeLimit and Delay throttles, settles MapValue and
 * Data, and gates the run through CheckMap before handing off to TypeHandler. When TypeHandler
 * returns true the run ends. Otherwise an optional API fetch and Execute follow, and the nested
 * Maps then run with the same arguments. Targets are resolved by GetMapViews from ControlName and
 * Maper, and working state such as MapValue, Data, Maper and Result stays on the instance between
 * calls.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Linq;
using Xamarin.Forms.PlatformConfiguration;
using ObdeTec.Models;
using System.Reflection;
using ZXing.Net.Mobile.Forms;
using System.Threading.Tasks;
using WelretraCommon;
using System.Text.Json.Serialization;
using System.Text.Json;
using ObdeTec.Views;
using WelretraCommon.Essentials;

namespace ObdeTec.Controls
{
    /// <summary>
    /// XAML child elements of a ControlMap are collected into TypeParameters; OnParentSet sorts
    /// them by type, and the ShowModal and ActionSheet cases read them directly.
    /// </summary>
    [ContentProperty(nameof(TypeParameters))]
    public class ControlMap : Element, IApiSetting, IControlMap
    {
        /// <summary>
        /// Backing field for Result, created on first read by the Result getter.
        /// </summary>
        private ControlMapResult? _Result;
        /// <summary>
        /// Time of the last call accepted under TimeLimit; it stays null until the first such call,
        /// so that call is never dropped.
        /// </summary>
        DateTime? LastRunTime;

        public bool AllowNullValue
        {
            get;
            set;
        } = true;

        public bool AllowNullData
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Switched on by the Data bindable property's change callback; once true, SetMapValue
        /// blends incoming dictionary data over the bound Data instead of replacing it.
        /// </summary>
        public bool IsBindData
        {
            get;
            set;
        }

        public ControlActionList Actions
        {
            get;
            set;
        } = new ControlActionList();

        public ApiCommandList ApiCommands
        {
            get;
            set;
        } = new ApiCommandList();

        /// <summary>
        /// Remaining run count: the default -1 is never changed, so it imposes no cap; a positive
        /// value is decremented after each call that passes CheckMap, and 0 makes SetMapValue
        /// return at once. Example: Limit 2 lets two passing calls through and the third returns
        /// immediately.
        /// </summary>
        public int Limit
        {
            get;
            set;
        } = -1;

        public List<object> TypeParameters { get; } = new List<object>();

        /// <summary>
        /// Child maps run after Execute with the same element, value and data, and the Confirm case
        /// runs them with a True or False state.
        /// </summary>
        public ControlMapList Maps { get; } = new ControlMapList();

        public string MapName
        {
            get;
            set;
        }

        public string ControlName
        {
            get;
            set;
        }

        public string PropertyName
        {
            get;
            set;
        }

        public string MethodName
        {
            get;
            set;
        }

        public string CommandName
        {
            get;
            set;
        }

        public string MessageName
        {
            get;
            set;
        }

        /// <summary>
        /// Property set on each target view's BindingContext during Execute, filled from Format or
        /// MapValue.
        /// </summary>
        public string ModelProperty
        {
            get;
            set;
        }

        /// <summary>
        /// Method invoked on each target view's BindingContext during Execute, with Data or, when
        /// Data is null, MapValue.
        /// </summary>
        public string ModelMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Key used in the dictionaries touched by PageData, SetData, SetModelData, GetMapValue and
        /// the ContentPage branch of SetMapValue.
        /// </summary>
        public string Field
        {
            get;
            set;
        }

        /// <summary>
        /// Page identifier used to look up a page for the ParentPage target and to address messages
        /// in the messaging cases.
        /// </summary>
        public string PageID
        {
            get;
            set;
        }

        /// <summary>
        /// When non-null it wins over the value argument as MapValue; it also supplies the script
        /// for JavaScript, the "xaml.node" pair for ShowModal, the fallback text for Confirm and
        /// the boolean flipped by IsCheckReverseValue.
        /// </summary>
        public string Value
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        /// <summary>
        /// Comma-separated list of accepted values checked by CheckMap; a leading "!" turns it into
        /// a list of rejected values, and boolean text is compared as booleans.
        /// </summary>
        public string CheckValue
        {
            get;
            set;
        }

        /// <summary>
        /// Expected result text compared in Execute with the string form of a method's return value
        /// or a property's current value; on a match, Actions and ApiCommands run.
        /// </summary>
        public string CheckResult
        {
            get;
            set;
        }

        public string Format
        {
            get;
            set;
        }

        public string DataFormat
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }


        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(ControlMap));

        /// <summary>
        /// Binding Data marks the map as bound, so later SetMapValue calls merge rather than
        /// overwrite; the callback writes the new value straight into the plain Data property.
        /// </summary>
        public static readonly BindableProperty DataProperty = BindableProperty.Create("Data", typeof(object), typeof(ControlMap), null, BindingMode.OneWay, null, (b, o, n) =>
        {
            (b as ControlMap)!.IsBindData = true;
            (b as ControlMap)!.Data = n;
        });

        public static readonly BindableProperty DatasProperty = Common.BindableProperty("Datas", typeof(List<Dictionary<string, string>>), typeof(ControlMap));

        public static readonly BindableProperty CommandProperty = Common.BindableProperty("Command", typeof(Command), typeof(ControlMap));

        public virtual string Api
        {
            get;
            set;
        }

        public ApiBuilder? ApiBuilder
        {
            get;
            set;
        }

        public bool IsBlendData
        {
            get;
            set;
        }

        public bool IsParentMaper
        {
            get;
            set;
        }

        /// <summary>
        /// When CheckMap would fail and Value parses as a boolean, the run proceeds anyway with
        /// MapValue set to the negated Value.
        /// </summary>
        public bool IsCheckReverseValue
        {
            get;
            set;
        }

        /// <summary>
        /// In Execute, a writable and readable bool target property is toggled instead of being
        /// assigned MapValue.
        /// </summary>
        public bool IsReverseValue
        {
            get;
            set;
        }

        /// <summary>
        /// Forces Data to null on every SetMapValue call, ignoring the data argument.
        /// </summary>
        public bool AlwaysNullData
        {
            get;
            set;
        }

        public ControlMapType Type
        {
            get;
            set;
        }

        public ControlMapType MessageMapType
        {
            get;
            set;
        }

        public ControlMapState State
        {
            get;
            set;
        }

        public List<Dictionary<string, string>>? Datas
        {
            get;
            set;
        }

        public Command? Command
        {
            get;
            set;
        }

        public int Delay
        {
            get;
            set;
        }

        public double TimeLimit
        {
            get;
            set;
        }

        public Navigation? Navigation
        {
            get;
            set;
        }

        /// <summary>
        /// The getter creates a result bound to this map on first use; the setter ignores null and
        /// rebinds any assigned result's Map to this instance.
        /// </summary>
        public ControlMapResult Result
        {
            get => _Result ??= new ControlMapResult { Map = this };
            set
            {
                if (value != null)
                {
                    value.Map = this;
                    _Result = value;
                }
            }
        }

        public object? Data
        {
            get;
            set;
        }

        /// <summary>
        /// Exposes Data as a string dictionary whether it holds an ApiDatas wrapper or a plain
        /// dictionary; any other type yields null.
        /// </summary>
        public Dictionary<string, string>? DataDictionary
        { 
            get{
                if (Data is ApiDatas)
                    return (Data as ApiDatas)!.Data;

                return Data as Dictionary<string, string>;
            } 
        }

        /// <summary>
        /// Source element the map works from; target lookup, page lookup and navigation start here,
        /// and SetMapValue replaces it with Parent or the element argument.
        /// </summary>
        public Element? Maper
        {
            get;
            set;
        }

        /// <summary>
        /// Working value for the current run, taken from Value or the value argument, and possibly
        /// overridden by CheckMap.
        /// </summary>
        public string? MapValue
        {
            get;
            set;
        }

        public object? PropertyValue
        {
            get;
            set;
        }

        public object?[]? Parameters
        {
            get;
            set;
        }

        /// <summary>
        /// When set, GetMapView returns it directly without searching; the MessagingGet reply
        /// stores a view here.
        /// </summary>
        public View? MapView
        {
            get;
            set;
        }

        public ControlMap()
        {

        }

        /// <summary>
        /// Builds a map in code with its source element, target name, method, property, fixed value
        /// and data preset, bypassing XAML.
        /// </summary>
        public ControlMap(Element element, string mapName, string mapMethod, string mapProperty, string value, object data)
        {
            Maper = element;
            ControlName = mapName;
            MethodName = mapMethod;
            PropertyName = mapProperty;
            Value = value;
            Data = data;
        }

        /// <summary>
        /// Each entry in TypeParameters is routed by its runtime type; entries of any other type
        /// are left in TypeParameters only.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            foreach (var param in TypeParameters)
            {
                if (param is Navigation navigation)
                    Navigation = navigation;
                else if (param is ApiBuilder apiBuilder)
                    ApiBuilder = apiBuilder;
                else if (param is ControlAction action)
                    Actions.Add(action);
                else if (param is ApiCommand command)
                    ApiCommands.Add(command);
                else if (param is ControlMap map)
                    Maps.Add(map);
            }

            // The child lists take this map's parent so the actions, commands and nested maps
            // resolve relative to the same element.
            ApiCommands.Parent = Parent;
            Actions.Parent = Parent;
            Maps.Parent = Parent;
        }
        /// <summary>
        /// Cached target list, assigned only by the ParentPage and Children cases of TypeHandler;
        /// once set, GetMapViews returns it on every later call.
        /// </summary>
        private List<BindableObject>? _MapViews;

        /// <summary>
        /// Decides whether SetMapValue may continue. It checks the argument value, not MapValue,
        /// first against AllowNullData and then against CheckValue; on failure it can still pass
        /// through IsCheckReverseValue.
        /// </summary>
        private bool CheckMap(string? value)
        {
            var ret = true;
            // When AllowNullData is false, an empty value or a null Data stops the run, and a line
            // naming the control, method and property is logged.
            if (!AllowNullData && (value.IsNull() || Data == null))
            {
                ret = false;
                Essentials.Common.WriteLine(ControlName + "-" + MethodName + "-" + PropertyName + "-不允許值為空");
            }
            else if (value != null && !CheckValue.IsNull())
            {
                var checkValue = CheckValue!;
                bool isNot = false;
                bool vBoolean = false;
                bool isBoolean = false;
                // Strips the negation marker, so "!A,B" is matched as "A,B" with the outcome
                // inverted.
                if (checkValue.StartsWith("!"))
                {
                    checkValue = checkValue.Substring(1);
                    isNot = true;
                }

                // Boolean mode needs both sides to parse. Example: CheckValue "true" and value
                // "True" gives true == true, so the check passes; with "!true" it fails.
                if (bool.TryParse(checkValue, out var cBoolean) && bool.TryParse(value, out vBoolean))
                    isBoolean = true;

                // List mode. Example: CheckValue "A,B" passes "B" and fails "C"; "!A,B" fails "B"
                // and passes "C".
                var cValues = new List<string>(checkValue.Split(','));
                if (isNot)
                {
                    if (isBoolean)
                        ret = cBoolean != vBoolean;
                    else if (cValues.Contains(value))
                        ret = false;
                }
                else
                {
                    if (isBoolean)
                        ret = cBoolean == vBoolean;
                    else if (!cValues.Contains(value))
                        ret = false;
                }
            }

            // Example: Value "True" with IsCheckReverseValue set turns a failed check into a pass
            // with MapValue "False".
            if (ret == false && IsCheckReverseValue && bool.TryParse(Value, out var b))
            {
                MapValue = (!b).ToString();
                return true;
            }

            return ret;
        }

        /// <summary>
        /// Returns MapView when it is set; otherwise resolves the targets and picks one through
        /// One.
        /// </summary>
        private async Task<BindableObject?> GetMapView(bool tryAgain = true)
        {

            if (MapView != null)
                return MapView;

            var mapViews = await GetMapViews(tryAgain);
            return mapViews.One();
        }

        /// <summary>
        /// Resolves targets from ControlName relative to Maper. The special names come first, then
        /// comma-separated names, then a page-wide search, then one retry. Without ControlName or
        /// Maper, it falls back to Parent, then Maper, when either is a View.
        /// </summary>
        private async Task<List<BindableObject>> GetMapViews(bool tryAgain = true)
        {
            if (!_MapViews.IsNull())
                return _MapViews!;

            var parent = Maper;
            var ret = new List<BindableObject>();

            if (!ControlName.IsNull() && parent != null)
            {
                switch (ControlName)
                {
                    // With no PageID it takes Maper's enclosing content page; otherwise it looks
                    // the page up by PageID. If no page is found, control falls through to the
                    // name search below.
                    case "ParentPage":
                        if (PageID.IsNull()) {
                            var mp = parent.ParentContentPage();
                            if (mp != null)
                            {
                                ret.Add(mp);
                                return ret;
                            }
                        } else
                        {
                            var p = IContentPage.GetPage(PageID) ?? IContentPage.FindPage(PageID);
                            if (p != null) {
                                ret.Add(p);
                                return ret;
                            }
                        }
                        break;
                    // Always yields the current page, even when it is null.
                    case "CurrentPage":
                        ret.Add(Common.PageInfo.CurrentPage);
                        return ret;
                }

                // Each comma-separated name is resolved separately, and all found views become
                // targets.
                var cNames = ControlName.Split(',');
                foreach (var name in cNames)
                {
                    // "Page.View" picks a view inside the named page, and "Page.this" picks the
                    // page itself. Example: "Order.this" adds the Order page.
                    if (name.Contains("."))
                    {
                        var ns = name.Split('.');
                        var p = IContentPage.GetPage(ns[0]) ?? IContentPage.FindPage(ns[0]);
                        if (p != null)
                        {
                            if (ns[1] == "this")
                            {
                                ret.Add(p);
                            }
                            else
                            {
                                var mp = p.FindView(ns[1]) as View;
                                if (mp != null)
                                    ret.Add(mp!);
                            }
                        }
                    }
                    else
                    {
                        var mp = parent.FindViewByChildrenOrParent(name) as View;
                        if (mp != null)
                            ret.Add(mp!);
                    }
                }
                // When nothing was found near Maper, every name is searched again across Maper's
                // content page, or the current page when Maper has none.
                if (ret.Count == 0)
                {
                    var page = parent.ParentContentPage() ?? Common.PageInfo.CurrentPage;
                    foreach (var name in cNames)
                    {
                        var mp = page.FindView(name) as View;
                        if (mp != null)
                            ret.Add(mp!);
                    }
                }

                // Views may not exist yet, so the lookup is repeated once after 300 ms with
                // tryAgain false, which stops further retries.
                if (tryAgain && ret.Count == 0)
                {
                    await Task.Delay(300);
                    return await GetMapViews(false);
                }
            }
            else
            {
                // Without a ControlName the map targets the view it is declared on, and otherwise
                // the source element.
                View? mv = Parent as View;
                if (mv != null)
                {
                    ret.Add(mv);
                }
                else
                {
                    mv = parent as View;
                    if (mv != null)
                    {
                        ret.Add(mv);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Prefers a "Model" property on the target view and falls back to its BindingContext, when
        /// either is an IModel.
        /// </summary>
        private async Task<IModel?> GetMapViewModel()
        {
            var mapView = await GetMapView();
            var ret = mapView?.GetProperty("Model") as IModel;
            return ret ?? mapView?.BindingContext as IModel;
        }

        /// <summary>
        /// Entry point. The order of steps matters: throttling first, then MapValue and Data are
        /// settled, CheckMap runs, Limit is decremented, and TypeHandler may finish the run. After
        /// that come data formatting, the API fetch, the ContentPage write, Execute and the child
        /// maps.
        /// </summary>
        public async Task SetMapValue(Element? element, string? value = null, object? data = null, ControlMapType? type = null)
        {
            try
            {
                if (Limit == 0)
                    return;

                // TimeLimit is in seconds. Calls inside the window since the last accepted call
                // are dropped; on the first call LastRunTime is null, so it passes.
                if (TimeLimit > 0)
                {
                    var t = DateTime.Now - LastRunTime;
                    if (t.HasValue && t.Value.TotalSeconds < TimeLimit)
                        return;

                    LastRunTime = DateTime.Now;
                }

                Result = null;
                // Delay is in milliseconds and is applied after the TimeLimit check, so a dropped
                // call never waits.
                if (Delay > 0)
                {
                    await Task.Delay(Delay);
                }

                // IsParentMaper pins the source to the map's own parent; otherwise a non-null
                // element argument replaces the previous Maper, and a null one keeps it.
                if (IsParentMaper)
                {
                    Maper = Parent;
                }
                else if (element != null)
                {
                    Maper = element;
                }

                // A fixed Value overrides the argument. Example: Value "1" and value "x" give
                // MapValue "1", while CheckMap still tests "x".
                MapValue = Value != null ? Value : value;

                if (AlwaysNullData)
                {
                    Data = null;
                }
                else if (data != null)
                {
                    // An unbound map takes the new data as is; a bound map only merges when both
                    // sides are string dictionaries, and other data is ignored.
                    if (!IsBindData)
                    {
                        Data = data;
                    }
                    else if (DataDictionary != null && data is Dictionary<string, string> cdata)
                    {
                        Data = DataDictionary.Blend(cdata, BlendMode.NotNull);
                    }
                }

                if (!CheckMap(value))
                    return;

                // The decrement happens only after the check passes, so rejected calls do not use
                // up the limit.
                if (Limit > 0)
                    Limit--;

                // A true result means the chosen type fully handled the call and Execute is
                // skipped.
                if (await TypeHandler(value, type))
                    return;

                Dictionary<string, string>? mapData = null;
                if (DataDictionary != null)
                {
                    mapData = DataDictionary;
                    // DataFormat is packed into JSON, formatted against the current dictionary,
                    // parsed back into a dictionary and blended over it.
                    if (!DataFormat.IsNull())
                        mapData = mapData.Blend(StringFormat.Format(DataFormat.PackJson(), mapData).ToDictionary());
                }

                // When an API is configured, the first record returned for mapData replaces Data,
                // so Execute and later steps see the fetched record.
                if (!ApiSettingExtend.IsApiNull(this))
                {
                    var dics = await this.GetListAsync(mapData);
                    Data = dics.One();
                }

                // For the "ContentPage" name, either the single Field takes the value argument, or
                // the whole map data is set or added into the current page's data.
                if (ControlName == "ContentPage")
                {
                    if (!Field.IsNull() && !value.IsNull())
                    {
                        Common.PageInfo.CurrentPage2.Data[Field!] = value!;
                    } else if (mapData != null)
                        Common.PageInfo.CurrentPage2.Data.Blend(mapData, BlendMode.SetOrAdd);
                }

                await Execute();

                // Child maps get the original arguments, not this map's settled MapValue or Data.
                if (Maps.Count > 0)
                {
                    Maps.SetMapValue(element, value, data);
                }
            }catch(Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
            
        }

        /// <summary>
        /// Picks the value to write. Format filled from DataDictionary comes first, then
        /// DataDictionary[Field], then MapValue. Example: a field value of {"id":"7"} that IsJson
        /// recognises yields "7".
        /// </summary>
        private string? GetMapValue()
        {
            if (DataDictionary != null)
            {
                if (!Format.IsNull())
                {
                    return StringFormat.Format(Format, DataDictionary);
                }

                var v = DataDictionary.Get(Field);
                if (v != null)
                {
                    if (v.IsJson())
                    {
                        return v.ToDictionary().Get("id");
                    }
                    return v;
                }
            }
            return MapValue;
        }

        /// <summary>
        /// Handles the type-specific behaviour, with the type argument overriding Type. True stops
        /// SetMapValue; cases that break, and types with no case, return false so the run continues
        /// to Execute.
        /// </summary>
        private async Task<bool> TypeHandler(string? value = null, ControlMapType? type = null)
        {
            switch (type ?? Type)
            {
                // Runs the target's TriggerList for the trigger named by PropertyName when it
                // parses; otherwise an ITriggerList target runs its MyTriggers. Either way the
                // call ends here.
                case ControlMapType.Trigger:
                    var obj = await GetMapView();
                    var cProperty = obj?.GetType()?.GetProperty("TriggerList");
                    if (cProperty != null && cProperty.CanRead)
                    {
                        var ts = cProperty.GetValue(obj) as TriggerList;
                        if (ts != null)
                        {
                            if (Enum.TryParse<TriggerType>(PropertyName, out var t))
                            {
                                ts.RunTriggersAsync(t);
                                return true;
                            }
                        }
                    }
                    if (obj is ITriggerList its)
                    {
                        its.MyTriggers.RunTriggersAsync();
                    }
                    return true;
                // Writes into the source element's page data, then asks the page model to raise
                // change notices for PageData and PageValue.
                case ControlMapType.PageData:
                    var iPage = Maper?.ParentIContentPage();
                    var pageData = iPage?.Data;
                    if (pageData != null)
                    {
                        // A leading colon marks a literal. Example: MapValue ":abc" with Field
                        // "Name" stores "abc" under "Name".
                        if (MapValue?.StartsWith(":") == true && !Field.IsNull())
                        {
                            pageData[Field!] = MapValue!.Substring(1);
                        }
                        else if (DataDictionary != null)
                        {
                            var dics = DataDictionary;
                            // Without a Field the whole data dictionary is blended over the page
                            // data, and null values do not overwrite existing ones.
                            if ((Format == null && MapValue == null && Field == null) || (Field.IsNull()))
                            {
                                iPage!.Data = pageData.Blend(dics, BlendMode.NotNull);
                            }
                            else if (!Field.IsNull())
                            {
                                string? rValue;
                                if (!Format.IsNull())
                                    rValue = StringFormat.Format(Format, dics);
                                else
                                    rValue = dics.Get(Field) ?? dics.Get(MapValue) ?? MapValue;

                                // A cloned dictionary is assigned rather than the existing one
                                // being edited, so the page's Data setter receives a new instance.
                                iPage!.Data = pageData.Clone();
                                iPage.Data[Field!] = rValue!;
                            }
                        }
                        else if (!Field.IsNull() && Format.IsNull())
                        {
                            iPage!.Data = pageData.Clone();
                            iPage.Data[Field!] = MapValue!;
                        }
                    }
                    var model = ((BindableObject?)iPage)?.BindingContext as IModel;
                    model?.OnPropertyChanged("PageData", "PageValue");
                    return true;
                // Clears Data, Value and MapValue and then continues, so Execute runs with no
                // values.
                case ControlMapType.NullParameter:
                    Data = null!;
                    Value = null!;
                    MapValue = null!;
                    break;
                // Sends this map and its data by message. A MessageName is formatted with the data
                // first; otherwise PageID and Field address the message, with MapValue and Data
                // passed as PropertyValue and Parameters.
                case ControlMapType.Messaging:
                    var data = DataDictionary;
                    if (!DataFormat.IsNull() && data != null)
                        data = data.Blend(StringFormat.Format(DataFormat.PackJson(), data).ToDictionary());

                    var messageCenterModel = new MessagingCenterModel() { Map = this, Data = data };
                    if (!MessageName.IsNull())
                    {
                        MyMessagingCenter.Send(StringFormat.Format(MessageName!, data)!, messageCenterModel);
                    }
                    else if (!PageID.IsNull())
                    {
                        PropertyValue = MapValue;
                        if (Data != null)
                        {
                            Parameters = new object[] { Data };
                        }

                        MyMessagingCenter.SendControlMap(PageID, Field, messageCenterModel);
                    }
                    return true;
                case ControlMapType.MessagingGet:
                    // Asks the page addressed by PageID and Field for a view. A View reply is kept
                    // in MapView, and the run restarts with type None, which has no case and so
                    // reaches Execute.
                    MyMessagingCenter.SendControlMap(PageID, Field, new MessagingCenterModel { OnSuccess = (MessagingCenterModel res) =>
                    {
                        if (res.Result is not View mapView)
                            return;

                        MapView = mapView;
                        SetMapValue(Maper, value, Data, ControlMapType.None);
                    } });
                    return true;
                // Messages are only received for this type, so nothing runs here.
                case ControlMapType.MessagingSub:
                    return true;
                // Copies DataDictionary, or the source's model data when there is none, into the
                // target's property named by PropertyName, with Data as the default name.
                // IsBlendData first merges it over the target's existing Data.
                case ControlMapType.TransferData:
                    var toView = await GetMapView();
                    Dictionary<string, string>? dataDictionary = DataDictionary;
                    if (dataDictionary == null)
                    {
                        var i = ((BindableObject)Maper!).BindingContext as IModel;
                        dataDictionary = i?.Data;
                    }

                    if (dataDictionary != null)
                    {
                        if (IsBlendData)
                            dataDictionary = ((toView?.GetProperty("Data")) as Dictionary<string, string>)!.Blend(dataDictionary);

                        if (toView != null)
                            toView.SetProperty(PropertyName.Default("Data"), dataDictionary);
                    }
                    return true;
                // Sends Datas, or Data when it holds a list of dictionaries, to the target's
                // PropertyName, with Datas as the default name.
                case ControlMapType.TransferDatas:
                    var toView2 = await GetMapView();
                    var toDatas = Datas;
                    if (toDatas == null)
                        toDatas = Data as List<Dictionary<string, string>>;

                    if (toDatas != null && toView2 != null)
                        toView2.SetProperty(PropertyName.Default("Datas"), toDatas);
                    return true;
                // Uses the first TypeParameter when it is a ContentModal and fills in a missing
                // element or data; otherwise it builds one from Maper, DataDictionary and Title.
                case ControlMapType.ShowModal:
                    var cm = TypeParameters.Get<ContentModal>(0);
                    if (cm == null)
                    {
                        cm = new ContentModal(Maper, DataDictionary)
                        {
                            IsBuildGrid = true,
                            Title = Title
                        };
                    }
                    else
                    {
                        if (cm._Element == null) cm._Element = Maper;
                        if (cm.Data == null) cm.Data = this.DataDictionary;
                    }

                    // An empty modal takes its content from Value. Example: "Forms.Detail" gives
                    // XamlName "Forms" and NodeName "Detail".
                    if (cm.Content == null && cm.NodeName == null && !Value.IsNull())
                    {
                        var vs = Value!.Split('.');
                        cm.XamlName = vs.Get(0);
                        cm.NodeName = vs.Get(1);
                    }

                    cm.Show();
                    break;
                // The literal "ContentModel" closes the modal titled Title; any other MapValue
                // pops this map's content page.
                case ControlMapType.Pop:
                    if (MapValue == "ContentModel")
                    {
                        ContentModal.Close(Title);
                    }
                    else
                    {
                        var p = this.ParentContentPage();
                        p?.Navigation.PopAsync();
                    }
                    return true;
                case ControlMapType.ReutrnToList:
                    Common.ReturnToList();
                    return true;
                // Runs Value as a script with the parent element and data; the parent's Field and
                // its PageSetting are supplied when the parent is an IControl, and the result's
                // truthiness becomes Result.Success.
                case ControlMapType.JavaScript:
                    var js = new MyJavaScript { Element = Parent, Data = DataDictionary };
                    var iControl = Parent as IControl;
                    if (iControl != null)
                    {
                        js.Field = iControl.Field;
                        js.PageSetting = iControl.Field?.PageSetting;
                    }
                    var rs = js.Execute(Value);
                    Result.Success = !rs.IsFalse();
                    return true;
                // Gives every target a fresh IModel over DataDictionary as its BindingContext.
                case ControlMapType.Model:
                    var dicModel = DataDictionary;
                    if (dicModel != null)
                    {
                        var objV = await GetMapViews();
                        foreach (var o in objV)
                        {
                            o.BindingContext = new IModel { Data = dicModel };
                        }
                    }
                    return true;
                // PropertyName holds "target,source". Example: "Text,Value" copies the map view's
                // Value onto Maper's Text.
                case ControlMapType.SetProperty:
                    var ps = PropertyName?.Split(',');
                    if (ps?.Length > 1)
                    {
                        var svView = await GetMapView();
                        if (Maper != null && svView != null)
                        {
                            Maper.SetProperty(ps[0], svView.GetProperty(ps[1]));
                        }
                    }
                    return true;
                // Writes GetMapValue under Field into a cloned dictionary. The dictionary is the
                // named property when its type is Dictionary<string,string>, or IData.Data
                // otherwise, so a new instance is always assigned.
                case ControlMapType.SetData:
                    var sdView = await GetMapView();
                    if (sdView != null)
                    {
                        if (!PropertyName.IsNull())
                        {
                            var p = sdView.GetType().GetProperty(PropertyName!);
                            if (p?.PropertyType == typeof(Dictionary<string, string>))
                            {
                                var sdData = p?.GetValue(sdView) as Dictionary<string, string>;
                                sdData = sdData.Clone();
                                sdData![Field!] = GetMapValue()!;
                                p!.SetValue(sdView, sdData);
                            }
                        }
                        else
                        {
                            var iData = sdView as IData;
                            if (iData != null)
                            {
                                iData.Data = iData.Data.Clone();
                                iData.Data[Field!] = GetMapValue()!;
                            }
                        }
                    }
                    return true;
                // Blends formatted DataFormat into the target model's data and sets Field from
                // MapValue, with GetMapValue supplied through Default, then raises Data and
                // DataValue change notices.
                case ControlMapType.SetModelData:
                    var sdm = await GetMapViewModel();
                    if(sdm != null)
                    {
                        if (DataDictionary != null && !DataFormat.IsNull())
                            sdm.Data = sdm.Data.Blend(StringFormat.Format(DataFormat.PackJson(), DataDictionary).ToDictionary());

                        if (!Field.IsNull())
                        {
                            sdm.Data[Field!] = MapValue.Default(() => GetMapValue()!);
                        }
                        sdm.OnPropertyChanged("Data", "DataValue");
                    }
                    return true;
                // Sets the model property named by PropertyName, or by Field when it is null, and
                // notifies that single property.
                case ControlMapType.SetModel:
                    var smView = await GetMapViewModel();
                    if(smView != null)
                    {
                        var p = (PropertyName ?? Field)!;
                        smView.SetProperty(p, MapValue.Default(() => GetMapValue()!));
                        smView.OnPropertyChanged(p);
                    }
                    return true;
                // Without map data, the value under the source control's field name, or "Value",
                // is placed into a clone of this map's model data. The command results are stored
                // on the Result captured before the await.
                case ControlMapType.ApiCommand:
                    var valueField = ((Maper as IControl)?.Field?.Field ?? "Value");
                    var acData = DataDictionary;
                    if (acData.IsNull())
                    {
                        var im = BindingContext as IModel;
                        if (im != null)
                            acData = im.Data.Clone();

                        if (acData == null)
                            acData = new();

                        acData[valueField] = GetMapValue()!;
                    }

                    ApiCommands.Parent = Parent;
                    var acRs = Result;
                    var acDatas = await ApiCommands.RunCommands(acData!);
                    acRs.ApiDatas = acDatas;
                    return true;
                // Without PageID it pins the target cache to Maper's page and continues to
                // Execute. With PageID it switches ControlName to "ParentPage", so GetMapViews
                // does the lookup.
                case ControlMapType.ParentPage:
                    if (PageID.IsNull())
                    {
                        var page = Maper!.ParentIContentPage();
                        if (page == null)
                            return true;

                        _MapViews = new(1) { (BindableObject)page };
                    }
                    else
                    {
                        ControlName = "ParentPage";
                    }
                    break;
                // Pins the target cache to the view named by ControlName near Maper; when none is
                // found, the run ends without Execute.
                case ControlMapType.Children:
                    var cView = Maper?.FindViewByChildrenOrParent(ControlName) as BindableObject;
                    if (cView == null)
                        return true;
                    _MapViews = new(1) { cView };
                    break;
                // Shows the dialog on the main thread and runs the child maps by answer. A
                // confirmed answer returns false, so Execute also runs; a declined one stops the
                // run.
                case ControlMapType.Confirm:
                    var b = false;
                    await Common.MainInvokeAsync(async () => b = await MessageBox.ConfirmAsync(Title, Message ?? Value));
                    await Maps.SetMapValueAsync(b ? ControlMapState.True : ControlMapState.False, Maper, data: Data);
                    return !b;
                // Only ActionSheetItem entries of TypeParameters are offered. The sheet uses
                // Maper's navigation when it is a NavigableElement, otherwise the current page's,
                // and nothing is shown without items.
                case ControlMapType.ActionSheet:
                    var items = new List<ActionSheetItem>();
                    foreach (var item in TypeParameters)
                    {
                        if (item is ActionSheetItem aItem)
                        {
                            items.Add(aItem);
                        }
                    }

                    if(items.Count > 0)
                    {
                        var asp = new ActionSheetPage() { ActionElement = Maper };
                        asp.AddItems(items);
                        if (Maper is NavigableElement cPage)
                        {
                            asp.Show(cPage.Navigation);
                        } else
                        {
                            asp.Show(Common.PageInfo.CurrentPage.Navigation);
                        }
                    }

                    return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the map to every resolved target in turn: the method call, then the property
        /// path, then the BindingContext model. Afterwards it runs the Command, the named command
        /// and the Navigation. An error on one target is logged, and the loop moves on to the next.
        /// </summary>
        public async Task Execute()
        {
            var cViews = await GetMapViews();
            for (var i = 0; i < cViews.Count; i++)
            {
                var obj = cViews[i];
                Type type = null!;
                try
                {
                    if (obj != null)
                    {
                        object? rs = null;
                        type = obj.GetType();
                        if (!MethodName.IsNull())
                        {

                            MethodInfo? method = null;
                            // The last public method with the given name and at least one
                            // parameter decides the argument type; methods without parameters are
                            // never chosen.
                            foreach (var m in type.GetMethods())
                            {
                                if (m.Name == MethodName && m.GetParameters().Length > 0)
                                {
                                    method = m;
                                }
                            }

                            // A string parameter receives MapValue, and any other parameter type
                            // or an unresolved method receives Data.
                            var value = method?.GetParameters().One()?.ParameterType == typeof(string) ? MapValue : Data;
                            rs = obj.InvokeMethod(MethodName!, value)!;
                            if (!CheckResult.IsNull())
                            {
                                if ((rs?.ToString()) == CheckResult!.Trim())
                                {
                                    Actions.RunActions(obj);
                                    ApiCommands.RunCommands(Data, MapValue, rs);
                                }
                            }
                        }

                        // A dotted PropertyName walks nested objects. pInfo ends as the last
                        // property and pOwner as the object holding it.
                        if (!PropertyName.IsNull())
                        {
                            var ps = PropertyName!.Split('.');
                            PropertyInfo? pInfo = null;
                            object? pOwner = obj;
                            if (ps.Length == 1)
                            {
                                pInfo = type.GetProperty(PropertyName!);
                            }
                            else
                            {
                                pInfo = type.GetProperty(ps[0]);
                                var oValue = obj!.GetProperty(ps[0]);
                                // Example: "Field.Data" reads obj.Field, then looks up Data on
                                // that object, which becomes pOwner; intermediate objects are read
                                // only for segments before the last.
                                for (var p = 1; p < ps.Length; p++)
                                {
                                    if (pInfo == null)
                                        break;
                                    pInfo = oValue?.GetType().GetProperty(ps[p]);
                                    pOwner = oValue;
                                    if (p != ps.Length - 1)
                                    {
                                        if (pInfo != null && pInfo.CanRead)
                                        {
                                            oValue = pInfo.GetValue(oValue);
                                        }
                                    }
                                }

                            }

                            // A CheckResult match here returns from Execute, which skips the
                            // remaining targets, Command and Navigation.
                            if (!CheckResult.IsNull() && pInfo != null && pInfo.CanRead)
                            {
                                // The read uses the nested owner, so a dotted path reads the
                                // object that holds the last property.
                                rs = pInfo.GetValue(pOwner);
                                if ((rs?.ToString()) == CheckResult!.Trim())
                                {
                                    Actions.RunActions(obj);
                                    ApiCommands.RunCommands(Data, MapValue, rs);
                                    return;
                                }
                            }

                            // Write precedence: toggle a bool, assign Data when the types match
                            // exactly, set Field inside a dictionary property, assign the
                            // formatted Format, or else assign MapValue.
                            if (pInfo != null && pInfo.CanWrite)
                            {
                                if (IsReverseValue && pInfo.PropertyType == typeof(bool) && pInfo.CanRead)
                                {
                                    pInfo.SetValue(pOwner, !((bool)pInfo.GetValue(pOwner)!));
                                }
                                else if (pInfo.PropertyType == Data?.GetType())
                                {
                                    pInfo.SetValue(pOwner, Data);
                                }
                                else if (pInfo.PropertyType == typeof(Dictionary<string, string>) && !Field.IsNull() && !MapValue.IsNull())
                                {
                                    var cData = new Dictionary<string, string>();
                                    if (pInfo.CanRead)
                                    {
                                        if (pInfo.GetValue(pOwner) is Dictionary<string, string> dic)
                                        {
                                            cData = dic;
                                        }
                                    }
                                    cData[Field!] = MapValue!;
                                    pInfo.SetValue(pOwner, cData);
                                }
                                else if (!Format.IsNull() && DataDictionary != null)
                                {
                                    var value = StringFormat.Format(Format, DataDictionary);
                                    if (pInfo.PropertyType == typeof(bool))
                                    {
                                        obj!.SetProperty(PropertyName, MapValue.BoolEquals(value));
                                    }
                                    else
                                    {
                                        obj!.SetProperty(PropertyName, value);
                                    }
                                }
                                else
                                {
                                    obj!.SetProperty(PropertyName, MapValue);
                                }
                            }
                        }

                        // After the view itself, its BindingContext can receive ModelProperty and
                        // have ModelMethod invoked.
                        if (obj.BindingContext != null)
                        {
                            var objVM = obj.BindingContext;
                            if (!ModelProperty.IsNull())
                            {
                                if (!Format.IsNull() && DataDictionary != null)
                                {
                                    var value = StringFormat.Format(Format, DataDictionary);
                                    objVM!.SetProperty(ModelProperty!, value);
                                }
                                else
                                {
                                    objVM!.SetProperty(ModelProperty!, MapValue);
                                }
                            }

                            if (!ModelMethod.IsNull())
                            {
                                objVM!.InvokeMethod(ModelMethod!, Data ?? MapValue!);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Essentials.Common.WriteError(e);
                }
            }

            Command?.Execute(Data);

            if (!CommandName.IsNull())
            {
                // CommandName is looked up on this map's own BindingContext, not on the targets.
                var cCommand = BindingContext?.GetProperty(CommandName!) as Command;
                if (cCommand != null)
                {
                    cCommand.Execute(Data);
                }
            }
            // The Navigation's parent defaults to Maper, and navigation starts from Maper when it
            // can navigate, otherwise from the current page.
            if (this.Navigation != null)
            {
                var cpage = Maper as NavigableElement ?? Common.PageInfo.CurrentPage;
                if (this.Navigation.Parent == null)
                    this.Navigation.Parent = this.Maper;
                this.Navigation.NavigationAction(cpage, DataDictionary);
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone shares the TypeParameters, Maps,
        /// Actions and ApiCommands lists and the Data object with this map.
        /// </summary>
        public ControlMap Clone()
        {
            return MemberwiseClone() as ControlMap;
        }
    }
}
