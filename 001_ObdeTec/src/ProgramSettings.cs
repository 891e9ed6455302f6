/*
 * Holds one program's configuration (its pages, the fields on each page, XAML settings and events)
 * and drives the form built from it. CreateAsync fetches the remote setting records, builds
 * PageSettings and FieldSettings keyed by page ID, links ChangeBy dependencies, loads the XAML and
 * turns its ProEvent elements into event delegates. BuildForm places the layouts of a page's
 * fields and starts SetValues, which fills controls from defaults, page data or an API, and then
 * applies read-only rules through SetPermission. GetFormDatas and GetData read controls back into
 * a string dictionary, CheckDatas validates it, and SaveData runs BeforeSave events and validation
 * before saving. Most lookups follow PageID, which starts as "Head".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelretraCommon;
using WelretraCommon.Models;
using ObdeTec.Controls;
using ObdeTec.Models;
using ObdeTec.Resources;
using Xamarin.Forms;
using static WelretraCommon.Essentials.Common;
using System.Xml.Linq;
using Xamarin.Essentials;

namespace ObdeTec
{
    /// <summary>
    /// 單據程式類別
    /// </summary>
    public class ProgramSettings
    {
        #region Attributes
        /// <summary>
        /// SetValues sets this to true while it writes control values. It sets it back to false
        /// when it ends, including after an exception it catches.
        /// </summary>
        public bool IsRunning = false;
        /// <summary>
        /// Request物件傳遞的資料
        /// </summary>
        public ApiDatas ApiDatas;

        #endregion

        #region Constructors

        /// <summary>
        /// Cached permissions. The ApiPermission getter fills this on first read, using ProID.
        /// </summary>
        ApiPermission _ApiPermission;
        /// <summary>
        /// Backing store for Fields, keyed first by page ID and then by field name. It is created
        /// empty on first read if it was never assigned.
        /// </summary>
        Dictionary<string, Dictionary<string, FieldSettings>> _Fields;
        /// <summary>
        /// Backing list for AllFields, built on its first read.
        /// </summary>
        List<FieldSettings> _AllFields;
        /// <summary>
        /// 程式ID
        /// </summary>
        public string ProID
        {
            get;
            set;
        }

        /// <summary>
        /// 程式名稱
        /// </summary>
        public string ProName
        {
            get;
            set;
        }

        /// <summary>
        /// 程式類別
        /// </summary>
        public ProType ProType
        {
            get;
            set;
        }

        /// <summary>
        /// 表格名稱
        /// </summary>
        public string TableName
        {
            get;
            set;
        }

        /// <summary>
        /// 主表不用加 表身名稱
        /// </summary>
        public string BodyTableName
        {
            get;
            set;
        }

        /// <summary>
        /// Layout的路徑
        /// </summary>
        public string Path
        {
            get;
            set;
        }

        public bool IsSingleRow
        {
            get;
            set;
        }

        /// <summary>
        /// 傳回頁面ID
        /// </summary>
        public string PageID
        {
            get;
            set;
        } = "Head";

        /// <summary>
        /// Typed view of PageID. Reading calls Enum.Parse, so a PageID that is not a PageIDType
        /// member name throws ArgumentException. Writing a member stores its name as PageID.
        /// </summary>
        public PageIDType PageType
        {
            get
            {
                return (PageIDType)Enum.Parse(typeof(PageIDType), this.PageID);
            }
            set
            {
                this.PageID = value.ToString();
            }
        }


        /// <summary>
        /// State of the current page's PageSettings. When there is no page for PageID, the getter
        /// reports Edit and the setter does nothing. Otherwise the setter writes the value through
        /// SetProperty under the name "State".
        /// </summary>
        public DataState State
        {
            get
            {
                return PageSettings.Get2(this.PageID)?.State ?? DataState.Edit;
            }
            set
            {
                var ps = PageSettings.Get2(this.PageID);
                if (ps == null) return;
                ps.SetProperty("State", value);
            }
        }

        /// <summary>
        /// 頁面資訊集合
        /// </summary>
        public Dictionary<string, PageSettings> PageSettings
        {
            get;
            set;
        } = new Dictionary<string, PageSettings>();

        /// <summary>
        /// The current page's settings; may be null when PageSettings has no entry for PageID.
        /// </summary>
        public PageSettings PageSetting
        {
            get
            {
                return PageSettings.Get2(this.PageID);
            }
        }

        /// <summary>
        /// 目前頁面的欄位
        /// </summary>
        public Dictionary<string, FieldSettings> Field
        {
            // Field map of the current page. It may be null when Fields has no entry for PageID,
            // so callers must check before enumerating.
            get
            {
                return Fields.Get2(this.PageID);
            }
        }

        /// <summary>
        /// 頁面欄位集合 義json的key為pageid向式儲存
        /// </summary>
        public Dictionary<string, Dictionary<string, FieldSettings>> Fields
        {
            get
            {
                // Because of lazy creation, Fields is never null when read, even after being
                // assigned null.
                if (_Fields == null) _Fields = new Dictionary<string, Dictionary<string, FieldSettings>>();
                return _Fields;
            }
            set { _Fields = value; }
        }

        /// <summary>
        /// 全部欄位
        /// </summary>
        public virtual List<FieldSettings> AllFields
        {
            get
            {
                // Flattens every page's field map once and keeps the list. Fields added to Fields
                // after the first read do not appear here.
                if (_AllFields == null)
                {
                    _AllFields = new List<FieldSettings>();
                    foreach (var pageid in this.Fields.Keys)
                        foreach (var fs in this.Fields[pageid].Values)
                            this._AllFields.Add(fs);
                }
                return _AllFields;
            }
        }

        /// <summary>
        /// 程式指令 key=pageid,呼叫的指令
        /// </summary>
        public Dictionary<string, List<string>> Command = new Dictionary<string, List<string>>();

        /// <summary>
        /// 色碼
        /// </summary>
        public List<Dictionary<string, string>> Colors = new List<Dictionary<string, string>>();

        /// <summary>
        /// 額外參數1
        /// </summary>
        public Dictionary<string, string> Other1 = new Dictionary<string, string>();

        /// <summary>
        /// Starts as an instance so that Xaml has a value before any assignment; the setter ignores
        /// null.
        /// </summary>
        XamlSettings _Xaml = new XamlSettings();

        public Dictionary<string, Dictionary<string, string>> GroupDatas = new Dictionary<string, Dictionary<string, string>>();

        public Dictionary<string, FieldSettings> DataMap = new Dictionary<string, FieldSettings>();

        /// <summary>
        /// Event registry that CreateAsync fills from ProEvent XAML elements; SaveData runs its
        /// BeforeSave events.
        /// </summary>
        public ProEvents Event = new ProEvents();

        /// <summary>
        /// xaml設定資料
        /// </summary>
        public XamlSettings Xaml
        {
            get { return _Xaml; }
            set {
                // A null assignment is ignored and the previous settings stay. A XamlSettings with
                // no XamlName takes ProID as read at the time of assignment, so ProID should be
                // set first.
                if (value != null)
                {
                    _Xaml = value;
                    XamlSettings vv = value;
                    if (vv.XamlName == null)
                    {
                        vv.XamlName = ProID;
                    }
                }
            }
        }

        /// <summary>
        /// 返回的頁面
        /// </summary>
        public Page ReturnPage
        {
            get;
            set;
        }

        /// <summary>
        /// ApI操作權限
        /// </summary>
        public ApiPermission ApiPermission
        {
            get
            {
                // Loaded on first read from Models.Program.GetApiPermission using the current
                // ProID. A value assigned through the setter is returned as it is. If the lookup
                // gives null, it runs again on the next read.
                if (_ApiPermission == null)
                    _ApiPermission = Models.Program.GetApiPermission(ProID);
                return _ApiPermission;
            }
            set { _ApiPermission = value; }
        }

        #endregion

        #region Methods

        public ProgramSettings() { }

        /// <summary>
        /// 以程式設定資料初始化
        /// </summary>
        /// <param name="d">程式設定</param>
        public ProgramSettings(Dictionary<string, string> d)
        {
            // A null dictionary leaves every property at its default.
            if (d == null) return;
            ProID = d.Get("ProID");
            ProName = d.Get("ProName");
            // ProName falls back to the "Name" entry when "ProName" is empty.
            if (ProName.IsNull())
            {
                ProName = d.Get("Name");
            }
            // Colors is replaced only when the key exists; otherwise the empty list stays.
            if (d.ContainsKey("Colors"))
            {
                Colors = d["Colors"].ConvertList();
            }
            ProType type;
            // A missing or unparsable ProType leaves the enum's default value, and that value then
            // decides the Path branch below.
            if (Enum.TryParse<ProType>(d.Get("ProType"), out type))
            {
                this.ProType = type;
            }
            // Report programs take Path from "ReportFile" and return early. All other types use
            // "Path".
            if (this.ProType == ProType.Report)
            {
                Path = d.Get("ReportFile");
                return;
            }
            Path = d.Get("Path");
        }

        /// <summary>
        /// 以遠端指定程式的設定初至化
        /// </summary>
        /// <param name="proid">程式代號</param>
        /// <returns></returns>
        public async static Task<ProgramSettings> CreateAsync(string proid, bool isLoadXaml = true)
        {
            try
            {


                // Requests every setting record for this program ID. An empty Setting gives a
                // blank ProgramSettings instead of an error.
                var apires = await A.Request.RequestSettingAsync("pro/appSetting/getAll?type=Pro", "proId", proid);
                if (apires.Setting.IsNull())
                {
                    return new ProgramSettings();
                }

                //獲得程式設定 PageSetting,Field
                var setting = apires.Setting.Deserialize<List<Dictionary<string, string>>>();
                // The first "Pro" record fills the basic properties through the dictionary
                // constructor. PageSettings and Fields are then replaced with fresh dictionaries.
                var pro = new ProgramSettings(setting["Pro"][0]) // 自訂開新單頁面Page 
                {
                    PageSettings = new Dictionary<string, PageSettings>(),
                    Fields = new Dictionary<string, Dictionary<string, FieldSettings>>()
                };
                if (setting.ContainsKey("Page"))
                {
                    // Each "Page" record becomes a PageSettings keyed by its PageID. It also gets
                    // an empty field map, so pages without fields still appear in Fields. A
                    // repeated PageID overwrites the earlier entry.
                    foreach (var pi in setting["Page"])
                    {
                        var ps = new PageSettings(pi, pro);
                        pro.PageSettings[ps.PageID] = ps;
                        pro.Fields[ps.PageID] = new Dictionary<string, FieldSettings>();
                    }
                }
                var changeFields = new List<FieldSettings>();
                if (setting.ContainsKey("Field"))
                {
                    foreach (var fi in setting["Field"])
                    {
                        // Each "Field" record becomes a FieldSettings. Its Parent is set to this
                        // program before fs.PageSetting is used on the Badge branch below.
                        var fs = A.Common.CreateField(fi);
                        fs.Parent = pro;
                        // A Badge field marks its page with HasBadge.
                        if (fs.ControlType == ControlType.Badge)
                        {
                            fs.PageSetting.HasBadge = true;
                        }
                        // Fields without a ValueField default to "id".
                        if (fs.ValueField.IsNull())
                        {
                            fs.ValueField = "id";
                        }
                        // GetOrNew creates the page's map when no "Page" record declared that
                        // page. When a field name repeats on one page, the last record wins.
                        pro.Fields.GetOrNew(fs.PageID)[fs.Field] = fs;
                        // Fields that name ChangeBy sources are collected here and linked only
                        // after every field exists, so the order of the records does not matter.
                        if (!fs.ChangeBy.IsNull())
                        {
                            changeFields.Add(fs);
                        }
                    }
                }

                foreach (var fs in changeFields)
                {
                    // ChangeBy is a comma-separated list of names looked up in fs.PageFields. For
                    // example, "a,b" sets IsChangeBy on fields a and b, and names with no match
                    // are skipped.
                    fs.ChangeBy.Split(',').Each(c =>
                    {
                        var find = fs.PageFields.Get2(c);
                        if (find != null)
                        {
                            find.IsChangeBy = true;
                        }
                    });
                }
                //讀取xaml檔
                if (isLoadXaml)
                {
                    // The XAML is loaded only when isLoadXaml is true. The program is then handed
                    // to HostSettings on the loaded settings.
                    pro.Xaml = await XamlSettings.CreateAsync(pro.ProID);
                    if (pro.Xaml != null)
                        pro.Xaml.HostSettings(pro);
                }
                //是否有定義EVENT
                if (!(WelretraCommon.Essentials.ApiRequest.IsOffLine))
                {

                    var root = pro.Xaml?.Root;
                    if (root != null)
                    root.Elements("ProEvent").Each(el => {
                        EventType event1;
                        if (!Enum.TryParse<EventType>(el.Element("Event")?.Value, out event1)) return;

                        string api = el.Element("Api")?.Value;
                        if (api.IsNull()) return;

                        pro.Event.AddEvent(event1, new ProEvents.ProEventData
                        {
                            PageID = el.Element("PageID")?.Value,
                            Delegate = (ApiDatas d) =>
                            {
                                // The delegate returns true to let the action go on. It merges the
                                // current page's form data (all group pages, UTC dates) with the
                                // caller's Data, fills the Api template from the result and
                                // fetches a list.
                                bool isrun = true;
                                try
                                {
                                    var data = pro.GetFormDatas(true, true).Blend(d?.Data);

                                    var list = A.Request.GetList(api.Format(data));
                                    //有數量限制時
                                    int limit;
                                    // Limit fails the event when the list has more rows than the
                                    // limit. For example, Limit 0 with one returned row gives 1 >
                                    // 0, so isrun becomes false.
                                    if (int.TryParse(el.Element("Limit")?.Value, out limit))
                                    {
                                        if (list.Count > limit) isrun = false;
                                    }
                                    int count;
                                    // Count requires an exact row count: Count 2 with 3 rows
                                    // fails.
                                    if (int.TryParse(el.Element("Count")?.Value, out count))
                                    {
                                        if (list.Count != count) isrun = false;
                                    }

                                    // Check elements compare against the row returned by
                                    // list.One(). When there is no row, they are skipped.
                                    var item = list.One();
                                    if (item != null)
                                    {
                                        el.Elements("Check").Each(cel => {
                                            // Once any check fails, the remaining checks are
                                            // skipped, so a later Equal or UnEqual cannot turn the
                                            // result back to true.
                                            if (!isrun) return;
                                            string mode = cel.Attribute("Mode")?.Value;
                                            // The element text is a template formatted with the
                                            // row. It is compared as text with the Value
                                            // attribute.
                                            string var = cel.Value.Format(item);
                                            string value = cel.Attribute("Value")?.Value;

                                            switch (mode)
                                            {
                                                case "UnEqual":
                                                    // UnEqual passes when the two strings differ.
                                                    isrun = var != value;
                                                    break;
                                                case "More":
                                                    int vi, vi2;
                                                    // More fails when the row value is numerically
                                                    // greater. With text "12" and Value "10", 12 > 10
                                                    // sets isrun to false. Text that is not an integer
                                                    // leaves isrun unchanged.
                                                    if (int.TryParse(var, out vi) && int.TryParse(value, out vi2))
                                                    {
                                                        if (vi > vi2) isrun = false;
                                                    }
                                                    break;
                                                case "Less":
                                                    int vi3, vi4;
                                                    // Less fails when the row value is numerically
                                                    // smaller, for example "3" against Value "5". Text
                                                    // that is not an integer leaves isrun unchanged.
                                                    if (int.TryParse(var, out vi3) && int.TryParse(value, out vi4))
                                                    {
                                                        if (vi3 < vi4) isrun = false;
                                                    }
                                                    break;
                                                case "Equal":
                                                default:
                                                    // Equal, and any unknown or missing Mode, requires
                                                    // the strings to be equal.
                                                    isrun = var == value;
                                                    break;
                                            }

                                        });
                                    }

                                    string msg = el.Element("Message")?.Value;
                                    // The Message element is shown only when the event fails.
                                    if (!isrun && !msg.IsNull())
                                    {
                                        MessageBox.Show(msg);
                                    }
                                }
                                catch(Exception err)
                                {
                                    // An exception is logged and the delegate returns the isrun
                                    // reached so far. That is true if the failure came before any
                                    // limit or check.
                                    Common.WriteError(err);
                                }
                                return isrun;
                            }
                        });
                    });

                }

                // Saves a ProLoad log entry for the signed-in user before returning the program.
                new WelretraCommon.Models.SysLog
                {
                    CodeActionType = WelretraCommon.Models.SysLogActionType.ProLoad,
                    ProId = pro.ProID,
                    ProName = pro.ProName,
                    ActionUserId = Common.UD.Id
                }.Save();
                return pro;


            }
            catch(Exception err)
            {
                // Any failure while loading is logged and yields a blank ProgramSettings.
                Common.WriteError(err);
                return new ProgramSettings();
            }
        }

        /// <summary>
        /// 檢查指定頁面的表單資料
        /// </summary>
        /// <param name="pageid">頁面id 為null表使用目前的頁面</param>
        /// <param name="showMsg">是否顯示訊息</param>
        /// <returns></returns>
        public virtual bool CheckDatas(string pageid = null, bool showMsg = true)
        {
            try
            {
                // A page without a field map passes validation.
                if (pageid == null) pageid = this.PageID;
                if (!Fields.ContainsKey(pageid)) return true;

                // Reads only this page's fields, without group pages and with local dates, then
                // validates them.
                var data = GetFormDatas(pageid, false, false);
                return CheckData(Fields[pageid].Values, data, showMsg);
            }
            catch (Exception err)
            {
                Common.WriteError(err);
                // An exception counts as a failed check.
                return false;
            }
        }

        /// <summary>
        /// 檢查欄位資料
        /// </summary>
        /// <param name="fields">表單欄位資訊</param>
        /// <param name="data">資料資訊</param>
        /// <returns></returns>
        public virtual bool CheckData(IEnumerable<FieldSettings> fields, Dictionary<string, string> data = null, bool showMsg = true)
        {
            try
            {
                // Null fields pass.
                if (fields == null) return true;

                var errors = CheckFieldsData(fields, data);

                if (errors.Count == 0) return true;

                if (showMsg)
                {
                    // Messages are joined with CRLF and the trailing pair is trimmed, so errors
                    // "A" and "B" show as "A\r\nB".
                    var msg = string.Empty;
                    foreach (var f in errors.Keys) msg += errors[f] + "\r\n";
                    MessageBox.Show(msg.Remove(msg.Length - 2));

                    // Focus goes to the first key in errors. Its Layout is focused when present;
                    // otherwise its Control, if it is an Element, is scrolled to in the enclosing
                    // ScrollView.
                    var dc = errors.Keys.First();
                    if (dc.Layout != null)
                    {
                        dc.Layout.Focus();
                    } else if (dc?.Control is Element ve)
                    {
                        var sv = ve.ParentContentPage().FindView<ScrollView>();
                        if (sv != null)
                        {
                            // After the field is scrolled to the top, the view moves back 20 units
                            // so the field sits below the edge. This happens only when the
                            // resulting position is above zero.
                            sv.ScrollToAsync(ve, ScrollToPosition.Start, true, () =>
                            {
                                var sy = sv.ScrollY - 20;
                                if (sy > 0)
                                {
                                    sv.ScrollToAsync(0, sy, false);
                                }
                            });
                        }
                    }
                }

                // With errors the result is false, whether or not messages were shown.
                return false;
            }
            catch(Exception err)
            {
                Common.WriteError(err);
                return false;
            }
        }

        /// <summary>
        /// 檢查欄位資料是否有誤
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual Dictionary<FieldSettings, string> CheckFieldsData(IEnumerable<FieldSettings> fields, Dictionary<string, string> data = null)
        {
            Dictionary<FieldSettings, string> errors = new Dictionary<FieldSettings, string>();
            try
            {
                if (fields == null) return errors;

                // Without data, the values are read from the fields through GetData.
                if (data == null)
                {
                    data = this.GetData(fields);
                }

                foreach (var fs in fields)
                {
                    string v = data.Get(fs.Field);
                    // A field counts as required when IsAllowBlank is false and its value is null
                    // or empty, but only while it can be seen. That means its Layout is null or
                    // visible, and its Control is not a View or is visible.
                    if (!fs.IsAllowBlank && (v == null || v.IsNull()) && (fs.Layout?.IsVisible != false && (!(fs.Control is View cv) || cv.IsVisible)))
                    {
                        // A Cameras control that holds at least one item satisfies the requirement
                        // even with an empty value.
                        if(fs.ControlType == ControlType.Cameras)
                        {
                            if(fs.Control is ObdeTec.Controls.Cameras ctrl)
                            {
                                if (ctrl.Count > 0)
                                {
                                    continue;
                                }
                            }
                        }
                        // The message is the field Name (or the field key when Name is empty)
                        // followed by the notnull resource text.
                        errors[fs] = fs.Name.Default(fs.Field) + AppResources.notnull;
                    }
                    else
                    {
                        // Fields that passed the blank check run their Validate script, but only
                        // when its text contains "return". A required field that was blank never
                        // reaches its script.
                        string validate = fs.Validate;
                        if (validate.IsNull() || validate.IndexOf("return") == -1) continue;
                        // The script sees the whole data dictionary. A non-empty result is used as
                        // a format string whose {0} becomes the field Name.
                        var js = new MyJavaScript { Data = data };
                        var msg = js.Execute(validate);
                        String sign = null;
                        if (!msg.IsNull())
                        {
                            sign = string.Format(msg, fs.Name);
                            errors[fs] = sign;
                        }
                        // The sign goes to the field's model; a null sign clears an earlier one.
                        fs.Model?.SetSign(sign);
                    }
                }
            }
            catch (Exception err)
            {
                // Errors found before an exception are still returned.
                Common.WriteError(err);
            }
            return errors;

        }

        /// <summary>
        /// 取得指定頁面的表單資料
        /// </summary>
        /// <param name="pageid">頁面id</param>
        /// <returns></returns>
        public Dictionary<string, string> GetFormDatas(bool allData = false, bool utcDate = false)
        {
            // Uses the current page.
            return GetFormDatas(this.PageID, allData, utcDate);
        }
        public Dictionary<string, string> GetFormDatas(PageIDType pageType, bool allData = false, bool utcDate = false)
        {
            // Uses the member name of the page type as the page ID.
            return GetFormDatas(pageType.ToString(), allData, utcDate);
        }

        /// <summary>
        /// 取得指定頁面的表單資料
        /// </summary>
        /// <param name="pageid">頁面id</param>
        /// <returns></returns>
        public virtual Dictionary<string, string> GetFormDatas(string pageid, bool allData = false, bool utcDate = false)
        {
            var data = new Dictionary<string, string>();
            var ps = this.PageSettings.Get2(pageid);
            // Pages that have no ContentPage yet and are not custom start from their default
            // values. Pages that are shown start empty and rely on their controls.
            if (ps != null && ps.ContentPage == null && !(ps.IsCustomPage))
            {
                data = GetDefaultValues(pageid);
            }
            var fs = this.Fields.Get2(pageid);
            // Without page settings or fields, whatever was gathered so far is returned.
            if (ps == null || fs == null) return data;
            // With allData and a Group, values from every other shown page of the same group are
            // merged in first. Clone pages, the page itself and its OrgPageID are skipped. The
            // recursive calls pass allData=false, so they never reach this branch.
            if (allData && (!ps.Group.IsNull()) )
            {

                foreach (var p in this.PageSettings.Values)
                {
                    if (p.Group != ps.Group || p.IsClonePage || p.PageID == ps.PageID || p.PageID == ps.OrgPageID || p.ContentPage == null) continue;
                    var d = GetFormDatas(p.PageID, false, utcDate);
                    data = data.Blend(d);
                }
            }

            // This page's fields are read last, so their values replace group values with the same
            // key.
            data = GetData(fs.Values, data, utcDate);

            return data;
        }

        /// <summary>
        /// 取得指定欄位的內容
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="datas"></param>
        /// <param name="utcDate"></param>
        /// <returns></returns>
        public virtual Dictionary<string, string> GetData(IEnumerable<FieldSettings> fields, Dictionary<string, string> datas = null, bool utcDate = false, bool allData = false)
        {
            if (datas == null) datas = new Dictionary<string, string>();
            
            foreach (var fs in fields)
            {
                // Unless allData is set, display-only control types are not read.
                if(!allData)
                {
                    switch (fs.ControlType)
                    {
                        case ControlType.Image:
                        case ControlType.Phone:
                        case ControlType.HtmlView:
                        case ControlType.Tag:
                        case ControlType.Label:
                        case ControlType.Template:
                        case ControlType.Line:
                        case ControlType.Collection:
                        case ControlType.TabList:
                            continue;
                    }
                }
                string value;
                // A field without a control keeps whatever value datas already holds for its key.
                if (fs.Control == null)
                    value = datas.Get(fs.Field);
                else
                    value = fs.Control.Value;

                switch (fs.ControlType)
                {
                    case ControlType.DateField:
                        if (!value.IsNull())
                        {
                            DateTime val;
                            if (DateTime.TryParse(value, out val))
                            {
                                // When NextField names a field in the same set, that field's
                                // control text is added as the time. A date with time "08:30" is
                                // re-parsed from "yyyy/MM/dd 08:30:00".
                                if (!fs.NextField.IsNull())
                                {
                                    //如欄位有時間值 加上
                                    var v2 = fields.Where(wf => wf.Field == fs.NextField).FirstOrDefault()?.Control?.Value;
                                    if(v2 != null)
                                    {
                                        DateTime.TryParse(val.ToString("yyyy/MM/dd ") + v2 + ":00", out val);
                                    }
                                }
                                // Query pages always convert with ToUtcString(true). Other pages
                                // convert with ToUtcString(false) only when utcDate is set. Text
                                // that does not parse is left unchanged.
                                if (fs.PageSetting?.PageID == "Query")
                                    value = val.ToUtcString(true);
                                else if (utcDate)
                                    value = val.ToUtcString(false);
                            }

                        }
                        // When Format is set, any value that parses as a date is rewritten in that
                        // format.
                        if (!fs.Format.IsNull())
                        {
                            DateTime datetime;
                            if (DateTime.TryParse(value, out datetime))
                            {
                                value = datetime.ToString(fs.Format);
                            }
                        }



                        break;
                    case ControlType.Signature:
                    case ControlType.Cameras:
                        // A JSON value is parsed as a file and replaced by its Id.
                        if (value.IsJson())
                        {
                            value = ((FileModel)ApiFile.Parse(value, null)).Id;
                        }
                        break;
                    case ControlType.Month:

                        // An empty Month value becomes DateTime.MinValue. For a field "month",
                        // "startMonth" gets the UTC value and "endMonth" one month later minus one
                        // second. The field itself gets Format, or "yyyy/MM" when Format is empty.
                        // The continue skips the final assignment.
                        var tt = value.IsNull() ? DateTime.MinValue : Convert.ToDateTime(value);
                        string field = fs.Field;
                        field = field.Substring(0, 1).ToUpper() + field.Substring(1);
                        datas["start" + field] = tt.ToUtcString(true);
                        datas["end" + field] = tt.AddMonths(1).AddSeconds(-1).ToUtcString(true);
                        datas[fs.Field] = tt.ToString(fs.Format.Default("yyyy/MM"));

                        continue;

                    case ControlType.DateSlide:
                        // Field may name two keys separated by a comma. The date comes from an
                        // IDateValue control, or else from parsing the text. Text that does not
                        // parse leaves the value unchanged.
                        string[] flds = fs.Field.Split(',');

                        if (fs.Control is IDateValue ic)
                        {
                            tt = ic.Date;
                        }
                        else if (!DateTime.TryParse(value, out tt)) break;

                        // With two keys, for example "from,to", "from" gets the start of the day
                        // and "to" its end, both in UTC. The combined key itself is not written.
                        if (flds.Length > 1)
                        {
                            datas[flds[0]] = tt.StartDay().ToUtcString(true);
                            datas[flds[1]] = tt.EndDay().ToUtcString(true);
                            continue;
                        }
                        // A single key gets the start of that day in UTC.
                        value = tt.StartDay().ToUtcString(true);

                        break;
                    case ControlType.ComboBox:
                    case ControlType.Selector:
                        {
                            // The selector's display text is stored next to the value under field
                            // + "_text", for example "dept_text".
                            if ((fs.Control is ISelector ison) && !ison.Text.IsNull())
                            {
                                datas[fs.Field + "_text"] = ison.Text;
                            }
                        }
                        break;
                    case ControlType.NumberField:
                        if(value != null)
                        {
                            // Removes every character that is not a digit, a minus sign or a decimal
                            // point, so "12人" becomes "12" and "-1.5" stays.
                            value = System.Text.RegularExpressions.Regex.Replace(value, "[^0-9.-]", "");
                        }
                        break;
                }

                // Each remaining field writes its value under its own key, replacing any earlier
                // value.
                datas[fs.Field] = value;
            }
            return datas;
        }

        /// <summary>
        /// 設定頁面上的欄位值
        /// </summary>
        /// <param name="pageid">頁面ID</param>
        /// <param name="xaml">Layout</param>
        /// <param name="data">欄位資料</param>
        public  virtual void SetLayoutValues(string pageid, View layout, Dictionary<string, string> data)
        {
            // Only Label fields whose key is in data are set, found by name in layout. Other
            // controls are not touched here.
            if (!this.Fields.ContainsKey(pageid) || data == null) return;

            foreach (var fs in this.Fields[pageid].Values)
            {
                if (data.ContainsKey(fs.Field) && fs.ControlType == ControlType.Label)
                {
                    var v = layout.FindByName<Label>(fs.Field);
                    if (v != null) v.Text = data[fs.Field];
                }
            }
        }

        /// <summary>
        /// 清除頁面資料
        /// </summary>
        public virtual void Clear(bool isWithOutQuery = false)
        {
            // Forgets the return page before dropping pages.
            this.ReturnPage = null;
            var idp = IContentPage.Pages;
            if(isWithOutQuery)
            {
                idp.Each(p =>
                {
                    if(p.PageID != "Query")
                    {
                        idp.Remove(p);
                    }
                });
            } else
            {
                IContentPage.ClearPages();
            }

            // Iterates a copy because repeat pages are removed from PageSettings inside the loop.
            // Each repeat parent loses its generated pages and its RepeatPages list, except a
            // Query page kept by isWithOutQuery.
            foreach (var ps in this.PageSettings.Values.ToList())
            {
                if(isWithOutQuery && ps.PageID == "Query")
                {
                }else if(ps.IsRepeat)
                {
                    foreach(var rp in ps.RepeatPages)
                    {
                        this.PageSettings.Remove(rp.PageID);
                    }
                    ps.RepeatPages.Clear();
                }
                
            }

        }

        /// <summary>
        /// 取得欄位預設值
        /// </summary>
        /// <param name="pageid">頁面id 為null表使用目前的頁面</param>
        /// <param name="data"></param>
        public virtual Dictionary<string, string> GetDefaultValues(string pageid = null, Dictionary<string, string> data = null, bool isUseCahche = true)
        {
            // A null pageid means the current page.
            if (pageid == null) pageid = this.PageID;
            // isUseCahche=false drops this page's cached defaults before the lookup.
            if (!isUseCahche)
            {
                DefaultValueCache.Remove(pageid);
            }
            // A cached page returns a copy, so callers can change it without touching the cache.
            // In that case the data argument is not used.
            if(DefaultValueCache.ContainsKey(pageid))
            {
                return new Dictionary<string, string>(DefaultValueCache[pageid]);
            }
            if (data == null) data = new Dictionary<string, string>();
            try
            {

                var ps = PageSettings.Get2(pageid);
                var sqlFields = new List<FieldSettings>();
                // A page without a field map throws here. The error is logged, data is returned
                // and nothing is cached.
                foreach (var fs in this.Fields[pageid].Values)
                {
                    string value = null;
                    // AutoID fields get a generated ID and None fields get nothing. Every other
                    // type calls GetDefaultValue with the data built so far, so a default can use
                    // the values of fields processed before it.
                    switch (fs.DefaultType)
                    {
                        case DefaultType.AutoID:
                            value = fs.GetAutoID(data, false);
                            break;
                        case DefaultType.Api:
                        case DefaultType.Format:
                            value = fs.GetDefaultValue(data);
                            sqlFields.Add(fs);
                            break;
                        case DefaultType.None:
                            break;
                        default:
                            value = fs.GetDefaultValue(data);
                            break;
                    }

                    if (value != null)
                    {
                        data[fs.Field] = value;
                        //判斷是控制項是ComboBox連動下層欄位
                        if (fs.Control != null)
                        {
                            // When a ComboBox or Selector control already exists and gets a
                            // default, the record for that value is fetched with the field's
                            // SqlScript and shown as the selection.
                            switch (fs.ControlType)
                            {
                                case ControlType.ComboBox:
                                case ControlType.Selector:
                                    var sql = A.Request.GetDataById(fs.SqlScript, value);
                                    if (fs.Control is ComboBox cb)
                                    {
                                        if (!sql.IsNull())
                                        {
                                            cb.SelectedModel = new ComboBoxModel
                                            {
                                                Data = sql
                                            };
                                        }
                                    }
                                    else
                                    {
                                        if (fs.Control is ISelector isel)
                                        {
                                            isel.SelectedItem = sql;
                                        }
                                    }
                                    break;
                            }
                        }
                    }

                }
                // The result is cached as a copy, so later changes to the returned dictionary do
                // not reach the cache.
                DefaultValueCache[pageid] = new Dictionary<string, string>(data);

            }
            catch(Exception err)
            {
                Common.WriteError(err);
            }
            return data;
        }
        /// <summary>
        /// Default values by page ID. GetDefaultValues fills it, and SetValues fills it for fields
        /// without controls.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> DefaultValueCache = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// 取得欄位預設值
        /// </summary>
        /// <param name="pageid">頁面id</param>
        /// <param name="data"></param>
        public async virtual Task<Dictionary<string, string>> GetDefaultValuesAsync(string pageid = null, Dictionary<string, string> data = null)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // When no data is given, result also serves as data, so each default is visible to the
            // fields after it. When data is given, the defaults go into a separate dictionary.
            if (data == null) data = result;

            try
            {

                var ps = PageSettings.Get2(pageid);
                var sqlFields = new List<FieldSettings>();
                // Every field calls GetDefaultValueAsync whatever its DefaultType, and only
                // non-null values are kept. A missing page is logged and yields an empty result.
                foreach (var fs in this.Fields[pageid].Values)
                {
                    string value = await fs.GetDefaultValueAsync(data);

                    if (value != null)
                    {
                        result[fs.Field] = value;
                    }

                }

            }
            catch(Exception err)
            {
                Common.WriteError(err);
            }
            return result;
        }

        /// <summary>
        /// Null when the page has no field map.
        /// </summary>
        public IEnumerable<FieldSettings> GetFields(PageIDType pageType)
        {
            return Fields.Get2(pageType.ToString())?.Values;
        }

        /// <summary>The signed-in user's menu entry for a program; null when the menu lacks it.</summary>
        public IModel GetConfig(string proid) => Common.Home?.Model?.GetProModel(proid);

        /// <summary>
        /// Null when no page has the type's name as its ID.
        /// </summary>
        public PageSettings GetPageSetting(PageIDType pageType)
        {
            return PageSettings.Get2(pageType.ToString());
        }

        public void BuildForm(string pageid, Layout<View> layout, bool isSetValues = true)
        {
            try
            {
                // A null layout builds nothing, and no values or permissions are set.
                if (layout == null) return;
                var groups = new Dictionary<string, Grid>();
                bool isResize = false;
                // Throws for a page without fields; as with other errors, it is logged and the
                // layout keeps what was added so far.
                foreach (var fs in Fields[pageid].Values)
                {
                    // Extra fields get no layout. Hidden fields are still added, only with
                    // IsVisible off.
                    if (fs.IsExtra) continue;
                    var fl = fs.GetLayout();
                    if (!fs.IsVisible)
                    {
                        fl.IsVisible = false;
                    }
                    // A WebView with no positive Height is made to fill and expand, and the layout
                    // is then set as the current page's content.
                    if(fl is WebView wv)
                    {
                        if(fs.Height <= 0)
                        {
                            isResize = true;
                            wv.VerticalOptions = LayoutOptions.FillAndExpand;
                        }
                    }
                    // Ungrouped fields go straight into layout. Grouped ones go through
                    // AddGroupView with the groups map, which is shared across the loop.
                    if (fs.Group.IsNull())
                    {
                        layout.AddView(fl);
                    }
                    else
                    {
                        layout.AddGroupView(groups, fs, fl);
                    }
                    
                }
                if(isResize)
                {
                    Common.PageInfo.CurrentPage.Content = layout;
                }
                // Values are requested before permissions are applied. SetValues returns a Task
                // that is not awaited here.
                if (isSetValues)
                    this.SetValues(pageid);

                //設定操作的權限
                SetPermission(pageid);
            }
            catch (Exception err)
            {
                Common.WriteError(err);
            }

        }

        public Task SetValues(string pageid, bool isAll = true)
        {
            // Sets values on the given page from its own sources.
            return SetValues(null, pageid, isAll);
        }
        public Task SetValues(Dictionary<string, string> data = null, bool isAll = true)
        {
            // Sets the given data on the current page.
            return SetValues(data, null, isAll);
        }

        /// <summary>
        /// 設定控制項的值在執行 RequestState=New時才會產生預設值
        /// </summary>
        /// <param name="data"></param>
        /// <param name="pageid">頁面id 為null表使用目前的頁面</param>
        /// <returns></returns>
        public async virtual Task SetValues(Dictionary<string, string> data, string pageid, bool isAll = true)
        {
            try
            {
                // A null pageid means the current page.
                if (pageid == null) pageid = this.PageID;

                // A page without a field map is left alone, and IsRunning is not raised.
                if (!Fields.ContainsKey(pageid)) return;
                IsRunning = true;
                var ps = this.PageSettings.Get2(pageid);
                // cp is the page's own ContentPage or else the current one. rd collects the data
                // used for templates and combo lists, while data feeds the controls.
                var cp = (ps.ContentPage ?? Common.PageInfo.CurrentPage2);
                var cpd = cp?.Data;
                var rd = cpd;
   
                if (data == null)
                {

                    // New and Query pages start from defaults computed on a worker thread. A New
                    // page drops its cache first so that its defaults are rebuilt; a Query page in
                    // another state reuses cached defaults.
                    if (ps.State == DataState.New || ps.PageID == "Query")
                    {

                        data = await Task.Run(() => GetDefaultValues(ps.PageID, null, ps.State != DataState.New));
                        rd = rd.Blend(data);

                    }
                    else
                    {
                        // Other states use the page's loaded data and fill blank Session fields
                        // from their DefaultValue.
                        data = cpd;
                        if (data != null)
                        {
                            foreach (var fs in ps.Fields.Values)
                            {
                                if (fs.DefaultType == DefaultType.Session)
                                {
                                    if (data.Get(fs.Field).IsNull())
                                    {
                                        data[fs.Field] = fs.DefaultValue;

                                    }
                                }
                            }
                        }

                        // A data API URL is filled from that data, and its result is merged with
                        // BlendMode.FirstKeyValue into both data and rd. The page's Data is then
                        // replaced by the fetched record.
                        if (ps.ApiUrl.IsDataApi())
                        {
                            var dd = await A.Request.GetDataAsync(ps.ApiUrl.Format(data));
                            if (!dd.IsNull())
                            {
                                data = data.Blend(dd, BlendMode.FirstKeyValue);
                                rd = rd.Blend(dd, BlendMode.FirstKeyValue);
                                cp.Data = dd;
                            }
                        }
                    }
                }
                else
                {
                    // When data is given, rd starts from the live form values if the page is
                    // ready, or from its defaults otherwise, and data is laid on top.
                    rd = rd.Blend((ps.ContentPage?.IsReady ?? false ? GetFormDatas(pageid, true) : GetDefaultValues(ps.PageID))).Blend(data);
                }
                // The page model wraps the data used for this pass.
                ps.Model = new IModel { Data = data };
                foreach (var fs in this.Fields[pageid].Values)
                {
                    // Fields without controls only record their value, through Value(), in the
                    // page's default cache.
                    if (fs.Control == null)
                    {
                        DefaultValueCache.GetOrNew(pageid)[fs.Field] = data.Get(fs.Field).Value();
                        continue;
                    }
                    //控制項值不在資料中 預設值為空值
                    if (isAll || data.ContainsKey(fs.Field) || fs.ControlType == ControlType.ComboBox)
                    {
                        // With isAll false, only fields present in data are set, plus every
                        // ComboBox. The default type can then replace the value: Always formats
                        // OriginalDefaultValue with data every time, Edit does so only when the
                        // value is empty, and Api or JavaScript fields fetch their default
                        // asynchronously.
                        string value = data.Get(fs.Field);
                        bool isHasValue = false;


                        switch (fs.DefaultType)
                        {
                            case DefaultType.Always:
                                value = fs.OriginalDefaultValue.Format(data);
                                break;
                            case DefaultType.Edit:
                                if (value.IsNull())
                                    value = fs.OriginalDefaultValue.Format(data);

                                break;
                            case DefaultType.Api:
                            case DefaultType.JavaScript:
                                value = await fs.GetDefaultValueAsync(data);
                                break;

                        }
                        switch (fs.ControlType)
                        {
                            case ControlType.ComboBox:
                                IControl icbb = fs.Control;
                                // A ComboBox field whose control is not a ComboBox is skipped
                                // entirely, including its permissions.
                                if (!(icbb is ComboBox cb)) continue;
                                isHasValue = true;
                                cb.IsLoading = true;

                                // isHasValue stops the generic assignment below from overwriting
                                // the combo. An empty value only loads the list from rd.
                                if (value.IsNull())
                                {
                                    cb.LoadDatas(rd, null);
                                }
                                else
                                {
                                    // On New pages, or when the value is not JSON, the key is
                                    // taken (from ValueField if the value is JSON) and the list is
                                    // loaded. Multiple mode then sets Value directly. Single mode
                                    // puts the value back in data only when an item matches: value
                                    // "5" with an item whose Value is "5" takes that item's Text
                                    // and Value.
                                    if (fs.PageSetting.State == DataState.New || !value.IsJson())
                                    {
                                        data[fs.Field] = null;
                                        string val = value.IsJson() ? value.ToDictionary().Get(fs.ValueField) : value;
                                        await cb.LoadDatas(rd, val);
                                        if(cb.Mode == ComboBox.ComboBoxFieldMode.Multiple)
                                        {
                                            cb.Value = val;
                                        } else
                                        {
                                            foreach (ComboBoxModel item in cb.Datas)
                                            {
                                                if (item.Value == val)
                                                {
                                                    data[fs.Field] = val;
                                                    cb.Text = item.Text;
                                                    cb.Value = item.Value;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // On other pages, a JSON record fills Text and Value from
                                        // DisplayField and ValueField, and the list is loaded
                                        // without awaiting it.
                                        var obj = value.ToDictionary();
                                        cb.Text = obj.GetName(fs.DisplayField);
                                        cb.Value = obj.GetValue(fs.ValueField);
                                        cb.LoadDatas(data, obj.GetValue(fs.ValueField));
                                    }
                                }
                                break;
                            case ControlType.Selector:
                                // An auto-selecting Selector with an empty value keeps its own
                                // choice.
                                if ((fs.Control is ISelector isel) && value.IsNull() && isel.IsAutoSelect)
                                {
                                    isHasValue = true;
                                }
                                break;
                            case ControlType.Label:
                                // Labels format their text from rd and take the value as
                                // ColorValue, in addition to the generic Value assignment.
                                if (fs.Control is iLabel il)
                                {
                                    il.Format(rd);
                                    il.ColorValue = value;
                                }
                                break;
                            case ControlType.Tag:
                                if (fs.Control is Tag tag)
                                {
                                    tag.FormatText(rd);
                                }
                                break;
                            case ControlType.DateField:
                                // A value that parses as a date sets the linked NextField control
                                // to its "HH:mm" time after a 1000 ms delay.
                                var nfs = fs.NextFieldSettings;
                                if (nfs?.Control != null && DateTime.TryParse(value, out var dt))
                                {
                                    Common.Delay(() => nfs.Control.Value = dt.ToString("HH:mm"), 1000);
                                }
                                break;
                            case ControlType.Button:
                                // Buttons with an empty value try their default first. In the bim,
                                // panorama, plan and showurlcurrent modes the button is visible
                                // only when there is a value.
                                if(value.IsNull() && fs.DefaultType != DefaultType.None)
                                {
                                    value = fs.GetDefaultValue(data);
                                }

                                switch (fs.Mode?.ToLower())
                                {
                                    case "bim":
                                    case "panorama":
                                    case "plan":
                                    case "showurlcurrent":
                                        if(fs.Control is View v)
                                        {
                                            v.IsVisible = !value.IsNull();
                                        }
                                        break;
                                }
                                break;
                        }

                        // Every other control receives the value directly, including null.
                        if (!isHasValue)
                        {
                            fs.Control.Value = value;
                        }

                        // An empty value is replaced by the control value of the same field on the
                        // ClonePageID page, when cfs is found.
                        if(value.IsNull() && !fs.ClonePageID.IsNull())
                        {
                            var cfs = Fields.Get2(fs.ClonePageID).Get2(fs.Field);

                            fs.Control.Value = cfs?.Control?.Value;
                        }

                        // The field's permission rules run last, with the data.
                        fs.Permissions?.RunPermission(data);

                    }
                }

                IsRunning = false;

            }
            catch(Exception err)
            {
                Common.WriteError(err);
                // The error is logged and IsRunning is reset; controls stay as far as they were
                // set.
                IsRunning = false;
            }
        }

        /// <summary>
        /// 根據array="[{'pageid':'Data','value':1}]"
        /// 決定顯示的控制項
        /// </summary>
        public virtual void SetPermission(string pageid)
        {
            
            var dicF = this.Fields.Get2(pageid);
            // The page's state decides which read-only flag applies.
            var state = this.PageSettings.Get2(pageid)?.State;

            // Nothing happens without fields or a page state. New pages disable IsReadOnlyNew
            // fields, Edit pages disable IsReadOnlyEdit fields, and other states leave controls as
            // they are.
            if (dicF.IsNull() || state == null) return;
            foreach (var fs in dicF.Values)
            {
                var objCtrl = fs.Control;
                if (objCtrl != null && state != null)
                {
                    switch (state)
                    {
                        case DataState.New:
                            objCtrl.SetEnabled(!fs.IsReadOnlyNew);
                            break;
                        case DataState.Edit:
                            objCtrl.SetEnabled(!fs.IsReadOnlyEdit);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 儲存單據
        /// </summary>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public async Task<ApiDatas> SaveData(string pageid)
        {
            // Reads the form data before saving. An unknown pageid gives a failed result.
            return await SaveData(this.PageSettings.Get2(pageid), null, true);
        }
        public async Task<ApiDatas> SaveData(PageSettings p)
        {
            // Same as above, for a PageSettings the caller already has.
            return await SaveData(p, null, true);
        }

        #endregion

        /// <summary>
        /// 單據拋轉
        /// </summary>
        /// <param name="p"></param>
        /// <param name="datas">額外的資訊</param>
        /// <param name="isGetFormData">是否取得表單的資料</param>
        /// <returns></returns>
        public async virtual Task<ApiDatas> SaveData(PageSettings p, Dictionary<string, string> datas, bool isGetFormData = false)
        {
            // A null page fails without any UI.
            if (p == null)
            {
                return new ApiDatas { IsSuccess = false };
            }
            // Form values are read with UTC dates and blended with datas.
            if (isGetFormData)
                datas = datas.Blend(this.GetFormDatas(p.PageID, false, true));
            // The progress overlay keyed "SaveData" is closed on both the failure path and the
            // save path.
            MessageBox.OpenProgress(null, "SaveData");
            bool IsCheck = true;
            await Common.TaskRun(() =>
            {
                // BeforeSave events run first, and because of && CheckDatas runs only if they
                // pass. Both run through Common.TaskRun.
                IsCheck = this.Event.RunEvent(EventType.BeforeSave, new ApiDatas { PageID = p.PageID, Datas = { datas } }) && CheckDatas(p.PageID, true);
            });
            if (!IsCheck)
            {
                MessageBox.CloseProgress("SaveData");
                return new ApiDatas { IsSuccess = false };
            }
            // A.Request.SaveDatas receives this program, the data and the page ID. On success,
            // AfterSave triggers are started with the returned Data and are not awaited.
            var c = await A.Request.SaveDatas(this, datas, p.PageID);
            if(c.IsSuccess)
            {
                p.Trigger.RunTriggersAsync(TriggerType.AfterSave, c.Data);
            }
            MessageBox.CloseProgress("SaveData");
            return c;
        }
    }
}
