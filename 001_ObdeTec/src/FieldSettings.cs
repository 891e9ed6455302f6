/*
 * Holds the settings of one form field, read from a settings row, and turns them into live
 * Xamarin.Forms controls, default values, display text and colors. The row constructor parses
 * strings, flags, enums, numbers, JSON and comma lists into members. CreateView picks a control
 * class by ControlType and stores it in Control, and GetLayout builds the surrounding layout
 * through ControlLayout and applies the page's read-only and change-by state. Most lookups go
 * through Parent, the owning ProgramSettings, which supplies page settings, sibling fields, form
 * data and Xaml resources, so Parent and PageID must be set first. Values move through
 * GetDefaultValue, which the DefaultValue property calls on every read, and through ChangeByDatas,
 * which pushes a changed value into the fields named in ChangeBy on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Xml.Linq;
using WelretraCommon;
using ObdeTec.Controls;
using ObdeTec.Models;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Newtonsoft.Json;
using ObdeTec.Code.Extension;

namespace ObdeTec
{
    /// <summary>
    /// 欄位設定
    /// </summary>
    [TypeConverter(typeof(FieldSettingsTypeConverter))]
    public class FieldSettings : ICloneable
    {

        /// <summary>
        /// 類型
        /// </summary>
        public ControlType ControlType { get; set; }

        /// <summary>
        /// 控制項
        /// </summary>
        public IControl Control;

        public virtual View ControlView { get; set; }

        /// <summary>
        /// 控制項版型
        /// </summary>
        public ControlLayout Layout;

        /// <summary>
        /// 權限
        /// </summary>
        public ControlPermission Permissions;

        /// <summary>
        /// 所屬表單
        /// </summary>
        public IForm Form;

        /// <summary>
        /// 查詢類型
        /// </summary>
        public QueryType QueryType { get; set; }

        /// <summary>
        /// 所屬程式
        /// </summary>
        public ProgramSettings Parent { get; set; }

        /// <summary>
        /// 為虛擬欄位
        /// </summary>
        public bool IsVirtualField = false;

        /// <summary>
        /// 預設是主鍵
        /// </summary>
        private bool _IsKey = false;

        /// <summary>
        /// 客製欄位
        /// </summary>
        public bool IsCustomField;

        /// <summary>
        /// 字型大小
        /// </summary>
        private double _FontSize = 0;

        /// <summary>
        /// 相關設定
        /// </summary>
        public Dictionary<string, object> Command;

        /// <summary>
        /// 資料表格式化
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// 資料表格式化解析
        /// </summary>
        public string FormatParse
        {
            get
            {
                // An empty Format is returned unchanged, so callers get back the same null or
                // empty string.
                if (WelretraCommon.Extend.IsNull(Format))
                {
                    return Format;
                }
                // Formats longer than six characters are treated as complete expressions and do
                // not get this field's name added.
                if (Format.Length > 6)
                {
                    // A long format made only of letters, digits and dots, such as "abc.def"
                    // (seven characters), becomes "@@abc.def#r@@". A long format containing
                    // anything else, such as "yyyy/MM/dd", is returned as written.
                    if (System.Text.RegularExpressions.Regex.Match(Format, "^[a-z0-9A-Z.]+$").Success)
                    {
                        return "@@" + Format + "#r@@";
                    }
                    return Format;
                }
                // Short formats are bound to this field. With Field "qty" and Format "N2" the
                // result is "@@qty#N2@@".
                return "@@" + Field + "#" + Format + "@@";
            }
        }

        /// <summary>
        /// 同一頁面的欄位
        /// </summary>
        public Dictionary<string, FieldSettings> PageFields
        {
            get
            {
                // Reads Parent without a null check, so this property throws a
                // NullReferenceException when the field has no owning program.
                return Parent.Fields.Get2(PageID);
            }
        }

        /// <summary>
        /// 欄位名稱
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// 名稱
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 對應頁面
        /// </summary>
        public string PageID { get; set; }

        /// <summary>
        /// API/SQL 取得資料Script或WebAPI
        /// </summary>
        private string _SqlScript;

        /// <summary>
        /// 虛擬欄位資料連線
        /// </summary>
        public virtual string Api { get => _SqlScript; set => _SqlScript = value == null ? null : value.SignParse(); }

        /// <summary>
        /// API/SQL 取得資料Script或WebAPI
        /// </summary>
        public virtual string SqlScript
        {
            get
            {
                // When no script is set, a Field starting with "code" on a ComboBox or
                // CheckBoxGroup gets a derived script. The result is written to _SqlScript, so
                // later reads return it without deriving again.
                if (WelretraCommon.Extend.IsNull(_SqlScript) && Field != null && Field.StartsWith("code"))
                {
                    switch (ControlType)
                    {
                        case ControlType.ComboBox:
                        case ControlType.CheckBoxGroup:
                            // Field "code123" gives "baseinfo/sysCode/getList?pidCode=123",
                            // because Substring(4) drops the four-character prefix.
                            _SqlScript = "baseinfo/sysCode/getList?pidCode=" + Field.Substring(4);
                            break;
                    }
                }
                return _SqlScript;
            }
            set
            {
                // Stores the value unchanged. The Api setter writes the same backing field but
                // runs SignParse first, so which property is assigned decides whether the text is
                // parsed.
                _SqlScript = value;
            }
        }

        /// <summary>
        /// 下拉選單/Checkbox用的表名
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// 連動欄位名稱
        /// </summary>
        public string ChangeBy { get; set; }

        /// <summary>
        /// 關聯欄位
        /// </summary>
        public string LeftJoin { get; set; }

        /// <summary>
        /// 轉換資料
        /// </summary>
        public string MapField { get; set; }

        /// <summary>
        /// 特殊功能
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// 其他
        /// </summary>
        public string Other { get; set; }

        /// <summary>
        /// 下一個欄位
        /// </summary>
        public string NextField { get; set; }

        /// <summary>
        /// 樣式
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// 複製的頁面
        /// </summary>
        public string ClonePageID { get; set; }

        /// <summary>
        /// 篩選
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// 分類群組
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// 特別功能
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// 顏色格式
        /// </summary>
        public string ColorFormat { get; set; }

        /// <summary>
        /// 對齊方式
        /// </summary>
        public string Align { get; set; }

        /// <summary>
        /// 最大時間
        /// </summary>
        public string MaxValue { get; set; }

        /// <summary>
        /// 最小時間
        /// </summary>
        public string MinValue { get; set; }

        /// <summary>
        /// 事件處理程序
        /// </summary>
        public MobileEvent Event { get; set; }

        /// <summary>
        /// SQL腳本
        /// </summary>
        public string Script { get; set; }

        /// <summary>
        /// 群組排序：Group,Datas,ID
        /// </summary>
        public string Sorting { get; set; }

        /// <summary>
        /// 排序
        /// </summary>
        public DataOrderBy OrderBy { get; set; }

        /// <summary>
        /// 驗證資料
        /// </summary>
        public string Validate { get; set; }

        /// <summary>
        /// 驗證類型
        /// </summary>
        public ValidateType ValidateType { get; set; }

        /// <summary>
        /// 高度
        /// </summary>
        public virtual int Height { get; set; } = -1;

        /// <summary>
        /// 外距
        /// </summary>
        public Thickness? Margin { get; set; }

        /// <summary>
        /// 內距
        /// </summary>
        public Thickness? Padding { get; set; }


        /// <summary>
        /// 自動產生ID規則
        /// </summary>
        public DefaultType DefaultType { get; set; }

        /// <summary>
        /// 預設值
        /// </summary>
        public virtual string DefaultValue { get => GetDefaultValue(); set => OriginalDefaultValue = value; }

        /// <summary>
        /// 顯示欄位
        /// </summary>
        public string DisplayField { get; set; } = "name";

        /// <summary>
        /// 選項來源
        /// </summary>
        public ApiDataSource ItemSource { get; set; }

        /// <summary>
        /// 主鍵欄位
        /// </summary>
        public string ValueField { get; set; } = "id";

        /// <summary>
        /// 原始預設值
        /// </summary>
        public string OriginalDefaultValue;

        /// <summary>
        /// 顯示的欄位
        /// </summary>
        public bool IsShowGrid { get; set; }

        /// <summary>
        /// 允許不填
        /// </summary>
        public bool IsAllowBlank { get; set; } = true;

        /// <summary>
        /// 主鍵(不接受勾選)
        /// </summary>
        public bool IsKey { get => _IsKey; set { _IsKey = value; if (_IsKey) IsAllowBlank = false; } }

        /// <summary>
        /// 新增禁止編輯
        /// </summary>
        public bool IsReadOnlyNew { get; set; }

        /// <summary>
        /// 編輯禁止編輯
        /// </summary>
        public bool IsReadOnlyEdit { get; set; }

        /// <summary>
        /// 允許此欄位修改
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                // Reads the page state on each call. A missing PageSetting, or a state other than
                // New or Edit, always gives false.
                if (PageSetting?.State == DataState.New && IsReadOnlyNew) return true;
                if (PageSetting?.State == DataState.Edit && IsReadOnlyEdit) return true;
                return false;
            }
        }

        /// <summary>
        /// 是否為關聯欄位
        /// </summary>
        public bool IsForeignKey { get; set; }

        /// <summary>
        /// 是否修改後自動切換
        /// </summary>
        public bool IsMapValue { get; set; }

        /// <summary>
        /// 是否連動其它欄位資料
        /// </summary>
        public bool IsChangeBy { get; set; }

        /// <summary>
        /// 觸發器
        /// </summary>
        private TriggerList _Triggers = new TriggerList();

        /// <summary>
        /// 觸發器
        /// </summary>
        public TriggerList Triggers { get { _Triggers.Field = this; return _Triggers; } set { if (value != null) _Triggers = value; } }

        /// <summary>
        /// 類型
        /// </summary>
        public PageIDType PageType { get; set; }

        /// <summary>
        /// 取得欄位對應的頁面設定
        /// </summary>
        public PageSettings PageSetting
        {
            get
            {
                // Returns null when Parent is null. Otherwise it looks up the page settings under
                // this field's PageID.
                return Parent?.PageSettings.Get2(PageID);
            }
        }

        /// <summary>
        /// 顯示標籤
        /// </summary>
        public bool IsShowTag { get; set; }

        /// <summary>
        /// 攜帶其它資料
        /// </summary>
        public bool IsExtra { get; set; }

        /// <summary>
        /// 資料為空隱藏
        /// </summary>
        public bool IsEmptyDatasHide { get; set; }

        /// <summary>
        /// 內部欄位屬性
        /// </summary>
        public MyData Properties { get; set; } = new MyData();

        /// <summary>
        /// 欄位可見
        /// </summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>
        /// 顯示名稱
        /// </summary>
        public bool IsNameVisible { get; set; } = true;

        /// <summary>
        /// 列寬
        /// </summary>
        public int Width { get; set; } = -1;

        /// <summary>
        /// 欄位寬度
        /// </summary>
        public int ColSpan { get; set; } = 1;

        /// <summary>
        /// 最大長度
        /// </summary>
        public int MaxLength { get; set; } = -1;

        /// <summary>
        /// 字體大小 * 縮放基數
        /// </summary>
        public double FontSize
        {
            get
            {
                // Returns the stored size multiplied by the global scale, so 14 with a FontScale
                // of 1.2 reads as 16.8. An unset size stays 0. Writing the read value back applies
                // the scale a second time.
                return _FontSize * GlobalStyle.FontScale;
            }
            set
            {
                _FontSize = value;
            }
        }

        /// <summary>
        /// 色碼(非設計時刻)
        /// </summary>
        public List<string> Colors { get; set; } = new List<string>();

        /// <summary>
        /// 額外資訊
        /// </summary>
        public List<string> Additional { get; set; } = new List<string>();

        /// <summary>
        /// 多欄位資料
        /// </summary>
        public List<Dictionary<string, string>> Datas;

        /// <summary>
        /// 第二組資料
        /// </summary>
        public List<Dictionary<string, string>> Datas2;

        /// <summary>
        /// 欄位資料是否準備好
        /// </summary>
        public bool IsReady = true;

        /// <summary>
        /// 欄位模型
        /// </summary>
        public virtual FieldModel Model { get; set; }

        /// <summary>
        /// 對應設定
        /// </summary>
        public ControlMapList Maps { get; set; }

        /// <summary>
        /// 快取名稱
        /// </summary>
        public string CacheName
        {
            get
            {
                // An explicit OriginalDefaultValue is used as the cache key, which is how the
                // Cache default type names its entry.
                var name = OriginalDefaultValue;
                if (WelretraCommon.Extend.IsNull(name))
                {
                    // ProID "P1", PageID "main" and Field "qty" give "P1_main_qty_Cache". With no
                    // Parent the name starts with "_", because concatenating null adds nothing.
                    name = Parent?.ProID + "_" + PageID + "_" + Field + "_Cache";
                }
                return name;
            }
        }

        /// <summary>
        /// 取得資料
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public virtual Task<ApiDatas> GetDatasAsync(object arg)
        {
            // The base implementation always reports failure with no data. Subclasses override it
            // to supply real data.
            return Task.FromResult(new ApiDatas() { IsSuccess = false });
        }

        /// <summary>
        /// Shared by every FieldSettings instance. It counts ChangeByDatas calls still running, so
        /// that cascading calls share one progress dialog.
        /// </summary>
        static int ChangeByCount = 0;
        /// <summary>
        /// 列連動
        /// </summary>
        public virtual async Task ChangeByDatas(bool isOpenProgress = true)
        {
            // Nothing to do without target fields or an owning program. While Parent.IsRunning is
            // set, changes are not propagated.
            if (WelretraCommon.Extend.IsNull(ChangeBy)) return;
            if (Parent == null) return;
            if (Parent.IsRunning) return;
            try
            {
                // Only the outermost call, when the counter goes from 0 to 1, opens the progress
                // dialog. Nested calls made by cascading fields only raise the count.
                ChangeByCount++;
                if (isOpenProgress && ChangeByCount == 1) MessageBox.OpenProgress(null, Field);
                // The target fields are looked up on this field's own page, and the value pushed
                // to them is the current text of this field's control, which may be null.
                var sets = Parent.PageSettings.Get2(PageID);
                string value = Control?.Value;
                foreach (var field in ChangeBy.Split(','))
                {
                    try
                    {
                        // Names in ChangeBy that do not exist on the page are skipped quietly.
                        var fs = sets.GetField(field);
                        if (fs == null) continue;
                        await ChangeField(fs, value);
                        // Repeating pages hold copies of the fields, so the same named field on
                        // every repeat page receives the value too.
                        var psThis = Parent.PageSettings.Get2(fs.PageID);
                        if (psThis != null && psThis.IsRepeat)
                        {
                            foreach (var p in psThis.RepeatPages)
                            {
                                await ChangeField(p.GetField(field), value);
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        // An error on one target is logged and the loop goes on, so one failing
                        // field does not stop the others from updating.
                        Common.WriteError(e1);
                        continue;
                    }
                }
            }
            catch (Exception e2)
            {
                Common.WriteError(e2);
            }
            finally
            {
                // Closing is delayed by one second and runs only if no other change-by call has
                // started since. This stops the dialog from flickering when updates chain one
                // after another.
                ChangeByCount--;
                if (isOpenProgress) Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    // The progress dialog is a UI element, so it is closed on the main thread.
                    if (ChangeByCount == 0) MainThread.BeginInvokeOnMainThread(() =>
                    {
                        MessageBox.CloseProgress(Field);
                    });
                });
            }
        }

        private async Task ChangeField(FieldSettings fs, string value)
        {
            // The whole update runs on the main thread, because it reads and writes control
            // values.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (fs?.Control == null) return;
                var c = fs.Control;
                // A non-empty source value recalculates the target. An empty one may clear it,
                // depending on the SetChangeByNullValue setting below.
                if (!value.IsNull())
                {
                    // Lets the target control react first, for example by reloading its own option
                    // list, before its value is chosen.
                    await c.ChangeBy();
                    // Collects the values of the whole page, so that default formulas can refer to
                    // any field on it.
                    var data = Parent.GetFormDatas(PageID, true);
                    if (Control is ISelector sct)
                    {
                        // When the source is a selector, the columns of its selected row are
                        // merged into the data, so target defaults can use the selected record's
                        // other columns.
                        data = data.Blend(sct.SelectedItem);
                    }
                    string v;
                    // These default types compute a value from the data, so they are always run
                    // again. Other types keep the value already present in the form data and use
                    // the default only when it is empty.
                    switch (fs.DefaultType)
                    {
                        case DefaultType.Api:
                        case DefaultType.Sql:
                        case DefaultType.AutoID:
                        case DefaultType.AutoID2:
                        case DefaultType.Format:
                        case DefaultType.JavaScript:
                            v = fs.GetDefaultValue(data);
                            break;
                        default:
                            v = data.Get(fs.Field);
                            // Asynchronous so that Api defaults can await the request. Other types
                            // are passed on to GetDefaultValue.
                            if (v.IsNull()) v = await fs.GetDefaultValueAsync(data);
                            break;
                    }
                    if (fs.Control is ComboBox comboBox)
                    {
                        var VALUE = v;
                        // A value that is not among the ComboBox's loaded options is dropped to
                        // null, so the box never shows a key it cannot display.
                        var isLose = !(comboBox.Datas?.Where(d => d.Value == VALUE).Count() > 0);
                        if (isLose) v = null;
                    }
                    // Writes the value to both the control and the shared data dictionary, so
                    // later targets in the same loop see it.
                    c.Value = data[fs.Field] = v;
                }
                else if (!WelretraCommon.Extend.IsFalse(Common.Xaml?.GetSetting("SetChangeByNullValue")))
                {
                    // Clears the target. A ComboBox also reloads its options, and then the
                    // target's own ChangeBy targets are cleared in turn, so an empty value runs
                    // down the whole dependency chain.
                    c.Value = null;
                    if (c is ComboBox) await c.ChangeBy();
                    await fs.ChangeByDatas();
                }
            });
        }

        /// <summary>
        /// 連線表的資料
        /// </summary>
        /// <returns></returns>
        public Task<List<Dictionary<string, string>>> DatasAsync
        {
            get
            {
                // Returns the cached Datas when they are set. CreateDatasAsync returns its list
                // without assigning Datas, so while Datas stays null every read sends a new
                // request.
                if (Datas == null) return CreateDatasAsync();
                return Task.FromResult(Datas);
            }
        }


        public FieldSettings()
        {
            // Fields created in code through this constructor are marked as custom. Fields built
            // from a settings row keep IsCustomField false.
            IsCustomField = true;
        }

        /// <summary>
        /// 欄位設定
        /// </summary>
        /// <param name="row"></param>
        public FieldSettings(Dictionary<string, string> row)
        {

            // A null row leaves every member at its initializer value, so the result looks like a
            // default field but with IsCustomField false.
            if (row == null) return;
            // Uses the dictionary indexer, so a row without a "Field" key throws
            // KeyNotFoundException. All the other keys are optional and read through Get.
            Field = row["Field"];
            Name = row.Get("Name");
            PageID = row.Get("PageID");
            Format = row.Get("Format").SignParse();
            Mode = row.Get("Mode");
            // Missing ValueField and DisplayField entries keep the initializer defaults, "id" and
            // "name".
            ValueField = row.Get("ValueField").Default(ValueField);
            DisplayField = row.Get("DisplayField").Default(DisplayField);
            TableName = row.Get("TableName");
            SqlScript = row.Get("SqlScript");
            OriginalDefaultValue = row.Get("DefaultValue");
            ChangeBy = row.Get("ChangeBy");
            Other = row.Get("Other");
            LeftJoin = row.Get("LeftJoin");
            NextField = row.Get("NextField");
            Icon = row.Get("Icon");
            ClonePageID = row.Get("ClonePageID");
            Filter = row.Get("Filter");
            Group = row.Get("Group");
            Action = row.Get("Action");
            Align = row.Get("Align");
            Sorting = row.Get("Sorting");
            Validate = row.Get("Validate");
            MinValue = row.Get("MinValue");
            MaxValue = row.Get("MaxValue");
            Permissions = ControlPermission.CreatePermissions(this, row.Get("Permissions"));
            // Properties must be assigned before IsEmptyDatasHide, which reads its flag from
            // Properties rather than from the row.
            Properties = (MyData)row.Get("Properties");
            IsShowGrid = row.GetBool("IsShowGrid");
            IsVirtualField = row.GetBool("IsVirtualField");
            // The visibility flag is read from the "Visible" key, not from "IsVisible".
            IsVisible = row.GetBool("Visible");
            IsAllowBlank = row.GetBool("IsAllowBlank");
            // IsKey is set after IsAllowBlank, and its setter forces IsAllowBlank to false, so a
            // key field is never optional whatever the row says.
            IsKey = row.GetBool("IsKey");
            IsShowTag = row.GetBool("IsShowTag");
            IsEmptyDatasHide = Properties.GetBool("IsEmptyDatasHide");

            // Values that cannot be parsed leave the enum at its default. The MobileEvent value
            // comes from the "FnType" key.
            if (Enum.TryParse(row.Get("ControlType"), out ControlType type)) ControlType = type;
            if (Enum.TryParse(row.Get("QueryType"), out QueryType queryType)) QueryType = queryType;
            if (Enum.TryParse(row.Get("OrderBy"), out DataOrderBy orderby)) OrderBy = orderby;
            if (Enum.TryParse(row.Get("FnType"), out MobileEvent fnType)) Event = fnType;
            if (Enum.TryParse(row.Get("DefaultType"), out DefaultType DefaultTyp)) DefaultType = DefaultTyp;

            if (int.TryParse(row.Get("Width"), out int width)) Width = width;
            if (int.TryParse(row.Get("Height"), out int rowHeight)) Height = rowHeight;
            if (int.TryParse(row.Get("ColSpan"), out int colSpan)) ColSpan = colSpan;
            // When MaxLength is missing, a positive whole MaxValue becomes the length limit.
            // MaxValue "20" gives MaxLength 20, while "0" or "2024/12" leave it at -1.
            if (int.TryParse(row.Get("MaxLength"), out int maxLength)) MaxLength = maxLength;
            else if (int.TryParse(MaxValue, out int maxv) && maxv > 0) MaxLength = maxv;
            // Stores the raw size through the setter. The global scale is applied only when
            // FontSize is read.
            if (double.TryParse(row.Get("FontSize"), out double fontsize)) FontSize = fontsize;


            var command = row.Get("Command") ?? string.Empty;
            // Text of two characters or fewer, such as "{}", is not parsed, so Command stays null
            // instead of holding an empty dictionary.
            if (command.Length > 2)
            {
                Command = command.Deserialize<object>();
            }

            Margin = row.Get("Margin").ToThickness();
            Padding = row.Get("Padding").ToThickness();

            var isreadonly = row.Get("IsReadOnly");
            // IsReadOnly holds a comma list: "1" locks the field for new records, "2" locks it
            // when editing, and "1,2" sets both. Other entries are ignored.
            if (!isreadonly.IsNull())
                foreach (var arg in isreadonly.Split(','))
                {
                    switch (arg)
                    {
                        case "1":
                            IsReadOnlyNew = true;
                            break;
                        case "2":
                            IsReadOnlyEdit = true;
                            break;
                        default:
                            break;
                    }
                }

            var colors = row.Get("Color");
            // A JSON color value becomes a value-to-color map used by GetColorFormatValue. The
            // word "code" loads that map from the CodeDefaultColor element of the control Xaml.
            if (colors.IsJson())
            {
                ColorFormat = colors;
            }
            else if (colors?.Trim() == "code")
            {
                ColorFormat = Common.ControlXaml?.Root?.Element("CodeDefaultColor")?.Value;
            }
            else if (!colors.IsNull())
            {
                // A plain comma list is kept in order, with index 0 as the text color and 1 as the
                // background, matching ColorIndex.
                Colors = new List<string>(colors.Split(','));
                for (int i = 0; i < Colors.Count; i++)
                {
                    // Entries that name a Color in the application resources are replaced by its
                    // hex text. With "Primary,#FF0000", "Primary" becomes the resource's hex and
                    // "#FF0000" is left as written.
                    if (!WelretraCommon.Extend.IsNull(Colors[i]) && Xamarin.Forms.Application.Current.Resources.TryGetValue(Colors[i], out object value) && value is Xamarin.Forms.Color color)
                    {
                        Colors[i] = color.ToHex();
                    }
                }
            }
            var extras = row.Get("Additional");
            // Extra markers are added to the list made by the initializer. An "End" marker forces
            // right alignment, overriding the Align column read above.
            if (extras != null && !extras.IsNull())
                Additional.AddRange(extras.Split(','));
            if (Additional.Contains("End")) Align = "Right";
            // The Triggers setter ignores null, so a row without "Trigger" keeps the empty default
            // list. The back-reference is then pointed at this field.
            Triggers = (TriggerList)row.Get("Trigger");
            Triggers.Field = this;

            try
            {
                // Both lists are parsed inside one try block. If Datas fails to parse, Datas2 is
                // not read and both stay null.
                Datas = row.Get("Datas").ConvertList();
                Datas2 = row.Get("Datas2").ConvertList();
            }
            catch
            {
                //無法解析的Datas結構
            }
        }

        /// <summary>
        /// 克隆這個欄位(但不複製資料)
        /// </summary>
        /// <returns></returns>
        public FieldSettings CloneField(string pageid = null)
        {
            // The page ID is replaced only when a non-empty one is given. Otherwise the copy stays
            // on the same page.
            var obj = (FieldSettings)Clone();
            if (obj != null && !pageid.IsNull()) obj.PageID = pageid;
            return obj;
        }

        /// <summary>
        /// 克隆這個欄位(但不複製資料)
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone makes a shallow copy, so reference members such as Control, Colors,
            // Additional, Properties, Datas and the trigger list are shared with the original.
            return MemberwiseClone();
        }

        /// <summary>
        /// 查詢此欄位XamlView
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public View XamlView(Dictionary<string, string> data = null)
        {
            var xaml = Parent?.Xaml;
            View v = null;
            // Lookup order: a view keyed by page ID plus field name, then one keyed by the field
            // name alone, then one keyed by Mode. The first match wins. For PageID "main" and
            // Field "qty" the keys are "mainqty", then "qty".
            if (v == null) v = xaml?.XamlView(PageID + Field, data, false, false);
            if (v == null) v = xaml?.XamlView(Field, data, false, false);
            if (v == null && !WelretraCommon.Extend.IsNull(Mode)) v = xaml?.XamlView(Mode, data, false, false);
            return v;
        }

        /// <summary>
        /// 隱式轉換字串
        /// </summary>
        /// <param name="field"></param>
        public static implicit operator FieldSettings(string field)
        {
            // Lets a plain field name be used where a FieldSettings is expected. Only Field is set
            // here on the created instance.
            FieldSettings fs = A.Common.CreateField();
            fs.Field = field;
            return fs;
        }

        /// <summary>
        /// 取得下一欄位設定
        /// </summary>
        public FieldSettings NextFieldSettings
        {
            get
            {
                var proset = Parent;
                if (proset == null) return null;
                // Looks up NextField among the fields of this field's own page. It returns null
                // without a Parent.
                var set = proset.Fields.Get2(PageID);
                return set.Get2(NextField);
            }
        }

        /// <summary>
        /// 讀取此欄位下拉資料，查詢依拉宮格內容
        /// </summary>
        /// <returns></returns>
        public async Task<List<Dictionary<string, string>>> CreateDatasAsync(string value = null, Dictionary<string, string> data = null)
        {
            List<Dictionary<string, string>> ds = null;
            try
            {
                // Fetches the option rows for this field and filters them with
                // ApiHelper.FilterDatas before any extra counting.
                ds = await A.Request.GetFieldDatasAsync(this, value, data);
                ApiHelper.FilterDatas(ds, this);
                if (ExtraDataSource != null)
                {
                    // Loops over a copy made with ToList, so rows can be removed from ds during
                    // the loop without breaking the enumeration.
                    foreach (var d in ds.ToList())
                    {
                        var sourceData = await ExtraDataSource.GetDatasAsync(d);
                        switch (ExtraDataSource.Mode)
                        {
                            // Count writes the related total into each row under
                            // ExtraDataSource.Field, or under "count" when that is empty. A row
                            // whose total is 7 gets "7".
                            case ApiDataSource.ApiSourceMode.Count:
                                d[ExtraDataSource.Field.Default("count")] = sourceData.TotalElements.ToString();
                                break;
                            // CountRemoveZero does the same but drops rows whose total is zero, so
                            // only options that have related records remain.
                            case ApiDataSource.ApiSourceMode.CountRemoveZero:
                                if (sourceData.TotalElements > 0)
                                    d[ExtraDataSource.Field.Default("count")] = sourceData.TotalElements.ToString();
                                else
                                    ds.Remove(d);
                                break;
                            default:
                                break;
                        }
                    }
                }
                // A non-empty result registers this field in Parent.DataMap under its name.
                if (!WelretraCommon.Extend.IsNull(ds) && Parent != null)
                {
                    Parent.DataMap[Field] = this;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and whatever ds held at that point is returned, which may be
                // null or a partly processed list.
                Common.WriteError(e);
            }
            return ds;
        }

        /// <summary>
        /// 取得預設值
        /// </summary>
        /// <returns></returns>
        public virtual string GetDefaultValue(Dictionary<string, string> data = null)
        {
            string result;
            try
            {
                // Each DefaultType has its own way of producing the value. OriginalDefaultValue is
                // its argument, such as a key, a formula, a URL or a script.
                switch (DefaultType)
                {
                    case DefaultType.Session:
                        // Reads the session entry named by OriginalDefaultValue, or by Field when
                        // that is empty. A missing entry gives an empty string, not null.
                        var key = OriginalDefaultValue.Default(Field);
                        result = Common.UD?.Datas?.Get(key) ?? string.Empty;
                        break;
                    case DefaultType.Parent:
                        {
                            var pageSettings = this.PageSetting;
                            // A cloned page has no data of its own here, so the original page's
                            // settings are used instead.
                            if (pageSettings.IsClonePage)
                            {
                                pageSettings = pageSettings.Parent.PageSettings.Get2(pageSettings.OrgPageID);
                            }
                            var value = pageSettings?.Data.Get(OriginalDefaultValue.Default(Field));
                            if (WelretraCommon.Extend.IsNull(value))
                            {
                                // When the page has no value, the parent page of the current page
                                // is tried with the same key.
                                value = Common.PageInfo.CurrentPage2?.ParentPage?.Data?.Get(OriginalDefaultValue.Default(Field));
                            }
                            // Label controls get the display part of the value, and other controls
                            // get the value part.
                            if (ControlType == ControlType.Label) result = WelretraCommon.Extend.Name(value);
                            else result = WelretraCommon.Extend.Value(value);
                            break;
                        }
                    case DefaultType.ToDay:
                        DateTime now1 = A.Request.Now(false);
                        // "start" moves the current time to midnight, and "end" moves it to
                        // 23:59:59 on the same day. Any other argument keeps the current time. The
                        // result is always "yyyy/MM/dd HH:mm:ss".
                        switch (OriginalDefaultValue?.Trim().ToLower())
                        {
                            case "start":
                                now1 = new DateTime(now1.Year, now1.Month, now1.Day);
                                break;
                            case "end":
                                now1 = new DateTime(now1.Year, now1.Month, now1.Day, 23, 59, 59);
                                break;
                        }
                        result = now1.ToString("yyyy/MM/dd HH:mm:ss");
                        break;
                    case DefaultType.YearMonth:
                        result = A.Request.Now(false).ToString("yyyy/MM");
                        break;
                    case DefaultType.ThisDateString:
                        result = A.Request.Now(false).ToString("yyyy/MM/dd HH:mm");
                        break;
                    case DefaultType.ThisTime:
                        result = A.Request.Now(false).ToString("HH:mm:ss");
                        break;
                    case DefaultType.DateTime:
                        // An empty argument gives an empty string. Text that
                        // StringFormat.TrySignDate cannot turn into a date gives null.
                        if (OriginalDefaultValue.IsNull()) result = string.Empty; else
                        {
                            var d2 = OriginalDefaultValue.Trim();
                            if (StringFormat.TrySignDate(d2, A.Request.Now(false), out string st2))
                            {
                                result = st2;
                            }
                            else result = null;
                        }
                        break;
                    case DefaultType.Formula:
                        {
                            string datetime = null;
                            var code = OriginalDefaultValue ?? string.Empty;
                            string add = null;
                            // "b,3d" splits into code "b" and offset "3d". Only the first two
                            // parts are used.
                            if (code.Contains(","))
                            {
                                var shape = code.Split(',');
                                code = shape[0];
                                add = shape[1];
                            }
                            // Formulas apply only to DateField controls. For any other control
                            // type the result is null.
                            if (ControlType == ControlType.DateField)
                            {
                                DateTime v2;
                                DateTime now = A.Request.Now(false);
                                switch (code)
                                {
                                    case "t":
                                        v2 = now;
                                        break;
                                    case "b":
                                        // "b" is the first of the current month. "e" adds one
                                        // month to that and steps back one day, which gives the
                                        // month's last day whatever its length.
                                        v2 = new DateTime(now.Year, now.Month, 1);
                                        break;
                                    case "e":
                                        v2 = new DateTime(now.Year, now.Month, 1);
                                        v2 = v2.AddMonths(1);
                                        v2 = v2.AddDays(-1);
                                        break;
                                    default:
                                        // Any other code is used as a .NET date format on the
                                        // current time and returned at once, without the offset.
                                        // "yyyyMM" gives the year and month as six digits.
                                        return now.ToString(code);
                                }
                                if (add != null && add.EndsWith("d"))
                                {
                                    // Only offsets ending in "d" are applied, as days. "-1d" moves
                                    // one day back, and "e,1d" gives the first day of the next
                                    // month.
                                    v2 = v2.AddDays(Convert.ToDouble(add.Remove(add.Length - 1)));
                                }
                                datetime = v2.ToString("yyyy/MM/dd");
                            }
                            result = datetime;
                        }
                        break;
                    case DefaultType.ProID:
                        result = Parent?.ProID;
                        break;
                    case DefaultType.True:
                        result = "Y";
                        break;
                    case DefaultType.Guid:
                        // A new GUID is produced on every call, so each read of DefaultValue
                        // returns a different value.
                        result = Guid.NewGuid().ToString();
                        break;
                    case DefaultType.None:
                        result = null;
                        break;
                    case DefaultType.AutoID:
                        // Passes the given data on. GetAutoID falls back to the form data when it
                        // is null.
                        result = GetAutoID(data);
                        break;
                    case DefaultType.Api:
                        {
                            // The request is marked to use the cache, so repeated defaults with
                            // the same request can be answered without another call.
                            var api = new WelretraCommon.Models.ApiRequestModel() { IsUseCache = true };
                            if (OriginalDefaultValue.IsJson())
                            {
                                // The JSON argument is first filled from the form data and then
                                // parsed. It must contain "url" and "result". Without either of
                                // them the default is null.
                                var call = WelretraCommon.Extend.ToDictionary(OriginalDefaultValue.Format(data, PageID, Parent));
                                var url = call.Get("url");
                                var resultCode = call.Get("result");
                                if (WelretraCommon.Extend.IsNull(url) || WelretraCommon.Extend.IsNull(resultCode))
                                {
                                    result = null;
                                    break;
                                }
                                Dictionary<string, string> parms = null;
                                // Optional "params" is sent as request parameters. Optional
                                // "config.method" is upper-cased and parsed into ApiMethod. If
                                // either is missing or not valid, the request keeps null
                                // parameters or method 0.
                                if (call.Get("params").IsJson())
                                {
                                    parms = call["params"].ToDictionary();
                                }
                                WelretraCommon.ApiMethod apiMethod = 0;
                                if (call.Get("config").IsJson())
                                {
                                    var method = call.Get("config").ToDictionary().Get("method")?.ToUpper();
                                    if (!method.IsNull())
                                        Enum.TryParse(method, out apiMethod);
                                }
                                var json = api.GetList(url, parms, apiMethod);
                                if (json?.Count > 0)
                                {
                                    // A leading "0." is removed, so "0.maxNo" reads column "maxNo"
                                    // of the first row.
                                    if (resultCode.StartsWith("0.")) resultCode = resultCode.Substring(2);
                                    // A trailing "*-1" or "#qr" is cut off (three characters), and
                                    // an empty result becomes "-1". "0.maxNo*-1" reads "maxNo" and
                                    // gives "-1" when that column is empty.
                                    if (resultCode.EndsWith("*-1") || resultCode.EndsWith("#qr"))
                                    {
                                        resultCode = resultCode.Substring(0, resultCode.Length - 3);
                                        var mx = json[0].Get(resultCode);
                                        if (mx.IsNull()) mx = "-1";
                                        result = mx;
                                        break;
                                    }
                                    else
                                    {
                                        result = json[0].Get(resultCode);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // The non-JSON form is "request|column". Text without a "|" gives
                                // null.
                                var columns = (OriginalDefaultValue ?? string.Empty).Trim().Split('|');
                                if (columns == null || columns.Length < 2)
                                {
                                    result = null;
                                    break;
                                }
                                // The request text is sign-parsed and then filled from the form
                                // data, so it can refer to other field values.
                                if (data == null) data = Parent?.GetFormDatas(PageID, false);
                                var v = columns[0].SignParse();
                                var valueField = columns[1];
                                v = v.Format(data, PageID, Parent);
                                var json = api.GetList(v);
                                if (json?.Count > 0)
                                {
                                    // The first returned row is kept in the current page's
                                    // ControlDatas under this field's name, so other code can read
                                    // its other columns.
                                    if (Common.PageInfo.CurrentPage2 != null)
                                        Common.PageInfo.CurrentPage2.ControlDatas[Field] = json[0];
                                    // A column part that contains a sign is formatted against the
                                    // first row. Otherwise it is a plain column name looked up in
                                    // that row.
                                    if (valueField.IsSign())
                                    {
                                        result = valueField.Format(json[0], PageID, Parent);
                                        break;
                                    }
                                    else
                                    {
                                        result = json[0].Get(valueField);
                                        break;
                                    }
                                }
                            }
                            // Reached only when no rows come back, because every other path above
                            // leaves the switch with break.
                            result = null;
                            break;
                        }
                    case DefaultType.Format:
                        // Without given data, the values of the current page are used to fill the
                        // format.
                        if (data == null) data = Parent?.GetFormDatas(PageID, false);
                        result = AppExtend.FormatValue(OriginalDefaultValue, data, PageID, Parent);
                        break;
                    case DefaultType.JavaScript:
                        {
                            if (data == null) data = Parent?.GetFormDatas(PageID, false);
                            // The script runs with this field, the data and the control's element
                            // available to it. Its return value is the default.
                            var mj = new MyJavaScript() { Field = this, Data = data, Element = Control as Element};
                            result = mj.Execute(OriginalDefaultValue);
                        }
                        break;
                    case DefaultType.Cache:
                        {
                            // Reads the cached entry named by CacheName. Nothing is written here.
                            result = WelretraCommon.Essentials.Cache.GetPropertie(CacheName, null);
                            break;
                        }
                    default:
                        // Types without their own case here, Sql and AutoID2 among them, return
                        // OriginalDefaultValue as written, or an empty string.
                        result = OriginalDefaultValue ?? string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and gives null, so callers never see an exception from a
                // default.
                Common.WriteError(ex);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// 取得預設值
        /// </summary>
        /// <returns></returns>
        public async virtual Task<string> GetDefaultValueAsync(Dictionary<string, string> data = null)
        {
            try
            {
                // Only None and Api are handled here. Every other type runs through the
                // synchronous GetDefaultValue with the same data.
                switch (DefaultType)
                {
                    case DefaultType.None:
                        return null;
                    case DefaultType.Api:
                        {
                            var api = new WelretraCommon.Models.ApiRequestClient() { IsUseCache = true };
                            if (OriginalDefaultValue.IsJson())
                            {
                                var call = WelretraCommon.Extend.ToDictionary(OriginalDefaultValue.Format(data, PageID, Parent));
                                var url = call.Get("url");
                                var resultCode = call.Get("result");
                                if (WelretraCommon.Extend.IsNull(url) || WelretraCommon.Extend.IsNull(resultCode))
                                {
                                    return null;
                                }
                                Dictionary<string, string> parms = null;
                                if (call.Get("params").IsJson())
                                {
                                    parms = call["params"].ToDictionary();
                                }
                                WelretraCommon.ApiMethod apiMethod = 0;
                                if (call.Get("config").IsJson())
                                {
                                    var method = call.Get("config").ToDictionary().Get("method")?.ToUpper();
                                    if (!method.IsNull())
                                        Enum.TryParse(method, out apiMethod);
                                }
                                // Same rules as the Api case of GetDefaultValue, but the request
                                // is awaited through ApiRequestClient and the method is set on the
                                // client.
                                api.ApiMethod = apiMethod;
                                var json = await api.GetListAsync(url, parms);
                                if (json?.Count > 0)
                                {
                                    if (resultCode.StartsWith("0.")) resultCode = resultCode.Substring(2);
                                    if (resultCode.EndsWith("*-1") || resultCode.EndsWith("#qr"))
                                    {
                                        resultCode = resultCode.Substring(0, resultCode.Length - 3);
                                        var mx = json[0].Get(resultCode);
                                        if (mx.IsNull()) mx = "-1";
                                        return mx;
                                    }
                                    else
                                    {
                                        return json[0].Get(resultCode);
                                    }
                                }
                            }
                            else
                            {
                                var columns = (OriginalDefaultValue ?? string.Empty).Trim().Split('|');
                                if (columns == null || columns.Length < 2)
                                {
                                    return null;
                                }
                                if (data == null) data = Parent?.GetFormDatas(PageID, false);
                                var v = columns[0].SignParse();
                                var valueField = columns[1];
                                v = v.Format(data, PageID, Parent);
                                var json = await api.GetListAsync(v);
                                if (json?.Count > 0)
                                {
                                    if (Common.PageInfo.CurrentPage2 != null)
                                        Common.PageInfo.CurrentPage2.ControlDatas[Field] = json[0];
                                    // Same column rules as the synchronous path: a column with
                                    // signs is formatted against the first row, otherwise its
                                    // value is read directly.
                                    return valueField.IsSign() ? valueField.Format(json[0], PageID, Parent) : json[0].Get(valueField);
                                }
                            }
                            return null;
                        }
                    default:
                        return GetDefaultValue(data);

                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return null;
            }
        }

        /// <summary>
        /// 自動取得ID
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public virtual string GetAutoID(Dictionary<string, string> data = null,bool isUpdata = false)
        {
            try
            {
                // Without given data, the form data come from Parent. A missing Parent throws
                // here, which is logged and gives null.
                if (data == null) data = Parent.GetFormDatas(false);
                // OriginalDefaultValue holds the ID rule. isUpdata is passed on with it.
                return A.Request.GetAutoID(OriginalDefaultValue, data, isUpdata);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return null;
        }

        /// <summary>
        /// 取得顯示值
        /// </summary>
        /// <param name="value">PK</param>
        /// <param name="data">資料</param>
        /// <returns></returns>
        public string GetText<T>(Dictionary<string, T> data, string def = null)
        {
            // A ready-made display column named after the field plus "_text" wins. With Field
            // "dept" the column "dept_text" is tried first.
            var tv = data.Get(Field + "_text")?.ToString();
            if (!WelretraCommon.Extend.IsNull(tv))
            {
                return tv;
            }
            // Otherwise the raw value is turned into display text through the option lookup below.
            return GetText(data.Get(Field)?.ToString(), def);
        }

        /// <summary>
        /// 取得顯示值
        /// </summary>
        /// <param name="value">PK</param>
        /// <param name="data">資料</param>
        /// <returns></returns>
        public string GetText(string value, string def = null)
        {
            // An empty value returns the given fallback without any lookup.
            if (WelretraCommon.Extend.IsNull(value)) return def;
            string tv = null;
            try
            {
                // Option rows are matched on ValueField, or on "id" when that is empty.
                var vField = ValueField.Default("id");
                if (DisplayField.IsNull())
                {
                    // An empty DisplayField is copied from the first field in the program with the
                    // same name that has one. This changes this instance for later calls.
                    foreach (var f in Parent.AllFields)
                    {
                        if (f.Field == Field && !f.DisplayField.IsNull())
                        {
                            DisplayField = f.DisplayField;
                            break;
                        }
                    }
                }
                // A JSON value already holds the whole record, so its display column is read
                // directly without searching.
                if (value.IsJson())
                {
                    return value.ToDictionary().GetName(DisplayField);
                }
                if (!Datas.IsNull())
                {
                    // Searches this field's own options for the first row whose key equals the
                    // value.
                    foreach (var row in Datas)
                    {
                        if (row.Get(vField) == value)
                        {
                            tv = row.GetName(DisplayField);
                            break;
                        }
                    }
                }
                else
                {
                    // Without local options, the first field in the program with the same name and
                    // loaded options is searched. The search stops after that field even when no
                    // row matches.
                    foreach (var f in Parent.AllFields)
                    {
                        if (f.Field == Field && !f.Datas.IsNull())
                        {
                            foreach (var row in f.Datas)
                            {
                                if (row.Get(vField) == value)
                                {
                                    tv = row.GetName(DisplayField);
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
                if (tv.IsNull())
                {
                    // An empty script is borrowed from a same-named field in the program. The
                    // SqlScript setter stores it on this instance for later calls.
                    if (WelretraCommon.Extend.IsNull(SqlScript))
                    {
                        foreach (var f in Parent.AllFields)
                        {
                            if (f.Field == Field && !WelretraCommon.Extend.IsNull(f.SqlScript))
                            {
                                SqlScript = f.SqlScript;
                                break;
                            }
                        }
                    }
                    if (!WelretraCommon.Extend.IsNull(SqlScript))
                    {
                        // As a last resort, the record is fetched by ID through the script and its
                        // display column is read.
                        tv = A.Request.GetDataById(SqlScript, value).GetName(DisplayField);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            // An empty result, whether nothing matched or an error was logged, returns the given
            // fallback.
            if (!tv.IsNull()) return tv;
            return def;
        }

        /// <summary>
        /// 取得主鍵資料
        /// </summary>
        /// <param name="value">PK</param>
        /// <param name="data">資料</param>
        /// <returns></returns>
        public string GetValue<T>(Dictionary<string, T> data)
        {
            // Reads this field's value from the row as text and extracts its key.
            return GetValue(data.Get(Field)?.ToString());
        }
        /// <summary>
        /// 取得主鍵資料
        /// </summary>
        /// <param name="value">PK</param>
        /// <param name="data">資料</param>
        /// <returns></returns>
        public string GetValue(string value)
        {
            var v = value;
            // A JSON record yields its key column. {"id":"A1","name":"x"} gives "A1", and a record
            // without the key gives null.
            if (v.IsJson())
            {
                var row = v.Deserialize<JToken>();
                var valueField = ValueField.Default("id");
                if (!row.ContainsKey(valueField)) return null;
                var jsv = row[valueField];
                // Only string keys are extracted. For {"id":5} the check fails and the whole JSON
                // text is returned.
                if (jsv.Type == JTokenType.String)
                {
                    return jsv.ToString();
                }
            }
            return v;
        }


        /// <summary>
        /// 客製化顯示
        /// </summary>
        public ApiDataSource ExtraDataSource { get; set; }

        /// <summary>
        /// 下顯示方式
        /// </summary>
        public DataTemplate DataTemplate { get; set; }

        /// <summary>
        /// 下顯示方式
        /// </summary>
        public DataTemplate TitleDataTemplate { get; set; }

        /// <summary>
        /// 直接建立控制項
        /// </summary>
        public virtual View CreateView
        {
            get
            {
                View v = null;
                try
                {
                    // Every read builds a new view and replaces Control, so callers should read
                    // this property once per layout.
                    switch (ControlType)
                    {
                        case ControlType.NumberField:
                            v = new NumberField(this);
                            break;
                        case ControlType.DateField:
                        case ControlType.DateSlide:
                            // DateField and DateSlide use the Taiwan date form only when Mode is
                            // "TwDate". DateField2 always uses it.
                            v = new iDateField(this) { IsTwDate = Mode == "TwDate" };
                            break;
                        case ControlType.DateField2:
                            v = new iDateField(this) { IsTwDate = true };
                            break;
                        case ControlType.TimeField:
                            v = new TimeField(this);
                            break;
                        case ControlType.ComboBox:
                            v = new ComboBox(this);
                            break;
                        case ControlType.Selector:
                            // On low Android versions the selector is built with automatic focus
                            // turned off.
                            if (Common.IsLowAndroid) v = new Selector(this) { IsAutoFocus = false }; else v = new Selector(this);
                            break;
                        case ControlType.CheckBox:
                            v = new Controls.CheckBox(this);
                            break;
                        case ControlType.TextArea:
                            v = new iTextArea(this);
                            break;
                        case ControlType.Camere:
                            v = new Camera(this);
                            break;
                        case ControlType.FileUpload:
                        case ControlType.FileUploadMultiple:
                            v = new FileUploads(this);
                            break;
                        case ControlType.Signature:
                            v = new Signature(this);
                            break;
                        case ControlType.UrlButton:
                            v = new UrlButton(this);
                            // Keeps the side margins and sets 20 above and below.
                            v.Margin = new Thickness(v.Margin.Left, 20, v.Margin.Right, 20);
                            break;
                        case ControlType.Button:
                        case ControlType.IconButton:
                            v = new IconButton(this);
                            break;
                        case ControlType.FlowButton:
                            v = new FlowButton(this);
                            break;
                        case ControlType.Image:
                            v = new ImageLayout(this);
                            break;
                        case ControlType.Phone:
                            v = new Phone(this);
                            break;
                        case ControlType.MultiSelector:
                            v = new MultiSelector(this);
                            break;
                        case ControlType.CheckBoxGroup:
                            v = new CheckButtonGroup(this) { Mode = CheckButtonGroup.CheckButtonGroupMode.IconLabel, Limit = -1 };
                            break;
                        case ControlType.DateText:
                            v = new iDateText(this);
                            break;
                        case ControlType.Position:
                            v = new Position(this);
                            break;
                        case ControlType.HtmlView:
                            v = new HybridWebView(this);
                            break;
                        case ControlType.VideoView:
                            v = new VideoPlayer(this);
                            break;
                        case ControlType.TextField:
                            v = new iTextBox(this);
                            break;
                        case ControlType.Cameras:
                            v = new Cameras(this);
                            break;
                        case ControlType.Tag:
                            // Tag returns at once, so it skips the alignment and Maps steps below.
                            Control = new Tag(this);
                            v = Control as View;
                            return v;
                        case ControlType.Label:
                            v = new iLabel(this);
                            break;
                        case ControlType.MultiButtons:
                            v = new iMultiButtons(this);
                            break;
                        case ControlType.Template:
                            v = new Template(this);
                            break;
                        case ControlType.Line:
                            {
                                // A "Line" view from the control Xaml is used when one exists,
                                // otherwise a gray BoxView one unit high. The first configured
                                // color, if any, replaces its background. Control is not set for
                                // lines.
                                var line = Common.ControlXaml.XamlView("Line") ?? new BoxView() { HeightRequest = 1, BackgroundColor = Xamarin.Forms.Color.Gray };
                                var c = GetColor();
                                if (c != null) line.BackgroundColor = c.Value;
                                return line;
                            }
                        case ControlType.TabButton:
                            // Tab buttons have no view of their own, so null is returned and
                            // Control is left as it was.
                            return null;
                        case ControlType.Collection:
                            v = new Collection(this);
                            break;
                        case ControlType.DateTime:

                            v = new DateTimeField(this);
                            break;
                        case ControlType.Panorama:
                            v = new Panorama(this);
                            break;
                        case ControlType.Month:
                            v = new Month(this);
                            break;
                        case ControlType.List:
                            // For lists, NextField is used as the ID of the page that describes
                            // the list, not as a field name.
                            var set = Parent?.PageSettings.Get2(NextField);
                            // The list refreshes when a record is saved on the top group page
                            // reached from the list page's next page.
                            var msgPageid = set?.NextPage?.TopGroupPage?.PageID;
                            if (set?.ListType == ListType.Table)
                            {
                                // Table-type list pages get a horizontally scrolling table that
                                // loads its data at once. Other list types get a ListLayout
                                // initialised here.
                                var tl = new TableLayout(set) { Field = this, Orientation = ScrollOrientation.Horizontal};
                                v = tl;
                                tl.LoadDatas(null);
                                // Saves from the matching page refresh the current row with the
                                // saved data. Saves from other pages are ignored.
                                if (!msgPageid.IsNull()) MyMessagingCenter.Subscribe(tl, EventType.AfterSave, (MessagingCenterModel m) =>
                                {
                                    if (m.PageID == msgPageid) tl.RefreshCurrent(m.Data);
                                });
                            }
                            else
                            {
                                var ll = new ListLayout(this);
                                v = ll;
                                ll.Init();
                                if (!msgPageid.IsNull()) MyMessagingCenter.Subscribe(ll, EventType.AfterSave, (MessagingCenterModel m) =>
                                {
                                    if (m.PageID == msgPageid) ll.RefreshCurrent(m.Data);
                                });
                            }
                            break;
                        case ControlType.TabList:
                            v = new TabList(this);
                            break;
                        case ControlType.NavigationButton:
                            v = new NavigationButton(this);
                            break;
                        case ControlType.MultiSelector2:
                            v = new MultiSelector2(this);
                            break;
                        case ControlType.Scan:
                            v = new ScanEntry(this);
                            break;
                        case ControlType.RadioGroup:
                        case ControlType.RadioButtons:
                            v = new CheckButtonGroup(this) { Mode = CheckButtonGroup.CheckButtonGroupMode.Radio };
                            break;
                        case ControlType.Switch:
                            v = new MySwitch(this);
                            break;
                        case ControlType.Rating:
                            v = new RatingView(this);
                            break;
                        case ControlType.Qrcode:
                            v = new QrcodeView(this);
                            break;
                        default:
                            v = new iTextBox(this);
                            break;
                    }
                    if (ControlType == ControlType.CheckBox)
                    {
                        v.HorizontalOptions = LayoutOptions.Start;
                    }
                    // Every control is centred vertically. Check boxes are also pinned to the
                    // start so they do not stretch across the row.
                    v.VerticalOptions = LayoutOptions.Center;
                    // Control is null when the built view does not implement IControl.
                    Control = v as IControl;
                    if (Maps != null)
                    {
                        if (v is IControlMap controlMap && controlMap.Maps != null)
                        {
                            // Field-level maps are added to the control's own map list, but only
                            // when the control supports maps and already has a list.
                            foreach (var item in Maps)
                            {
                                controlMap.Maps.Add(item);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and v is returned as it stands, which may be null.
                    Common.WriteError(ex);
                }
                return v;
            }
        }

        /// <summary>
        /// 查詢原始查佩面
        /// </summary>
        /// <returns></returns>
        public virtual View GetLayout()
        {
            try
            {
                // Layout is cleared first, so a failed or non-ControlLayout build does not leave
                // an older layout behind.
                Layout = null;
                View v = ControlLayout.GetLayout(this);
                if (v is ControlLayout layout)
                {
                    Layout = layout;
                }
                // The read-only and change-by steps below need a control. Without one the layout
                // is returned as built.
                if (Control == null) return v;
                if (PageSetting != null)
                {
                    // New and Edit states each check their own flag, as IsReadOnly does, and
                    // disable the control to match.
                    if (PageSetting.State == DataState.New && IsReadOnlyNew)
                    {
                        Control.SetEnabled(false);
                    }
                    else if (PageSetting.State == DataState.Edit && IsReadOnlyEdit)
                    {
                        Control.SetEnabled(false);
                    }
                }
                // Controls with ChangeBy targets are marked, so their value changes start the
                // change-by update.
                if (!ChangeBy.IsNull()) Control.SetChangeBy(true);
                return v;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                // Returns an empty StackLayout on failure, so callers always get a view to add.
                return new StackLayout();
            }
        }


        public virtual string GetFormatText(Dictionary<string, string> data, string fieldName = null)
        {
            // Without a Format, the value of fieldName, or of DisplayField when fieldName is null,
            // is returned, and missing values become an empty string.
            if (WelretraCommon.Extend.IsNull(Format)) return data.Get(fieldName ?? DisplayField, string.Empty);
            // FormatParse adds the field markers that short formats need, and SignParse then
            // prepares the text for formatting.
            var format = FormatParse.SignParse();
            string text;
            // A format starting with "function" is run as JavaScript with the row. Any other
            // format is filled from the row by StringFormat.
            if (format.Trim().StartsWith("function"))
            {
                var js = new MyJavaScript() { Data = data, Field = this };
                text = js.Execute(format);
            }
            else
            {
                text = ObdeTec.StringFormat.Format(format, data, PageID, Parent);
            }
            if (text?.IndexOf("||") > -1)
            {
                // "||" separates alternatives, and the first non-empty one wins: "||B||C" gives
                // "B". If every part is empty the text stays as it was, "||" included.
                foreach (var formatItem in text.Split("||"))
                {
                    if (!WelretraCommon.Extend.IsNull(formatItem))
                    {
                        text = formatItem;
                        break;
                    }
                }
            }
            return text;
        }

        /// <summary>Indexes into Colors for GetColor.</summary>
        public static class ColorIndex
        {
            /// <summary>
            /// Positions in Colors: the first entry is the text color and the second the
            /// background.
            /// </summary>
            public const int TextColor = 0, BackgroundColor = 1;
        }

        /// <summary>
        /// 取得基本顏色
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Xamarin.Forms.Color? GetColor(int index = 0, Xamarin.Forms.Color? defaultColor = null, string value = null)
        {
            try
            {
                if (!value.IsNull())
                {
                    // With a value given, a JSON map stored in the program Xaml under "Color" plus
                    // the field name is checked first. A map entry for the value wins over Colors.
                    var obj = Parent?.Xaml?.GetValue("Color" + Field);
                    if (obj != null)
                    {
                        var jo = obj.ToDictionary();
                        var colorXF = jo.Get(value);
                        if (colorXF != null)
                        {
                            return Xamarin.Forms.Color.FromHex(colorXF);
                        }
                    }
                }
                // The entry must exist: index 1 needs at least two colors. Otherwise the default
                // color is returned.
                if (Colors?.Count >= index + 1)
                {
                    var colorXF = Colors[index];
                    // "#FF0000" has its "#" removed and is read as hex. Text made only of hex
                    // digits is read directly.
                    if (colorXF.StartsWith("#"))
                    {
                        colorXF = colorXF.Substring(1);
                        return Xamarin.Forms.Color.FromHex(colorXF);
                    }
                    if (System.Text.RegularExpressions.Regex.IsMatch(colorXF, "^[0-9A-Fa-f]+$"))
                    {
                        return Xamarin.Forms.Color.FromHex(colorXF);
                    }
                    // Names starting with "main", in any case, give the app's main color. Other
                    // names are looked up in the application resources.
                    if (colorXF.ToLower().StartsWith("main"))
                        return GlobalStyle.MainColor;
                    if (Xamarin.Forms.Application.Current.Resources.TryGetValue(colorXF, out object value2) && value2 is Xamarin.Forms.Color color2)
                    {
                        return color2;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            // Unmatched or failing lookups return the given default, which is null unless the
            // caller passes one.
            return defaultColor;
        }

        /// <summary>
        /// 取得顏色
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public Xamarin.Forms.Color? GetColorFormatValue(string value, int index = 0)
        {
            // Without a ColorFormat map this falls back to GetColor with index 0, so value and
            // index are both ignored.
            if (WelretraCommon.Extend.IsNull(ColorFormat)) return GetColor();
            return GetColorFormatValue(ColorFormat, value, index);
        }

        /// <summary>
        /// 取得顏色
        /// </summary>
        /// <param name="value"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static Xamarin.Forms.Color? GetColorFormatValue(string colorFormat, string value, int index = 0)
        {
            // An empty map means no color, and null is returned.
            if(WelretraCommon.Extend.IsNull(colorFormat))
            {
                return null;
            }

            try

            {
                // The map's optional "field" entry names the column to read when the value is a
                // JSON record.
                var ct = colorFormat.PackJson().ToDictionary();
                var colorField = ct.Get("field");
                var colorValue = value;
                if (value.IsJson())
                {
                    // For JSON values the color key comes from that column, or from "id" when no
                    // field is named.
                    if (WelretraCommon.Extend.IsNull(colorField)) colorField = "id";
                    colorValue = value.ToDictionary().Get(colorField);
                }
                // Numeric keys longer than three characters keep only their last three digits, so
                // "1002" looks up "002". Values too large for int are not cut.
                if (colorValue?.Length > 3 && int.TryParse(colorValue, out int rr))
                {
                    colorValue = colorValue.Substring(colorValue.Length - 3, 3);
                }
                // The key is replaced by the map entry it selects. A missing entry ends as null.
                colorValue = ct.Get(colorValue);
                if (!colorValue.IsNull())
                {
                    // A list entry such as ["#000000","#FFFFFF"] gives one color per index. A
                    // single color answers only index 0.
                    if (colorValue.IsList())
                    {
                        var cTmp = colorValue.DeserializeObject<List<string>>();
                        if (cTmp?.Count > index)
                        {
                            return Xamarin.Forms.Color.FromHex(cTmp[index]);
                        }
                    }
                    else if (index < 1)
                    {
                        return Xamarin.Forms.Color.FromHex(colorValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Bad JSON or hex text is logged and gives null.
                Common.WriteError(ex);
            }
            return null;
        }


        /// <summary>
        /// 嘗試取得顏色
        /// </summary>
        /// <param name="index"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        public bool TryGetColor(int index, out Xamarin.Forms.Color color)
        {
            // Wraps GetColor for pattern-style callers. On failure the out value is Color.Default
            // and the result is false.
            var forecolor = GetColor(index);
            if (forecolor != null)
            {
                color = forecolor.Value;
                return true;
            }
            color = Xamarin.Forms.Color.Default;
            return false;
        }

        /// <summary>
        /// 取得欄位屬性
        /// </summary>
        /// <param name="name">名稱 </param>
        /// <param name="def"></param>
        /// <returns></returns>
        public string GetFieldProperty(string name, string def = null)
        {
            // Checks the field's own Properties first, then the program Xaml entry for this page
            // and field, and finally the given default.
            return Properties.Get(name) ?? Parent?.Xaml?.Get(PageID, Field, name) ?? def;
        }

        /// <summary>
        /// 取得表單資料
        /// </summary>
        /// <param name="isAllData">是否為整張表，存的時候會需要整張表資料</param>
        /// <returns></returns>
        public Dictionary<string, string> GetFormData(bool isAllData = false)
        {
            // Returns null without a Parent. isAllData asks for the whole table instead of this
            // page alone.
            return Parent?.GetFormDatas(PageID, isAllData);
        }
    }
}
