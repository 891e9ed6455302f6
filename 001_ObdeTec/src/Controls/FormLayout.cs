/*
 * A Xamarin.Forms StackLayout that ties its input fields to a page entry in a ProgramSettings
 * object (Pro), fills them with data and uploads them through an API on save. When the layout gets
 * a parent, OnParentSet picks Pro and creates or reuses the PageSettings keyed by PageID. It then
 * registers the fields found in child controls and in Fields, builds the form, may add a
 * SaveButton and applies Data or defaults. Save checks and confirms the data, runs BeforeSave
 * events and triggers, and uploads either one record or one record per entry in Datas. After a
 * successful upload it runs the AfterSave steps. SetFormData does nothing until some page is
 * registered in Pro.PageSettings, which OnParentSet does.
 */
using System;
using WelretraCommon;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Resources;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ObdeTec.Controls
{
    public class FormLayout : StackLayout, ITriggerList, IDatas, ICustomView, IControlMap, IForm, IFormBase, IData
    {
        public event EventHandler<ApiEventArgs> OnSubmit;
        public event EventHandler FormChanged;
        /// <summary>
        /// Explicit interface implementation that forwards to the public FormChanged event, so
        /// handlers added through IFormBase are raised by OnFormChanged like any other.
        /// </summary>
        event EventHandler IFormBase.FormChanged
        {
            add
            {
                FormChanged += value;
            }
            remove
            {
                FormChanged -= value;
            }
        }
        public PageSettings PageSetting { get; set; }
        /// <summary>
        /// Key into Pro.PageSettings and Pro.Fields; forms that share a Pro and a PageID share one
        /// page entry and its fields.
        /// </summary>
        public string PageID { get; set; } = "temp";
        public string ControlName { get; set; }
        public string ProID { get; set; }
        string _Api;
        /// <summary>
        /// An explicitly set value wins over ApiBuilder.Api. OnParentSet adds a SaveButton only
        /// when this value passes the IsNull check as non-empty.
        /// </summary>
        public string Api
        {
            get
            {
                return _Api ?? ApiBuilder?.Api;
            }
            set
            {
                _Api = value;
            }
        }
        public ApiBuilder ApiBuilder { get; set; }        
        public ApiMethod ApiMethod { get; set; } = ApiMethod.Post;
        public bool IsAllowSave { get; set; } = true;
        public bool IsShowSaveButton { get; set; } = true;

        public bool IsShowSaveConfirm { get; set; } = true;
        public string SuccessMsg { get; set; }
        public string ConfirmMsg { get; set; }
        public string ErrorMsg { get; set; }
        public string SuccessMsgFormat { get; set; }
        public string ErrorMsgFormat { get; set; }
        public bool IsSetDefault { get; set; } = true;
        public DataState State { get; set; } = DataState.New;
        public bool IsDebug { get; set; }
        public bool IsOnlyFormData { get; set; }
        public bool IsCurrentPro { get; set; }
        public bool IsCheckForm { get; set; }
        public bool IsRunning { get; set; }
        public PopMode Pop { get; set; }
        /// <summary>
        /// GetFormData wraps this text in braces before parsing it, so it holds JSON object members
        /// without the outer braces; for example "A":"1" is read as {"A":"1"}.
        /// </summary>
        public string DataJson
        {
            get
            {
                return GetValue(DataJsonProperty)?.ToString();
            }
            set
            {
                SetValue(DataJsonProperty, value);
            }
        }

        public string Succeed { get; set; }
        public List<FieldSettings> Fields { get; set; } = new List<FieldSettings>();
        public TriggerList MyTriggers { get; private set; } = new TriggerList();

        public ControlMapList Maps { get; } = new ControlMapList();
        /// <summary>
        /// Calls Pro.CheckDatas with false as the second argument, whereas Save calls it with
        /// PageID alone.
        /// </summary>
        public bool CheckForm()
        {
            return Pro.CheckDatas(PageID, false);
        }
        public Task<bool> CheckFormAsync()
        {
            return Task.FromResult(CheckForm());
        }

        /// <summary>
        /// Write-only; each assignment starts an asynchronous load that the setter does not wait
        /// for.
        /// </summary>
        public ApiDataSource DataSource
        {
            set
            {
                SetApiDataSource(value);
            }
        }
        public static readonly BindableProperty DataProperty = Common.BindableProperty(nameof(Data), typeof(Dictionary<string, string>), typeof(FormLayout), false, null, BindingMode.TwoWay);
        public static readonly BindableProperty DatasProperty = Common.BindableProperty(nameof(Datas), typeof(List<Dictionary<string, string>>), typeof(FormLayout), false, null, BindingMode.TwoWay);
        public static readonly BindableProperty DataJsonProperty = BindableProperty.Create(nameof(DataJson), typeof(string), typeof(FormLayout), null, BindingMode.TwoWay);
        Dictionary<string, string> _Data;
        /// <summary>
        /// The setter pushes the new data into the form at once. Before Pro has any page, that push
        /// is skipped, but OnParentSet later copies Data into PageSetting and SetDefault applies
        /// it.
        /// </summary>
        public Dictionary<string, string> Data
        {
            get
            {
                return _Data;
            }
            set
            {
                _Data = value;
                SetFormData(Data);                
            }
        }        
        /// <summary>
        /// The BindingContext gets the MakeUpLevel result of the loaded data, while the form fields
        /// receive the loaded dictionary itself.
        /// </summary>
        async void SetApiDataSource(ApiDataSource value) {
            var datas = await value.GetDataAsync();
            BindingContext = new IModel
            { 
                Data = datas.MakeUpLevel()
            };
            SetFormData(datas);
        }
        public View CustomView { get; set; }
        public List<Dictionary<string, string>> Datas { get; set; }
        public int SaveFailRetry { get; set; }
        public SaveButton SaveButton { get; set; }
        public ApiCommandList ApiCommands { get; set; } = new ApiCommandList();
        /// <summary>
        /// Replaced in OnParentSet when IsCurrentPro or ProID selects another program.
        /// </summary>
        public ProgramSettings Pro = new ProgramSettings();
        /// <summary>
        /// Walks the element tree depth-first. Each IControl with a field name is linked to its
        /// control, marked extra and stored in PageSetting.Fields, so a later control with the same
        /// name overwrites an earlier one. Parent and PageID are filled only when unset.
        /// PageSetting must already be assigned.
        /// </summary>
        void AddCustomField(Element view)
        {
            if (view == null)
            {
                return;
            }
            if (view is IControl control)
            {
                if (control.Field?.Field != null)
                {
                    var field = control.Field;
                    field.Control = control;
                    field.IsExtra = true;
                    PageSetting.Fields[field.Field] = field;
                    field.Parent ??= Pro;
                    field.PageID ??= PageID;
                }
            }
            if (view is ILayoutController layoutController)
            {
                foreach (var subView in layoutController.Children)
                {
                    AddCustomField(subView);
                }
            }
        }
        /// <summary>
        /// The loop body ends in return, so it runs at most once per call; it works as an "if
        /// Parent is set" guard, and nothing is set up when the control is removed from its parent.
        /// The 10 ms delay comes before Pro is resolved.
        /// </summary>
        protected override async void OnParentSet()
        {            
            base.OnParentSet();            
            while (Parent != null)
            {
                this.SetCustomView();
                await Task.Delay(10);
                try
                {
                    // With IsCurrentPro the enclosing content page's Pro is used. Otherwise a
                    // ProID reuses Common.CurrentPro when the IDs match, or else creates a program
                    // for that ID. With neither, the existing Pro stays.
                    if (IsCurrentPro)
                    {
                        var pro = AppExtend.ParentIContentPage(this)?.Pro;
                        if (pro != null)
                        {
                            Pro = pro;
                        }
                    }
                    else if (!ProID.IsNull())
                    {
                        Pro = Common.CurrentPro?.ProID == ProID ? Common.CurrentPro : await ProgramSettings.CreateAsync(ProID);
                    }

                    Pro.PageID = PageID;
                    // An existing page entry is reused, but its State is overwritten with this
                    // form's State.
                    if (Pro.PageSettings.ContainsKey(PageID))
                    {
                        PageSetting = Pro.PageSettings[PageID];
                        PageSetting.State = State;                        
                    } 
                    else
                    {
                        Pro.PageSettings[PageID] =
                        PageSetting = new PageSettings()
                        {
                            Parent = Pro,
                            PageID = PageID,
                            State = State,
                            ContentPage = AppExtend.ParentIContentPage(this)
                        };
                    }
                    PageSetting.Data = Data;
                    AddCustomField(this);
                    AddCustomField(CustomView);
                    // BeforeReady triggers are started without being awaited, so they may still be
                    // running while the fields are registered and built.
                    MyTriggers.RunTriggersAsync(TriggerType.BeforeReady, this, Pro, PageSetting);
                    // Fields declared on the form are added to Pro's field map for this PageID,
                    // replacing entries with the same field name.
                    var fields = Pro.Fields.GetOrNew(PageID);
                    foreach(var f in Fields)
                    {
                        f.Parent = Pro;
                        f.PageID = PageID;
                        fields[f.Field] = f;
                    }                        
                    // The form is built before CustomView is appended, so the custom view comes
                    // after the generated fields.
                    Pro.BuildForm(PageID, this);
                    if (CustomView != null)
                    {
                        Children.Add(CustomView);
                    }
                    // FindView keeps a second button from being added when a SaveButton already
                    // exists in this layout's tree.
                    if (IsShowSaveButton && !Api.IsNull() && AppExtend.FindView<SaveButton>(this) == null)
                    {
                        SaveButton = new SaveButton()
                        {
                            Form = this,
                            HorizontalOptions = LayoutOptions.Center,
                            IsVisible = IsShowSaveButton,
                            Succeed = Succeed
                        };
                        Children.Add(SaveButton);
                    }
                    await SetDefault();
                    if (MyTriggers.Count > 0)
                    {
                        // Ready triggers receive Data when it is set, otherwise the current form
                        // data.
                        MyTriggers.RunTriggersAsync(TriggerType.Ready, Data ?? GetFormData(), this, Pro, PageSetting);
                    }
                    if (IsCheckForm)
                    {
                        // Only visible fields whose control is a View are passed on.
                        this.OnControsPropertyChanged(PageSetting.Fields.Values.Where(f => f.IsVisible && f.Control is View).Select(f => f.Control as View));
                    }
                }
                catch (Exception ex)
                {
                    // Any setup failure is logged and swallowed, leaving the form partly built.
                    WelretraCommon.Essentials.Common.WriteError(ex);
                }
                return;
            }
        }
        /// <summary>
        /// With Data set, it waits 300 ms and, for a new record, blends the page's default values
        /// with Data before writing. Without Data it writes the page defaults only when
        /// IsSetDefault is true; otherwise it does nothing.
        /// </summary>
        async Task SetDefault()
        {
            if (!Data.IsNull())
            {
                await Task.Delay(300);
                var data = Data;
                if (PageSetting.State == DataState.New)
                {
                    data = (await Pro.GetDefaultValuesAsync(PageID)).Blend(data);
                }
                await Pro.SetValues(data, PageID);
            } 
            else if (IsSetDefault)
            {
                await Pro.SetValues(PageID);
            }
        }        
        /// <summary>
        /// 依據DataAdapter來儲存資料上傳伺服器
        /// </summary>
        /// <param name="api">api===可當作方法用來指定要Call的api</param>
        /// <param name="data">可指定要更新的datas</param>
        /// <returns>上傳成功與否</returns>
        public async Task<ApiDatas> Save(string api = null, Dictionary<string, string> data = null, Action<ApiDatas> afterSuccess = null, ApiCommandList commands = null)
        {
            // A failure result returned on every early exit, including after a caught exception.
            var resultx = new ApiDatas() { IsSuccess = false };
            try
            {
                // When saving is disabled, OnSubmit is raised with empty arguments and nothing is
                // uploaded, leaving the save to the handler.
                if (!IsAllowSave)
                {
                    OnSubmit?.Invoke(this, new ApiEventArgs());
                    return resultx;
                }            
                // A failed data check or a declined confirmation returns the failure result
                // without showing a message here.
                if (Pro.CheckDatas(PageID) && (!IsShowSaveConfirm || await ConfirmAsync()))
                {
                    data ??= GetFormData();
                    // A BeforeSave event handler returning false cancels the save.
                    if (!Pro.Event.RunEvent(EventType.BeforeSave, new ApiDatas()
                    { PageID = PageID, Datas = { data } }))
                    {
                        return resultx;
                    }
                    // Each BeforeSave trigger gets an Action that calls Save again with the same
                    // api, data and afterSuccess. A trigger whose result is null or not successful
                    // stops the save.
                    foreach (var trigger in MyTriggers.Where(t => t.Type == TriggerType.BeforeSave))
                    {
                        trigger.PageSetting = PageSetting;
                        trigger.Action = () =>
                        {
                            Save(api, data, afterSuccess);
                        };
                        if ((await trigger.RunTriggerAsync(data))?.IsSuccess != true)
                        {
                            return resultx;
                        }
                    }
                    MyMessagingCenter.Send(EventType.BeforeSave, new MessagingCenterModel { Data = data, PageID = PageID });
                    ApiDatas result;
                    // With no Datas one record is uploaded; otherwise SaveDatas uploads one record
                    // per entry.
                    if (Datas.IsNull())
                    {
                        result = await this.Upload(data, api, commands);
                    }
                    else
                    {
                        result = await SaveDatas(api, data, commands);
                    }
                    // A null result shows ErrorMsg, or a built-in default text when ErrorMsg is
                    // empty.
                    if (result == null)
                    {
                        MessageBox.Show(ErrorMsg.Default("存檔失敗"), null);
                        return resultx;
                    }
                    else if (!result.IsSuccess)
                    {
                        // A single upload shows the server's ErrorMsg; multiple uploads show the
                        // message formatted from the merged result, falling back to ErrorMsg.
                        if(Datas.IsNull())
                        {
                            MessageBox.Show(result.ErrorMsg, null);
                        }
                        else
                        {
                            MessageBox.Show(result.GetMessage(SuccessMsgFormat, ErrorMsgFormat).Default(ErrorMsg), null);
                        }                    
                        return result;
                    }
                    // On success the steps run in this order: toast, OnSubmit, afterSuccess, the
                    // awaited AfterSave triggers with the result data blended with the sent data,
                    // the "Save" message, the AfterSave message, then FormPop.
                    if (result?.IsSuccess == true)
                    {
                        MessageBox.Toast(SuccessMsg??"存檔成功", ToastLength.Short);
                        OnSubmit?.Invoke(this, new ApiEventArgs() { Datas = result });
                        afterSuccess?.Invoke(result);
                        await MyTriggers.RunTriggersAsync(TriggerType.AfterSave, result?.Data.Blend(data), this, Pro, PageSetting);
                        MessagingCenter.Send(new MessagingCenterModel() { ApiDatas = result, PageID = PageID }, "Save");
                        MyMessagingCenter.Send(EventType.AfterSave, new MessagingCenterModel() { ApiDatas = result, PageID = PageID });
                        FormPop();
                    }
                    return result;
                }
                return resultx;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                return resultx;
            }
        }
        /// <summary>
        /// Each row in Datas is blended with the form data and uploaded separately, and the results
        /// are merged into one ApiDatas. For example, three rows give three uploads and one merged
        /// result. With no Datas it returns an empty result.
        /// </summary>
        async Task<ApiDatas> SaveDatas(string api = null, Dictionary<string, string> data = null, ApiCommandList commands = null)
        {
            var result = new ApiDatas() {};
            if (!Datas.IsNull())
            {
                if (data is null)
                {
                    data = GetFormData();
                }
                foreach (var dx in Datas)
                {
                    var defData = dx.Blend(data);
                    result.Merge(await this.Upload(defData, api, commands));
                }
            }
            return result;
        }        
        /// <summary>
        /// Returns true without asking when IsShowSaveConfirm is false; otherwise it asks with
        /// ConfirmMsg or a built-in default text.
        /// </summary>
        public Task<bool> ConfirmAsync()
        {
            if (!IsShowSaveConfirm)
            {
                return Task.FromResult(true);
            }
            return MessageBox.ConfirmAsync(string.Empty, ConfirmMsg.Default("確定存檔嗎？"));
        }
        /// <summary>
        /// 取得目前畫面上所有表單的資料的Dictionary(在所有表單上的資料都包含在回傳值的Dictionary，類別就是Dictionary)，
        /// Key為資料庫欄位名稱，Value為顯示在螢幕上的資料
        /// </summary>
        /// <returns>Dictionary</returns>
        public Dictionary<string, string> FormData { get => GetFormData(); set => SetFormData(value); }
        public Dictionary<string, string> GetFormData()
        {
            // Layers the page defaults and the page's form values, then the DataJson members, then
            // the current program's form values unless IsOnlyFormData is set.
            var data = Pro.GetDefaultValues(PageID).Blend(Pro.GetFormDatas(PageID));
            if(!DataJson.IsNull())
            {
                data = data.Blend(("{" + DataJson + "}").ToDictionary());
            }
            if (!IsOnlyFormData)
            {
                data = data.Blend(Common.CurrentPro?.GetFormDatas());
            }
            return data;
        }
        /// <summary>
        /// 設定資料，把傳入的資料設定到表單上
        /// </summary>
        /// <param name="data">Dictionary(類別就是Dictionary)，Key為資料庫欄位名稱，Value為顯示在螢幕上的資料</param>
        /// <returns></returns>
        public Task SetFormData(Dictionary<string, string> data)
        {
            // Does nothing until some page exists in Pro.PageSettings, which OnParentSet adds.
            if (Pro.PageSettings.Count == 0)
            {
                return Task.CompletedTask;
            }
            if(PageSetting != null)
            {
                PageSetting.Data = data;
            }            
            // The write is not awaited, and a completed task is returned either way.
            Pro.SetValues(data, PageID);
            return Task.CompletedTask;
        }
        /// <summary>
        /// 清除目前畫面上所有表單的資料
        /// </summary>
        public async void Clear()
        {
            // Follows the same branches as SetDefault but passes true to SetValues and skips
            // blending in defaults. When neither Data nor IsSetDefault applies, it writes an empty
            // dictionary.
            if (!Data.IsNull())
            {
                await Task.Delay(300);
                Pro.SetValues(Data, PageID, true);
            } 
            else if (IsSetDefault)
            {
                Pro.SetValues(PageID, true);
            }
            else
            {
                Pro.SetValues(new Dictionary<string, string>(), PageID, true);
            }
        }
        public void OnFormChanged()
        {
            // Raised with null event arguments.
            FormChanged?.Invoke(this, null);
        }
        public void Reset()
        {
            // Starts SetDefault without waiting for it, so Reset returns before the values are
            // written.
            SetDefault();
        }
        /// <summary>
        /// After a 500 ms delay, Normal pops the navigation stack. Modal closes the current popup,
        /// if any, then pops the modal page. Any other mode leaves the page open.
        /// </summary>
        async void FormPop()
        {
            switch (Pop)
            {
                case PopMode.Normal:
                    await Task.Delay(500);
                    Navigation.PopAsync();
                    break;
                case PopMode.Modal:
                    await Task.Delay(500);
                    MyPopup.Current?.Close();
                    Navigation.PopModalAsync();
                    break;               
            }
        }
        /// <summary>
        /// Always reports no change.
        /// </summary>
        public Task<bool> ChangeBy(FieldSettings field) => Task.FromResult(false);
        /// <summary>
        /// Needs PageSetting, which is only assigned in OnParentSet.
        /// </summary>
        public IEnumerable<FieldSettings> GetFormFields() => PageSetting.Fields.Values;
    }
}
