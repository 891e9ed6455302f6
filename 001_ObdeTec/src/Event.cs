/*
 * Lets callers attach callbacks to event types and run them in order, and builds configured
 * triggers that post to APIs, send push notifications, navigate, update records, run scripts or
 * ask the user, depending on their Handle. ProEvents keys a ProEvent list by EventType. Each
 * ProEventData entry knows its parent list, so it can remove itself after a single run or after
 * throwing. A Trigger takes its data from the run parameters, then the bound model, then the page.
 * TriggerList passes its field, page and program settings to every trigger it holds, and runs the
 * matching triggers one after another. SaveConfirm connects the two parts by adding a BeforeSave
 * handler that blocks the save until a popup button is clicked.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    #region 事件

    /// <summary>
    /// 事件執行結果
    /// </summary>
    public class ProEvents
    {
        /// <summary>
        /// 事件列表
        /// </summary>
        private Dictionary<EventType, ProEvent> Events = new Dictionary<EventType, ProEvent>();

        /// <summary>
        /// A handler of this kind can veto the run: returning false sets IsCheck to false, and the
        /// remaining handlers for the event are skipped.
        /// </summary>
        public delegate bool ProEventDelegate(ApiDatas ad = null);

        /// <summary>
        /// 獲取事件結果
        /// </summary>
        /// <param name="et"></param>
        /// <returns></returns>
        public ProEvent this[EventType et]
        {
            // Uses the dictionary indexer directly, so an event type that never had a handler
            // added throws KeyNotFoundException instead of returning null.
            get { return Events[et]; }
        }

        /// <summary>
        /// 添加事件
        /// </summary>
        /// <param name="et"></param>
        /// <param name="ped"></param>
        /// <param name="index"></param>
        public void AddEvent(EventType et, ProEventDelegate ped, int index = -1)
        {
            // The three delegate overloads each wrap their callback in a single slot of
            // ProEventData and share the duplicate check and insertion logic below.
            AddEvent(et, new ProEventData { Delegate = ped }, index);
        }

        public void AddEvent(EventType et, Action act, int index = -1)
        {
            AddEvent(et, new ProEventData { Action = act }, index);
        }

        public void AddEvent(EventType et, Action<ApiDatas> act, int index = -1)
        {
            AddEvent(et, new ProEventData { ActionDatas = act }, index);
        }

        public void AddEvent(EventType et, ProEventData ed, int index = -1)
        {
            // Gets the handler list for this event type from GetOrNew, and attaches the new entry
            // to that list.
            var list = Events.GetOrNew(et);

            // A callback already registered for this event type is ignored, whichever of the three
            // slots holds it. The Contains methods return false for null, so the empty slots of ed
            // never match.
            if (list.Contains(ed.Action) || list.Contains(ed.ActionDatas) || list.Contains(ed.Delegate))
                return;

            // The parent link is what lets the entry remove itself later, from Run or from
            // RemoveEvent.
            ed.Parent = list;

            //指定位置添加
            if (index >= 0)
            {
                // List.Insert throws ArgumentOutOfRangeException when index is greater than the
                // current count, so index 0 is always valid. SaveConfirm uses 0 to run first.
                list.Actions.Insert(index, ed);
            }
            else
            {
                list.Actions.Add(ed);
            }
        }

        /// <summary>
        /// 移除事件
        /// </summary>
        /// <param name="et"></param>
        /// <param name="act"></param>
        public void RemoveEvent(EventType et, Action act = null)
        {
            var es = Events.Get2(et);
            if (es == null) return;

            // Removes every entry whose Action equals act. With the default null, this also
            // matches entries registered through the other two overloads, because their Action
            // slot is empty.
            es.Actions.Each(d =>
            {
                if (d.Action == act)
                    d.Remove();
            });
        }

        public void RemoveEvent(EventType et, Action<ApiDatas> act)
        {
            var es = Events.Get2(et);
            if (es == null) return;

            es.Actions.Each(d =>
            {
                if (d.ActionDatas == act)
                    d.Remove();
            });
        }

        public void RemoveEvent(EventType et, ProEventDelegate ped)
        {
            var es = Events.Get2(et);
            if (es == null) return;

            es.Actions.Each(d =>
            {
                if (d.Delegate == ped)
                    d.Remove();
            });
        }

        /// <summary>
        /// 执行事件
        /// </summary>
        /// <param name="et"></param>
        /// <param name="pars">参数</param>
        public bool RunEvent(EventType et, ApiDatas pars = null)
        {
            // An event type with no handlers counts as passed, so callers can gate work on
            // RunEvent without registering anything first.
            if (!Events.ContainsKey(et)) return true;

            Events[et].Run(pars);

            // Returns IsCheck rather than Run's return value. A handler can set IsCheck directly,
            // as SaveConfirm does, and the result must include that.
            return Events[et].IsCheck;
        }

        /// <summary>
        /// 清空所有事件
        /// </summary>
        public void ClearEvents()
        {
            Events.Clear();
        }

        /// <summary>
        /// 事件类
        /// </summary>
        public class ProEvent
        {
            /// <summary>
            /// The entries run in list order, so where an entry sits decides when it runs and which
            /// later entries a veto can stop.
            /// </summary>
            public List<ProEventData> Actions = new List<ProEventData>();

            /// <summary>
            /// Run resets this to true before each pass. A Delegate returning false clears it, and
            /// so can code that writes to it directly.
            /// </summary>
            public bool IsCheck = true;

            public bool Contains(Action act)
            {
                if (act != null)
                    foreach (var item in Actions)
                        if (item.Action == act)
                            return true;

                return false;
            }

            public bool Contains(Action<ApiDatas> act)
            {
                if (act != null)
                    foreach (var item in Actions)
                        if (item.ActionDatas == act)
                            return true;

                return false;
            }

            public bool Contains(ProEventDelegate ped)
            {
                if (ped != null)
                    foreach (var item in Actions)
                        if (item.Delegate == ped)
                            return true;

                return false;
            }

            public void Clear()
            {
                Actions.Clear();
            }

            public bool Run(ApiDatas d = null)
            {
                try
                {
                    // Entries tied to a page run only on that page. The page ID comes from the
                    // run's data, or else from the current program.
                    var pageID = d?.PageID ?? Common.CurrentPro?.PageID;

                    IsCheck = true;
                    // Loops over a snapshot, because entries can remove themselves from Actions
                    // during the loop, once-only or failing ones, and changing a List during
                    // foreach would throw.
                    foreach (var item in Actions.ToArray())
                    {
                        try
                        {
                            // The veto is checked before each entry, so the entry that cleared
                            // IsCheck still finishes its own once-only removal. The entries after
                            // it do not run.
                            if (!IsCheck)
                                return IsCheck;

                            // An entry with no PageID runs on every page.
                            if (!item.PageID.IsNull() && item.PageID != pageID)
                                continue;

                            // All three slots are invoked in turn when more than one is set. Only
                            // the Delegate's result changes IsCheck.
                            item.Action?.Invoke();
                            item.ActionDatas?.Invoke(d);

                            var b = item.Delegate?.Invoke(d);
                            if (b != null) IsCheck = b.Value;

                            // Once-only entries are removed after their first run, including a run
                            // that vetoed.
                            if (item.IsSingle)
                            {
                                item.Remove();
                            }
                        }
                        catch (Exception er)
                        {
                            // A handler that throws is removed, so it cannot fail on every later
                            // run. The loop then goes on with the next entry.
                            item.Remove();
                            er.ToString().WriteLine();
                        }
                    }

                    return IsCheck;
                }
                catch (Exception er)
                {
                    er.WriteError();
                    return false;
                }
            }
        }

        /// <summary>
        /// 事件
        /// </summary>
        public class ProEventData
        {
            /// <summary>
            /// Set by AddEvent, and Remove needs it. An entry built by hand and never added has no
            /// parent, so Remove does nothing.
            /// </summary>
            public ProEvent Parent;
            public Action Action;
            public Action<ApiDatas> ActionDatas;
            public ProEventDelegate Delegate;
            /// <summary>
            /// When set, Run skips this entry unless the run's page ID matches it.
            /// </summary>
            public string PageID;

            public Page Page;

            /// <summary>
            /// 是否執行後刪除
            /// </summary>
            public bool IsSingle;

            public ProEventData()
            {
                // Captures the page that is current when the entry is created, not when it runs.
                Page = Common.PageInfo.CurrentPage;
            }

            public void Remove()
            {
                // Removal is by reference, and it is safe to repeat because List.Remove returns
                // false when the entry is already gone.
                Parent?.Actions.Remove(this);
            }
        }
    }
    #endregion

    #region 觸發器
    /// <summary>
    /// 觸發器
    /// </summary>
    [ContentProperty(nameof(Trigger.Value))]
    public class Trigger : Element
    {
        /// <summary>
        /// These context fields can also be overwritten by the parameters passed to
        /// RunTriggerAsync, and the new values stay on the trigger for later runs.
        /// </summary>
        public ProgramSettings Pro;
        public FieldSettings FieldSetting;
        public PageSettings PageSetting;
        public Action Action;

        /// <summary>
        /// 觸發項目
        /// </summary>
        public Element Element { get; set; }

        /// <summary>
        /// 設定執行時間
        /// </summary>
        public TriggerType Type { get; set; }

        /// <summary>
        /// 字符串
        /// </summary>
        public string HandleStr { get; set; }

        /// <summary>
        /// 條件 &lt;&gt;,=,&gt;,&lt;
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// 字段
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// The URL or key that the Handle acts on. Create fills it from Field when no Target is
        /// given.
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Api
        /// </summary>
        public string Api 
        { 
            get => Value;
            // The setter stores the SignParse result in Value, so reading Api returns the
            // processed string and not what was assigned.
            set => Value = value.SignParse(); 
        }

        /// <summary>
        /// 值2
        /// </summary>
        public string Value2 { get; set; }

        /// <summary>
        /// With no Handle set, or one that cannot be parsed, a trigger runs Value as script.
        /// </summary>
        public TriggerHandle Handle { get; set; } = TriggerHandle.JavaScript;

        /// <summary>
        /// A delay in milliseconds before the trigger runs. Zero or less, including the default -1,
        /// means no delay.
        /// </summary>
        public int Delay { get; set; } = -1;

        /// <summary>
        /// 值
        /// </summary>
        /// <param name="set"></param>
        /// <param name="fs"></param>
        /// <returns></returns>
        public static Trigger Create(Dictionary<string, string> set, FieldSettings fs = null)
        {
            // Builds a trigger from a flat key/value map, such as one XML element or JSON object
            // per trigger. Missing keys leave properties as whatever set.Get returns.
            var d = new Trigger
            {
                Field = set.Get("Field"),
                Target = set.Get("Target"),
                Method = set.Get("Method"),
                Value = set.Get("Value"),
                Value2 = set.Get("Value2"),
                HandleStr = set.Get("Handle"),
                FieldSetting = fs
            };

            // Target falls back to Field, so a trigger that names only a field acts on that field.
            if (d.Target.IsNull()) d.Target = d.Field;
            // If Type is missing or cannot be parsed, the property keeps its enum default, so such
            // a trigger matches only RunTriggersAsync calls that ask for that default type.
            if (Enum.TryParse(set.Get("Type"), out TriggerType t))
                d.Type = t;

            // The raw Handle string is kept in HandleStr. Only a name that parses replaces the
            // JavaScript default.
            if (Enum.TryParse(set.Get("Handle"), out TriggerHandle t2))
                d.Handle = t2;
            return d;
        }

        public async Task<ApiDatas> RunTriggerAsync(params object[] parameters)
        {
            if (Delay>0)
                await Task.Delay(Delay);

            var ad = new ApiDatas();

            IModel m = null;
            List<Dictionary<string, string>> m2 = null;
            // Resolved before the parameters are read, so a PageSettings passed in this call does
            // not change cp for this run. It only updates the field.
            var cp = PageSetting?.ContentPage ?? Common.PageInfo.CurrentPage2;

            Dictionary<string, string> data = null;
            // Parameters are sorted by runtime type, and a later one of the same type overwrites
            // an earlier one. A null parameter matches no case.
            foreach (var item in parameters)
                switch (item)
                {
                    case Dictionary<string, string> d:
                        data = d;
                        break;
                    case IModel d:
                        m = d;
                        break;
                    case List<Dictionary<string, string>> d:
                        m2 = d;
                        break;
                    case PageSettings ps:
                        PageSetting = ps;
                        break;
                    case ProgramSettings p:
                        Pro = p;
                        break;
                    case Element e:
                        Element = e;
                        break;
                }

            // Without a model parameter, a model set as the trigger's BindingContext is used.
            if (m == null)
            {
                if (BindingContext is IModel m3)
                {
                    m = m3;
                }
            }

            // Data comes from the dictionary parameter first, then the model's Data, then the
            // page's Data.
            data ??= m?.Data ?? cp?.Data;
            try
            {
                switch (Handle)
                {
                    case TriggerHandle.PostApi:
                        {
                            // Posts to the formatted Value URL and replaces data with the Data of
                            // the parsed response. A failed parse leaves data null.
                            data = ApiDatas.Parse((await Request.PostAsync(Value.SignParse().Format(data)))?.ToString())
                                ?.Data;

                            // A JSON Value2 is a template for the result. It is formatted with the
                            // response data, and the result becomes the trigger's data.
                            if (Value2.IsJson())
                                data = Value2.SignParse().Format(data).ToDictionary();

                            ad.Data = data;
                        }
                        break;
                    case TriggerHandle.PushNotification:
                        {
                            //抽象例外处理
                            if (Target.IsNull())
                                Target = "support/push/pushNotificationGroup";

                            // Group notifications need a noticeGroupId. When none is present, the
                            // groups are looked up by building and one post is sent per group.
                            if (Target.IndexOf("pushNotificationGroup") != -1
                                && data.Get("noticeGroupId").IsNull())
                            {
                                // Without a building there is no group to find, so the trigger
                                // returns null, which the type-based runner treats as nothing
                                // done.
                                if (data.Get("buildingId").Value().IsNull())
                                {
                                    return null;
                                }
                                else
                                {
                                    // The lookup API can be replaced in the program's XAML under
                                    // Apis/NoticeGroup. Otherwise the built-in template fills in
                                    // buildingId and codeNoticeEvent from data.
                                    var api = Common.Xaml?.Root?.Element("Apis")?.Element("NoticeGroup")?.Value;
                                    //獲取notice group Api
                                    if (api.IsNull())
                                        api = "baseinfo/noticeGroup/getAll?buildingId=@@buildingId#r@@&codeNoticeEvent=@@codeNoticeEvent#r@@";

                                    // The group list is fetched synchronously, and the title and
                                    // content below come from Value and Value2 formatted with the
                                    // same data.
                                    var lists = Request.GetList(api.SignParse().Format(data));

                                    //有綁定的資訊
                                    Dictionary<string, string> ds = new Dictionary<string, string>
                                    {
                                        { "title", Value.Format(data) },
                                        { "content", Value2.Format(data) },
                                        { "proId", Common.CurrentPro?.ProID },
                                        { "id", data.Get("id") }
                                    };

                                    // A copy keeps the page's data without a noticeGroupId, so a
                                    // second run sends to each group again.
                                    data = new Dictionary<string, string>(data);
                                    foreach (var item in lists)
                                    {
                                        ds["noticeGroupId"] = item.Get("id");
                                        // noticeGroupId is also written into the copy so that the
                                        // target URL can use it when it is formatted for each
                                        // group.
                                        data["noticeGroupId"] = item.Get("id");
                                        Request.Post<string>(Target.SignParse().Format(data), ds);
                                    }
                                }
                            }
                            else
                            {
                                // Without the group lookup, the formatted Target is posted alone,
                                // with no body.
                                Request.Post(Target.SignParse().Format(data));
                            }
                        }
                        break;
                    case TriggerHandle.SaveConfirm:
                        {
                            // SaveConfirm needs a page to read data from. Without one the trigger
                            // returns null and nothing is registered.
                            if (cp == null) return null;
                            SaveConfirm(data, cp);
                        }
                        break;
                    case TriggerHandle.Navigation:
                        {
                            // Navigation is awaited, so the triggers after this one run only after
                            // the push completes.
                            await new NavigationData
                            {
                                Target = Target,
                                Data = data,
                                Name = Value
                            }.Push().ConfigureAwait(false);
                        }
                        break;
                    case TriggerHandle.Update:
                        {
                            // The same formatted URL serves two uses: as the update API, and,
                            // parsed, as the source of the id and the values to change.
                            var api = Value.SignParse().Format(data);
                            var dic = Value.SignParse().Format(data).GetUrlDictionary();
                            var id = dic.Get("id");
                            // For example, if the formatted URL yields id=5 and status=2, record 5
                            // is fetched, status is blended into it, and the merged record is
                            // sent. No id, or no record, ends the case and returns the empty
                            // result.
                            if (id.IsNull()) break;

                            var d2 = Request.GetDataById(api, id);
                            if (d2.IsNull()) break;

                            // id is taken out first so that blending leaves the fetched record's
                            // id as it is.
                            dic.Remove("id");
                            d2 = d2.Blend(dic);
                            Request.UpdateAsync(api, d2);
                        }
                        break;
                    case TriggerHandle.JavaScript:
                        {
                            // The script sees the data, the row list, the model and every context
                            // setting. Its element is the one passed in, or the parent, or the
                            // field's control.
                            var mjs = new MyJavaScript
                            {
                                Data = data,
                                Datas = m2,
                                Model = m,
                                Pro = Pro,
                                Field = FieldSetting,
                                PageSetting = PageSetting,
                                Action = Action,
                                Element = Element ?? Parent ?? FieldSetting?.Control as Element,
                            };

                            // The script runs on a thread-pool thread, so the UI thread is not
                            // blocked while it executes.
                            var reslut = await Task.Run(() => mjs.Execute(Value));

                            // A field trigger writes its script result into the control. Otherwise
                            // a result of "false", in any case, marks the run as failed so the
                            // runners stop.
                            if (reslut != null)
                            {
                                if (FieldSetting?.Control != null)
                                {
                                    FieldSetting.Control.Value = reslut;
                                }
                                else if (reslut.ToLower() == "false")
                                    return new ApiDatas { IsSuccess = false };
                            }

                            // Returns directly, so the empty ad and the catch's failure result are
                            // not used for successful scripts.
                            return new ApiDatas { Result = reslut };
                        }
                    case TriggerHandle.Confirm:

                        // The dialog's answer becomes IsSuccess, so a declined confirm stops the
                        // triggers after it in the runners.
                        return new ApiDatas() { IsSuccess = await MessageBox.ConfirmAsync(string.Empty, Value) };

                    case TriggerHandle.Pop:
                        {
                            // The pop is started but not awaited, and the trigger returns the
                            // empty success result straight away.
                            cp.Navigation.PopAsync();
                        }
                        break;
                    case TriggerHandle.Check:
                        {
                            // A check passes when the query returns no rows. Any row means
                            // failure, and Value2 is the message shown to the user.
                            var result2 = await Request.GetListAsync(Value.SignParse().Format(data));
                            if (result2?.Count > 0)
                            {
                                // Without a configured message, one row with one column supplies
                                // the message, for example a row {msg: "Duplicate"} gives
                                // "Duplicate". The value is stored in Value2, so it is reused on
                                // later runs. An empty value lets the check pass.
                                if (Value2.IsNull() && result2.Count == 1 && result2[0].Keys.Count == 1)
                                {
                                    Value2 = result2[0].Values.First();
                                    if (Value2.IsNull())
                                        break;
                                }

                                MessageBox.Show(Value2, null);
                                return new ApiDatas { IsSuccess = false, ErrorDetail = Value2, ErrorMsg = Value2 };
                            }
                        }
                        break;
                    // Handles with nothing to run here fall through and return the empty result.
                    case TriggerHandle.IsVisible:
                    case TriggerHandle.Text:
                    case TriggerHandle.Source:
                    case TriggerHandle.TextColor:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception er)
            {
                er.WriteError();
                return new ApiDatas { IsSuccess = false, ErrorDetail = er.ToString(), ErrorMsg = er.Message };
            }

            return ad;
        }

        /// <summary>
        /// Adds a BeforeSave handler that shows a popup and vetoes the save until the popup's
        /// confirm button saves the page.
        /// </summary>
        public void SaveConfirm(Dictionary<string, string> data, IContentPage cp)
        {
            // Shared by the handler and the button callback. While it is true the handler steps
            // aside, so a save started from the button is not blocked again by its own popup.
            bool isClicked = false;
            // Inserted at index 0 so that it runs before every other BeforeSave handler, and its
            // veto stops them. Pro must be set for anything to be added.
            Pro?.Event.AddEvent(EventType.BeforeSave, () =>
            {
                var ds = GetData(cp, data);

                // Besides the button case, the popup is shown only when CheckValue accepts the
                // merged form data.
                if (isClicked || !CheckValue(this, ds))
                    return;

                var view = Pro.Xaml.GetXaml(Target).Format(ds).XamlView();

                var p = new MyPopup(view);

                p.Show();

                // Value2 names the view inside the popup that confirms. Target names the XAML
                // template, which is formatted with the form data.
                if (view.FindByName(Value2) is View v)
                    v.Clicked(() =>
                    {
                        // The flag is set before the page save and cleared after the popup closes,
                        // so it covers only the save started by this click.
                        isClicked = true;
                        if (cp is Views.Api.EditApiPage cp2)
                            cp2.BtnSave_Clicked(null, null);

                        p.Close();

                        isClicked = false;
                    });

                // Clearing IsCheck directly makes Run stop before the next handler, and RunEvent
                // report false, so the save does not go ahead.
                Pro.Event[EventType.BeforeSave].IsCheck = false;
            }, 0);
        }

        /// <summary>
        /// 獲取提交的塞選項目
        /// </summary>
        public Dictionary<string, string> GetData(IContentPage cp, Dictionary<string, string> data)
        {
            // A null data falls back to the page's data. For example, page data {a:1} with form
            // data {b:2} gives both keys after Blend.
            var val = data ?? cp.Data;

            if (Pro is ProgramSettings pro)
            {
                var ds = pro.GetFormDatas(true, false);
                // If there is no page data, the form data alone is used.
                val = val.IsNull() ? ds : val.Blend(ds);
            }

            return val;
        }

        [Obsolete("過時了，改用JavaScript")]
        public bool CheckValue(Trigger t, Dictionary<string, string> d)
        {
            // The field value is compared with the trigger's Value formatted with the same data. A
            // missing or empty field value fails the check.
            var field = t.Field;
            var val = t.Value.Format(d);

            var val2 = d.Get(field, "");
            // A JSON value is reduced to the value that ApiHelper.GetField reads from it for this
            // field.
            if (val2.IsJson()) val2 = ApiHelper.GetField(field).GetValue(val2);
            if (val2.IsNull()) return false;
            switch (t.Method)
            {
                case "<>":
                    if (val2 == val) return false;
                    break;
                case "=":
                    if (val2 != val) return false;
                    break;
                case ">":
                    // These comparisons are string comparisons, not numeric ones.
                    if (val2.CompareTo(val) == -1) return false;
                    break;
                case "<":
                    if (val2.CompareTo(val) == 1) return false;
                    break;
                case "in":
                    // Value is a comma-separated list. For example, Value "A,B" accepts a field
                    // value "B" and rejects "C". No trimming is done, so "A, B" does not contain
                    // "B".
                    if (!val.Split(',').ToList().Contains(val2))
                        return false;
                    break;
                case "notin":
                    if ((val.Split(',').ToList().Contains(val2)))
                        return false;
                    break;
                case "between":
                    //6,7
                    var vals = val2.Split(',');
                    // Here the field value holds the bounds and Value is the number tested. For
                    // example, field "6,7" with Value "6.5" passes. Text that cannot be parsed
                    // becomes 0, and a field with fewer than two parts passes.
                    if (vals.Length >= 2)
                    {
                        double.TryParse(val, out double x);
                        double.TryParse(vals[0], out double x1);
                        double.TryParse(vals[1], out double x2);
                        if (!(x >= x1 && x <= x2))
                            return false;
                    }
                    break;
                default:
                    break;
            }
            return true;
        }
    }

    public class TriggerList : MyList<Trigger>
    {
        private FieldSettings _Field;
        private ProgramSettings _Pro;

        public FieldSettings Field
        {
            get => _Field;
            set
            {
                // A null is ignored, so the triggers keep their settings. A non-null field also
                // resets each trigger's page to that field's page.
                if (value == null) return;
                _Field = value;
                foreach (var item in this)
                {
                    item.FieldSetting = value;
                    item.PageSetting = value.PageSetting;
                }
            }
        }

        /// <summary>
        /// Write-only. It only updates the triggers already in the list, so triggers added later do
        /// not get this page.
        /// </summary>
        public PageSettings Page
        {
            set
            {
                if (value == null) return;
                foreach (var item in this)
                {
                    item.PageSetting = value;
                }
            }
        }

        public ProgramSettings Pro
        {
            // Without an explicit program, the field's parent program is used.
            get => _Pro ?? Field?.Parent;
            set
            {
                // Each trigger gets the resolved Pro, so assigning null still passes on the
                // field's parent program when there is one.
                _Pro = value;
                foreach (var item in this)
                {
                    item.Pro = Pro;
                }
            }
        }

        /// <summary>
        /// Hides the base Add, so the field and program are copied only when the call is made on a
        /// TriggerList variable.
        /// </summary>
        public new Trigger Add(Trigger t)
        {
            base.Add(t);
            t.FieldSetting = Field;
            t.Pro = Pro;
            return t;
        }

        /// <summary>
        /// 新建對應
        /// </summary>
        /// <param name="json"></param>
        public static implicit operator TriggerList(string json)
        {
            // Converts configuration JSON into triggers. Errors are logged and the triggers
            // created so far are kept.
            var rl = new TriggerList();
            try
            {
                if (!json.IsNull())
                {
                    // A single JSON object is wrapped into a one-item array, so both an object and
                    // an array of triggers are accepted.
                    if (json.IsJson()) json = "[" + json + "]";

                    if (json.IsList())
                        json.ConvertList().Each(d =>
                        {
                            rl.Add(Trigger.Create(d));
                        });
                }
            }
            catch (Exception er)
            {
                er.WriteError();
            }

            return rl;
        }

        public async Task<ApiDatas> RunTriggersAsync(TriggerType type, params object[] parameters)
        {
            // An empty or null list counts as success for type-based runs, while the other two
            // overloads return null.
            if (this.IsNull())
                return new ApiDatas { IsSuccess = true };

            var ad = new ApiDatas();

            // Triggers run one at a time in list order, and each one is awaited before the next
            // starts.
            foreach (var item in this)
            {
                if (item.Type == type)
                {
                    var d = await item.RunTriggerAsync(parameters);
                    // A trigger that had nothing to do (a push without a building) returns null.
                    if (d == null) continue;
                    ad.Merge(d);
                    // Stops at the first trigger that fails; the merged result still includes the
                    // data from that failure. A trigger that did nothing (null, as a push with no
                    // building) has not failed.
                    if (d?.IsSuccess == false)
                        break;
                }
            }

            return ad;
        }

        /// <summary>
        /// Runs only the triggers with the given handle and stops at the first failure. The failing
        /// result is still merged into the return value.
        /// </summary>
        public async Task<ApiDatas> RunTriggersAsync(TriggerHandle handle, params object[] parameters)
        {
            if (this.IsNull())
                return null;

            var ad = new ApiDatas();

            foreach (var item in this)
            {
                if (item.Handle == handle)
                {
                    var d = await item.RunTriggerAsync(parameters);
                    ad.Merge(d);
                    if (!d.IsSuccess)
                        break;
                }
            }

            return ad;
        }

        /// <summary>
        /// Runs every trigger, whatever its type or handle, with the given data, until one fails.
        /// </summary>
        public async Task<ApiDatas> RunTriggersAsync(Dictionary<string, string> data = null)
        {
            if (this.IsNull())
                return null;

            var ad = new ApiDatas();

            try
            {
                // The same key is used to close the progress indicator, and CloseProgress is
                // called after the catch, so it also closes when a trigger throws.
                MessageBox.OpenProgress(null, "RunTriggersAsync");
                foreach (var item in this)
                {
                    // A null data matches no parameter case, so each trigger falls back to its
                    // model's or page's data.
                    var d = await item.RunTriggerAsync(data);
                    ad.Merge(d);
                    if (!d.IsSuccess)
                        break;
                }
            }
            catch (Exception er)
            {
                er.WriteError();
            }

            MessageBox.CloseProgress("RunTriggersAsync");
            return ad;
        }

        /// <summary>
        /// Runs triggers written as XML for a state. Each child element of el, or of its Triggers
        /// child, holds one trigger, with one sub-element per setting.
        /// </summary>
        public static void RunTriggers(TriggerType state, System.Xml.Linq.XElement el, Dictionary<string, string> data = null)
        {
            try
            {
                if (el == null) return;

                // Both layouts are accepted: triggers directly under el, or wrapped in a Triggers
                // element.
                var triggersEl = el.Element("Triggers");
                if (triggersEl != null) el = triggersEl;

                el.Elements().Each(async el2 =>
                {
                    var dic = new Dictionary<string, string>();
                    // Each sub-element name becomes a key. A repeated name keeps the last value.
                    el2.Elements().Each(el3 =>
                    {
                        dic[el3.Name.ToString()] = el3.Value;
                    });

                    var t2 = Trigger.Create(dic);

                    // The trigger gets its own settings dictionary as data, so templates in Value
                    // and Target are formatted from the trigger's own settings.
                    if (t2.Type == state)
                        await t2.RunTriggerAsync(dic);
                });
            }
            catch (Exception er)
            {
                er.WriteError();
            }
        }
    }
    #endregion
}
