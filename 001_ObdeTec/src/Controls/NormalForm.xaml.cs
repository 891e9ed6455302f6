/*
 * Hosts a data-entry form whose rows are built from a list of FieldSettings, and which loads,
 * fills, checks and saves that form's values. Fields come from the Fields property, from a
 * PageSettings passed to BuildForm, or from the program and page settings found in OnParentSet.
 * BuildForm turns each field into a NormalPageItemModel through AddItem, then fills values through
 * SetFormData, directly or through SetDefault. Values set before the build are held in _TempData
 * and applied once the items exist. Save reads the values back through Pro, runs the check,
 * confirm and BeforeSave steps, uploads through IFormExtend.Upload and reports the result.
 */
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NormalForm : IContentView, IForm, IFormBase, IData
    {
        /// <summary>
        /// IsBuilded becomes true once a build has started. Before that, SetFormData only stores
        /// its data, and the Fields setter skips a rebuild for the same list only when it is set.
        /// </summary>
        bool IsBuilded, _IsCheckForm;

        /// <summary>
        /// True while SetFormData is pushing values into controls. CheckFormAsync waits on it so
        /// that it does not check a half-filled form.
        /// </summary>
        private bool IsLoading;

        private string _LoadApi;
        public string LoadApi
        {
            get => _LoadApi;
            // Setting this starts LoadData without awaiting it, so the setter returns before the
            // request finishes and any error is only logged.
            set
            {
                _LoadApi = value;
                LoadData();
            }
        }

        public string Api { get; set; }


        public event EventHandler FormChanged;
        event EventHandler IFormBase.FormChanged
        {
            add { FormChanged += value; }
            remove { FormChanged -= value; }
        }

        private Dictionary<string, string> _Data;
        private Dictionary<string, string> _TempData;

        public virtual Dictionary<string, string> Data
        {
            get => _Data;
            // The setter starts SetFormData without awaiting it. Before the form is built, the
            // value is only held in _TempData, so this getter still returns the old dictionary
            // until the build applies it.
            set => SetFormData(value);
        }

        public readonly static BindableProperty FieldsProperty = Common.BindableProperty(nameof(Fields), typeof(List<FieldSettings>), typeof(NormalForm));

        public static readonly BindableProperty ApiProperty = Common.BindableProperty(nameof(Api), typeof(string), typeof(NormalForm));

        public static readonly BindableProperty DataProperty = Common.BindableProperty(nameof(Data), typeof(Dictionary<string, string>), typeof(NormalForm));


        public virtual List<FieldSettings> Fields
        {
            get { return GetValue(FieldsProperty) as List<FieldSettings>; }
            set
            {
                // A null list is ignored. Assigning the same list again rebuilds only if no build
                // has happened yet.
                if (value == null || (Fields == value && IsBuilded)) return;
                SetValue(FieldsProperty, value);
                if (!value.IsNull())
                {
                    // The program settings are taken from the first field's Parent, so all fields
                    // are expected to share one parent.
                    Pro = value.First().Parent;
                    BuildForm();
                }
            }
        }

        public IEnumerable<FieldSettings> GetFormFields()
        {

            return Fields;
        }

        public bool IsAutoBuild { get; set; }

        public bool IsDebug { get; set; }

        public bool IsShowSaveConfirm { get; set; }

        public bool IsCheckForm
        {
            get => _IsCheckForm;
            set
            {
                // Controls are notified only when the flag actually changes, and only those on
                // visible items.
                if (IsCheckForm == value) return;
                _IsCheckForm = value;
                IFormExtend.OnControsPropertyChanged(this, Items.Where(i => i.IsVisible).Select(i => i.Control));
            }
        }

        /// <summary>
        /// 取得完整DATA
        /// </summary>
        public bool IsAllData { get; set; }

        public string ProID { get; set; }

        public string PageID { get; set; }

        public ApiMethod ApiMethod { get; set; }

        private ProgramSettings _Pro;
        public ProgramSettings Pro
        {
            // While no settings are assigned, each read returns a new empty instance, so anything
            // set on that result is not kept.
            get => _Pro ?? new ProgramSettings();
            set => _Pro = value;
        }

        public PageSettings PageSetting { get; set; }

        #region ToolbarItem

        public SaveButton SaveButton { get; set; }

        #endregion


        public int SaveFailRetry { get; set; }

        public ObservableCollection<NormalPageItemModel> Items { get; private set; } = new ObservableCollection<NormalPageItemModel>();

        public bool IsLoadPageData { get; set; } = true;

        public bool IsBuildValue { get; set; } = true;

        public double Spacing { get; set; } = 15;


        /// <summary>
        /// 顯示操作的訊息
        /// </summary>
        public string SuccessMsg { get; set; }

        public string ConfirmMsg { get; set; }

        public string ErrorMsg { get; set; }

        public string SuccessMsgFormat { get; set; }

        public string ErrorMsgFormat { get; set; }

        public string CheckFailControlName { get; set; }

        public string CheckFailJson { get; set; }

        public ApiCommandList ApiCommands { get; set; } = new ApiCommandList();

        public bool IsGrid { get; set; }


        public NormalForm()
        {
            // SetValue is used instead of the Fields setter, so this empty list does not start a
            // build.
            SetValue(FieldsProperty, new List<FieldSettings>());
            // XamlSettingsExtend.LoadXamlView is tried first, and the compiled XAML is loaded only
            // when it returns false.
            if (!XamlSettingsExtend.LoadXamlView(this))
            {
                InitializeComponent();
            }
            Content.BindingContext = this;
        }

        public bool IsRunning { get; set; }

        async Task LoadData()
        {
            // Items are cleared before the null check, so setting LoadApi to empty also empties
            // the form.
            Items.Clear();
            if (LoadApi.IsNull()) return;
            MessageBox.OpenProgress(null, nameof(LoadData));
            try
            {
                var pageData = AppExtend.ParentContentPageData(this);
                // The parent page's data fills the placeholders in LoadApi before the request is
                // sent.
                var datas = await A.Request.GetDataAsync(LoadApi.Format(pageData), false);
                datas = datas.Blend(pageData, BlendMode.New, true);
                await BuildForm(datas);
                // The AfterApiLoad triggers run only after the loaded values are in the controls.
                await MyTriggers.RunTriggersAsync(TriggerType.AfterApiLoad);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress(nameof(LoadData));
            }
        }

        public async Task BuildForm(PageSettings pageSetting, Dictionary<string, string> data = null)
        {

            Items.Clear();
            MessageBox.OpenProgress(null, nameof(BuildForm));
            // The fields are copied into a new list, so later changes to Fields do not alter the
            // page's own dictionary.
            var fields = new List<FieldSettings>(pageSetting.Fields.Values.Count);
            fields.AddRange(pageSetting.Fields.Values);
            // Set first, so the Fields setter that SetValue reaches through the property's change
            // handler does not build the items a second time.
            IsBuilded = true;
            SetValue(FieldsProperty, fields);
            // With no fields, Pro keeps its previous value.
            if (fields.Count > 0) Pro = fields[0].Parent;

            foreach (var fs in Fields)
            {
                AddItem(fs);
            }
            var pro = pageSetting.Parent;
            // Permissions are set before the values are written, and the values go through the
            // page's program settings, not through SetFormData.
            pro.SetPermission(pageSetting.PageID);
            if (data == null)
            {
                // When no data is passed, Append starts from an empty dictionary. Every other
                // method asks the program for the page's default values.
                data = ApiMethod == ApiMethod.Append ?
                    new Dictionary<string, string>() :
                    await pro.GetDefaultValuesAsync(pageSetting.PageID);
            }
            pro.SetValues(data, pageSetting.PageID, true);
            MessageBox.CloseProgress(nameof(BuildForm));
        }

        public async Task BuildForm(Dictionary<string, string> data = null)
        {
            try
            {
                Items.Clear();
                // Returning here still runs the finally block, which closes a progress window that
                // this call has not yet opened.
                if (Fields.IsNull()) return;
                IsBuilded = true;
                MessageBox.OpenProgress(null, nameof(BuildForm));
                foreach (var fs in Fields)
                {
                    AddItem(fs);
                }
                // Data handed to SetFormData before the first build takes precedence over defaults
                // and is used only once.
                if (_TempData != null)
                {
                    await SetFormData(_TempData);
                    _TempData = null;
                }
                else if (IsBuildValue)
                {
                    // The data is cloned so that SetDefault's writes never change the caller's
                    // dictionary. The copy is also a new reference, which SetFormData does not
                    // skip as unchanged.
                    data = data.Clone();
                    await SetDefault(data);
                }
                if (IsCheckForm)
                {
                    IFormExtend.OnControsPropertyChanged(this, Items.Where(i => i.IsVisible).Select(i => i.Control));
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress(nameof(BuildForm));
            }
        }

        public void AddItem(FieldSettings fs)
        {
            View control;
            // Template fields are wrapped in a Template2 view. Every other type builds its own
            // view, and a field with no view gets no row.
            if (fs.ControlType == ControlType.Template)
            {
                control = new Template2(fs);
            }
            else
            {
                control = fs.CreateView;
            }

            if (control == null) return;
            if (control is IControl icon)
            {
                fs.Control = icon;
                // A field whose validate type is Enabled is shown as a disabled control.
                if (fs.ValidateType == ValidateType.Enabled)
                    icon.IsEnabled = false;
            }
            var nm = new NormalPageItemModel
            {
                Field = fs,
                IsVisible = fs.IsVisible,
                Title = fs.Name,
                Control = control
            };
            // These back links let a field reach its form and row later, so a field added to two
            // forms points only at the last one.
            fs.Form = this;
            fs.Model = nm;
            Items.Add(nm);
        }

        public void OnFormChanged()
        {
            FormChanged?.Invoke(this, null);
        }

        public virtual Dictionary<string, string> GetFormData()
        {
            // The values are read back through the program settings rather than from _Data, so
            // they reflect edits made in the controls.
            return Pro.GetData(Fields, null, true, IsAllData);
        }

        /// <param name="data">真正要给值的</param>
        public async Task SetFormData(Dictionary<string, string> data)
        {
            // Before the build there are no controls, so the data is stored, and a second call
            // before the build replaces the first.
            if (!IsBuilded)
            {
                _TempData = data;
                return;
            }
            // Passing the dictionary already held in Data is ignored. Callers must pass a new
            // dictionary, as Reset does with a clone, to refill the form.
            if (data == null || Data == data) return;
            _Data = data;
            IsLoading = true;
            foreach (NormalPageItemModel model in Items)
            {
                var fs = model.Field;
                var value = data.Get(fs.Field);
                var con = fs.Control;
                switch (con)
                {
                    // Labels format themselves from the whole record. ComboBoxes load their option
                    // list before the value is set below, so the value can match an entry.
                    case iLabel label:
                        await label.Format(data);
                        label.ColorValue = value;
                        break;
                    case ComboBox c:
                        await c.LoadDatas(data, value);
                        break;
                }
                // This call reads fs.Control, which AddItem sets only for views that implement
                // IControl.
                fs.Control.Value = value;

                model.Value = value;
                // Without a Format, the row text is the raw value. Otherwise the text is built
                // from the whole record, so it can combine several fields.
                model.Text = fs.Format.IsNull() ? value : fs.FormatParse.Format(data);
                model.OnPropertyChanged("Value", "Text");
            }
            // The map state is set without awaiting it, so it may finish after IsLoading is
            // cleared.
            Maps.SetMapValueStateAsync(ControlMapState.Loaded, this, data: data);
            IsLoading = false;

        }

        public bool CheckForm()
        {
            var data = GetFormData();
            // The check passes only when the result holds no entries, which is also what this
            // method returns.
            var resul = Pro.CheckFieldsData(Fields, data);
            if (!CheckFailJson.IsNull() && !CheckFailControlName.IsNull())
            {
                if (AppExtend.FindViewByChildrenOrParent(this, CheckFailControlName) is BindableObject view &&
                    view.BindingContext is IModel model)
                {
                    // The CheckFailJson template is filled with the form's values and parsed into
                    // a dictionary, which is written into the data of the named view's model.
                    var json = StringFormat.Format(CheckFailJson.PackJson(), data).ToDictionary();
                    // On a passing check every key is kept but set to null. For example, keys A
                    // and B give {A: null, B: null}, which clears the values a failed check put
                    // there before.
                    if (resul.Count == 0 && json != null)
                    {
                        Dictionary<string, string> dic = new Dictionary<string, string>();
                        foreach (var key in json.Keys)
                        {
                            dic.Add(key, default);
                        }
                        json = dic;
                    }
                    model.Data.Blend(json, BlendMode.Replace, false);
                    model.RefreshData();
                }
            }
            return resul.Count == 0;
        }

        public async Task<bool> CheckFormAsync()
        {
            // Waits through Common.DelayCount while IsLoading is true, then checks the values that
            // are present.
            await Common.DelayCount(() => IsLoading, 30, 500);
            return CheckForm();
        }

        /// <summary>
        /// This method is async void, so callers cannot await it, and any exception is only logged
        /// by the catch below.
        /// </summary>
        protected override async void OnParentSet()
        {
            try
            {
                base.OnParentSet();
                Extend.SetObjectPropertys(this);
                // In grid mode, the "Grid" template from the resources replaces the default
                // template of the selector bound to Content.
                if (IsGrid)
                {
                    if (Xamarin.Forms.BindableLayout.GetItemTemplateSelector(Content) is NormalDataTemplateSelector tempSelector && Content.Resources["Grid"] is DataTemplate temp)
                    {
                        tempSelector.DefaultTemplate = temp;
                    }
                }
                if (!PageID.IsNull())
                {
                    if (ProID.IsNull())
                    {
                        // Without a ProID, the parent page's settings are used, then the current
                        // program's.
                        Pro = AppExtend.ParentIContentPage(this)?.Pro ?? Common.CurrentPro;
                    }
                    else
                    {
                        Pro = await ProgramSettings.CreateAsync(ProID, true);
                    }
                    PageSetting = Pro?.PageSettings.Get2(PageID);

                    if (Pro?.Fields.Get2(PageID) is Dictionary<string, FieldSettings> fs && fs.Count > 0)
                    {
                        foreach (var f in fs.Values)
                        {
                            // The page's fields are added to the existing list in place, which
                            // starts no build through the Fields setter.
                            Fields.Add(f);
                        }
                    }
                }
                if (IsAutoBuild)
                {
                    // With no page settings found, the form builds its own: a program whose single
                    // page is named after this class. It takes over every field by setting that
                    // field's Parent and PageID.
                    if (PageSetting == null) PageSetting = Fields.Get(0)?.PageSetting;
                    if (PageSetting == null)
                    {
                        PageID = nameof(NormalForm);
                        Pro = new ProgramSettings();
                        PageSetting = new PageSettings
                        {
                            PageID = PageID,
                            Parent = Pro
                        };
                        Pro.PageSettings.Add(PageID, PageSetting);
                        var fs = new Dictionary<string, FieldSettings>();
                        foreach (var field in Fields)
                        {
                            field.Parent = Pro;
                            field.PageID = PageID;
                            fs[field.Field] = field;
                        }
                        Pro.Fields[PageID] = fs;
                    }
                    var data = Data;
                    // When no Data has been given, the parent page's data is used as the starting
                    // values.
                    if (IsLoadPageData && data == null)
                    {
                        data = AppExtend.ParentContentPageData(this);
                    }
                    await BuildForm(data);
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        public void Submit()
        {
            // Save is started without awaiting it, so its result and any later steps are not seen
            // here.
            Save();
        }


        public async Task<ApiDatas> Save(string api = null, Dictionary<string, string> data = null, Action<ApiDatas> afterSuccess = null, ApiCommandList commands = null)
        {
            // Every early stop returns this object with IsSuccess set to false, so callers only
            // need to test IsSuccess.
            var noAd = new ApiDatas { IsSuccess = false };
            try
            {
                // Pro.CheckDatas and the optional confirm dialog run before any data is read.
                if (!Pro.CheckDatas(PageID, true)
                    || (IsShowSaveConfirm && !await ConfirmAsync())) return noAd;

                if (data == null) data = GetFormData();
                // A BeforeSave handler that returns false cancels the save.
                if (!Pro.Event.RunEvent(EventType.BeforeSave, new ApiDatas { PageID = PageID, Datas = { data } })) return noAd;

                foreach (var t in MyTriggers.Where(t => t.Type == TriggerType.BeforeSave))
                {
                    t.PageSetting = PageSetting;
                    // Each BeforeSave trigger gets an action that calls Save again with the same
                    // api, data and callback, but without the commands. A trigger that fails, or
                    // that returns null, stops the save.
                    t.Action = () => Save(api, data, afterSuccess);
                    if ((await t.RunTriggerAsync(data))?.IsSuccess != true) return noAd;
                }

                MyMessagingCenter.Send(EventType.BeforeSave, new MessagingCenterModel() { Data = data, PageID = PageID });
                // A null result means the upload gave no answer. It is reported with ErrorMsg, or
                // with the built-in text when ErrorMsg is empty.
                var result = await IFormExtend.Upload(this, data, api, commands);
                if (result == null)
                {
                    MessageBox.Show(ErrorMsg.Default("存檔失敗"));
                    return noAd;
                }
                if (result.IsSuccess)
                {
                    // The values sent are merged into the returned data, so the AfterSave triggers
                    // and listeners below see the full record.
                    result.Data.Blend(data, BlendMode.New);
                    MessageBox.Toast(SuccessMsg ?? "存檔成功");
                    afterSuccess?.Invoke(result);
                    await MyTriggers.RunTriggersAsync(TriggerType.AfterSave, result.Data, this, Pro, PageSetting);
                    MessagingCenter.Send(new MessagingCenterModel { ApiDatas = result, PageID = PageID }, "Save");
                    MyMessagingCenter.Send(EventType.AfterSave, new MessagingCenterModel { ApiDatas = result, PageID = PageID });
                }
                else
                {
                    // A failed result is still returned, so callers can read its error.
                    MessageBox.Show(result.ErrorMsg);
                }
                return result;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            return noAd;
        }

        public Task<bool> ConfirmAsync()
        {
            // Without IsShowSaveConfirm this succeeds at once, without showing a dialog.
            return !IsShowSaveConfirm ? Task.FromResult(true) : MessageBox.ConfirmAsync(string.Empty, ConfirmMsg.Default("確定存檔嗎？"));
        }

        private async Task SetDefault(Dictionary<string, string> data = null)
        {
            data ??= new Dictionary<string, string>();
            // Get replaces each value with the field's default whenever that default is not empty.
            // Other methods except Append fill in only the fields that have no value. Append keeps
            // the data as given.
            if (ApiMethod == ApiMethod.Get)
            {
                foreach (var fs in Fields)
                {
                    var value = await fs.GetDefaultValueAsync(data);
                    if (!value.IsNull()) data[fs.Field] = value;
                }
            }
            else if (ApiMethod != ApiMethod.Append)
            {
                foreach (var fs in Fields)
                {
                    var value = data.Get(fs.Field);
                    if (value.IsNull())
                    {
                        value = await fs.GetDefaultValueAsync(data);
                    }
                    if (!value.IsNull()) data[fs.Field] = value;
                }
            }
            // SetFormData is reached for every method, so Append still writes the unchanged data
            // into the controls.
            await SetFormData(data);
        }
        public void Reset()
        {
            if (!IsBuildValue) return;
            // Get, or an Api ending in "create", starts from an empty dictionary of defaults only.
            // For example, "order/create" gives null here. Otherwise a clone of the current data
            // is used, because SetFormData ignores the same reference.
            var data = ApiMethod == ApiMethod.Get ||
                (Api?.EndsWith("create") ?? false) ? null : _Data.Clone();
            // SetDefault is not awaited, so Reset returns before the controls are refilled.
            SetDefault(data);
        }


        public Task<bool> ChangeBy(FieldSettings field)
        {
            // The answer is always false and nothing is changed.
            return Task.FromResult(false);
        }
    }
}
