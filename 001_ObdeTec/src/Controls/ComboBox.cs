/*
 * A Syncfusion SfComboBox wrapper whose options are ComboBoxModel entries built from rows of
 * string dictionaries, either from the field settings (LoadDatas, BindDatas) or from a named API
 * (Init). The string Value property holds the shared state: its setter finds the matching option,
 * fills Text, asks the field to react through OnChangeByed, pushes map values and runs the field's
 * Changed triggers, while its getter depends on Mode. Picks made in the drop-down arrive in the
 * SelectionChanged handler, which feeds back into Value. Attaching the control to a parent starts
 * the data load, and several follow-up steps run later through Common.Delay, so actions,
 * auto-select and OnDataBinded fire after fixed pauses rather than at once.
 */
using Newtonsoft.Json.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using Syncfusion.XForms.ComboBox;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using static ObdeTec.Controls.ComboBox;

namespace ObdeTec.Controls
{
    /// <summary>
    /// One option in the list: Value is the stored key, Text is the label shown (DisplayMemberPath
    /// is "Text"), and Data is the whole source row, which is handed to maps and returned by
    /// SelectedItem.
    /// </summary>
    public class ComboBoxModel
    {
        public string Value { get; set; }
        public string Text { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }

    public partial class ComboBox : SfComboBox, IControl, ICustomView, IControlMap, IText, ISelector
    {
        public void SetBindingValue(string field = null)
        {
            AppExtend.SetBindingValue(this, ValueProperty, field);
        }

        public FieldSettings Field { get; set; }
        /// <summary>
        /// While true, OnChangeByed and the Value setter skip notifying the field; LoadDatas sets
        /// it back to false when it ends.
        /// </summary>
        public bool IsLoading;

        #region Datas
        /// <summary>
        /// Always false; BindDatas reads the separate AutoSelect property instead.
        /// </summary>
        public bool IsAutoSelect => false;
        public ObservableCollection<ComboBoxModel> Datas { get; set; } = new ObservableCollection<ComboBoxModel>();
        private ComboBoxModel _SelectedModel;

        /// <summary>
        /// When set, LoadDatas hides the field's model once loading leaves no options.
        /// </summary>
        public bool IsEmptyDatasHide { get; set; }

        /// <summary>
        /// Parsed by name from Field.Mode in the FieldSettings constructor; the Value getter treats
        /// Multiple, Editable and EditableText specially and returns BaseValue for every other
        /// mode.
        /// </summary>
        public enum ComboBoxFieldMode
        {
            Normal,
            Multiple,
            Editable,
            EditableText,
            Mode2,
            Mode3,
        }

        public ComboBoxFieldMode Mode { get; set; }
        /// <summary>
        /// Raw stored value; in Multiple mode it is a comma-separated list of option values.
        /// </summary>
        public string BaseValue { get; set; }

        public string Value
        {
            get
            {
                switch (this.Mode)
                {
                    case ComboBoxFieldMode.Multiple:
                        // Joins in SelectedModels order, so selected options with values "3" and
                        // "7" give "3,7".
                        return string.Join(",", SelectedModels.Select(m => m.Value));

                    case ComboBoxFieldMode.Editable:
                        // Editable mode passes BaseValue through Default with the shown Text, so
                        // typed text can stand in for a value.
                        return BaseValue.Default(this.Text);

                    case ComboBoxFieldMode.EditableText:
                        return (SelectedModel?.Text).Default(this.Text);

                    default:
                        return BaseValue;
                }
            }
            set
            {
                try
                {
                    // Multiple mode splits the value on commas and selects every option whose
                    // Value is among the parts, collecting their positions in Datas order; with
                    // options a, b, c and value "c,b" the indices are [1, 2]. It runs actions and
                    // returns without map updates or triggers.
                    if (this.Mode == ComboBoxFieldMode.Multiple)
                    {
                        this.BaseValue = value;
                        this.BaseValue = this.BaseValue.Value();
                        SelectedModels.Clear();
                        if (!BaseValue.IsNull())
                        {
                            var vl = new List<string>(BaseValue.Split(','));
                            var vi = new List<int>();
                            int index = 0;
                            Datas.Each(d =>
                            {
                                if (vl.Contains(d.Value))
                                {
                                    SelectedModels.Add(d);
                                    vi.Add(index);
                                }
                                index++;
                            });
                            this.SelectedIndices = vi;
                        }
                        Actions.RunActions(this);
                        return;
                    }

                    // 只有 itemSource 有包含 name
                    if (value.IsJson())
                    {
                        // A JSON value carries both key and label: the key is read from
                        // Field.ValueField and Text from Field.DisplayField, so Field must be set
                        // for this path.
                        var dic = value.ToDictionary();
                        value = dic.Get(Field.ValueField);
                        Text = dic.GetName(Field.DisplayField);
                    }

                    // An unchanged value raises no change handling; Text is only re-synced when
                    // the selected option still matches the current Value.
                    if (this.BaseValue == value)
                    {
                        if (SelectedModel != null && SelectedModel.Value == this.Value)
                        {
                            Text = SelectedModel.Text;
                        }
                        return;
                    }

                    this.BaseValue = value;
                    if (value.IsNull())
                    {
                        this.SelectedModel = null;
                        this.Text = null;
                    }
                    else
                    {
                        // Takes the first option with an equal Value; with no match SelectedModel
                        // becomes null and SetText looks the label up, possibly by request,
                        // finishing after the setter returns.
                        this.SelectedModel = Datas?.Where(d => d.Value == value).FirstOrDefault();
                        // 等 ItemSource 給 Text
                        SetText();
                    }

                    // OnChangeByed is started without being awaited, so the field's reaction can
                    // still be running when the map and triggers below execute.
                    if (!this.IsLoading)
                    {
                        OnChangeByed();
                    }
                    // The map receives the selected row's data, or null when the value matched no
                    // option.
                    Maps.SetMapValue(this, this.Value, SelectedModel?.Data);
                    Field?.Triggers?.RunTriggersAsync(TriggerType.Changed);
                }
                catch (Exception ex)
                {
                    Common.WriteError(ex);
                }
            }
        }
        /// <summary>
        /// Binding changes reach the control through SetProperty with the name "Value";
        /// SetBindingValue attaches a field to this property, and the binding is two-way by
        /// default.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            propertyName: "Value",
            returnType: typeof(string),
            declaringType: typeof(ComboBox),
            defaultValue: default(string),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (b, o, n) =>
            {
                if (o != n)
                {
                    ((ComboBox)b).SetProperty("Value", n);
                }
            }
        );
        /// <summary>
        /// Assigning a new collection replaces both Datas and DataSource, and the DataSource setter
        /// refreshes the watermark.
        /// </summary>
        public static readonly BindableProperty DatasProperty = BindableProperty.Create(
            propertyName: "Datas",
            returnType: typeof(ObservableCollection<ComboBoxModel>),
            declaringType: typeof(ComboBox),
            defaultValue: null,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (b, o, n) =>
            {
                if (o != n)
                {
                    var combo = b as ComboBox;
                    var datas = n as ObservableCollection<ComboBoxModel>;
                    combo.Datas = datas;
                    combo.DataSource = datas;
                }
            }
        );
        /// <summary>
        /// Only created by the FieldSettings constructor in Multiple mode or by the selection
        /// handler when it is still null.
        /// </summary>
        public List<ComboBoxModel> SelectedModels;
        #endregion

        public string Text
        {
            get { return base.Text; }
            set
            {
                base.Text = value;
            }
        }

        public string ControlName { get; set; }

        /// <summary>
        /// Each assignment schedules the control actions to run 100 ms later, so setting it in
        /// BindDatas, Select or the selection handler runs the actions again after that pause.
        /// </summary>
        public ComboBoxModel SelectedModel
        {
            get { return _SelectedModel; }
            set
            {
                _SelectedModel = value;
                Common.Delay(
                    () =>
                    {
                        Actions.RunActions(this);
                    }
                    , 100
                );
            }
        }
        /// <summary>
        /// Hides the base property with a dictionary view: the getter prefers the row of the base
        /// control's selected option and falls back to SelectedModel.
        /// </summary>
        public Dictionary<string, string> SelectedItem
        {
            get
            {
                var model = base.SelectedItem as ComboBoxModel;

                if (model != null)
                {
                    return model.Data;
                }
                if (SelectedModel == null)
                {
                    return null;
                }
                return SelectedModel.Data;
            }
            set
            {
                // The key is read under Field.ValueField, or "id" through Default; the loop does
                // not break, so with duplicate values the last match becomes selected.
                var i = value.Get(Field.ValueField.Default("id"));
                foreach (var m in this.Datas)
                {
                    if (m.Value == i)
                    {
                        base.SelectedItem = m;
                    }
                }
            }
        }
        /// <summary>
        /// Hides the base DataSource so every assignment also picks the watermark.
        /// </summary>
        public new IEnumerable<object> DataSource
        {
            get
            {
                return base.DataSource;
            }
            set
            {
                base.DataSource = value;
                // The check uses Datas rather than the assigned value, so an empty Datas shows
                // WatermarkNull even when a non-null source is passed.
                base.Watermark = (value == null || Datas.Count == 0) ? WatermarkNull : WatermarkText;
            }
        }

        public string WatermarkText { get; set; } = "請選擇";
        /// <summary>
        /// DisplayField and ValueField are used by AddData; BindDatas reads the keys from Field
        /// instead.
        /// </summary>
        public string DisplayField { get; set; } = "name";
        public string ValueField { get; set; } = "id";
        public string WatermarkNull { get; set; } = "沒有可選項";
        public ApiDataSource ItemSource { get; set; }
        public bool AutoSelect { get; set; }
        public bool IsSelectored { get; set; }

        /// <summary>
        /// Only this constructor sets IsCustom, which makes OnParentSet start the delayed load in
        /// Custom.
        /// </summary>
        public ComboBox()
        {
            IsCustom = true;
            DisplayMemberPath = "Text";
            SelectionChanged += IComboBox_SelectionChanged;
        }

        public ComboBox(FieldSettings fs)
        {
            this.Field = fs;
            DisplayMemberPath = "Text";
            SelectionChanged += IComboBox_SelectionChanged;
            // A Field.Mode that names no enum member leaves Mode at Normal.
            if (Enum.TryParse(Field.Mode, out ComboBoxFieldMode mode))
            {
                this.Mode = mode;
            }
            if (this.Mode == ComboBoxFieldMode.Multiple)
            {
                this.MultiSelectMode = MultiSelectMode.Token;
                this.IsSelectedItemsVisibleInDropDown = false;
                SelectedModels = new List<ComboBoxModel>();
            }
            Actions = ControlAction.ParseActions(fs.Action);
            // AutoSelect comes from the field's "AutoSelect" property and lets BindDatas pick the
            // first option when no value is set.
            if ((fs.Properties.Get("AutoSelect")).IsTrue())
            {
                this.AutoSelect = true;
            }

        }

        /// <summary>
        /// Fetches the API named by the "ItemSourceName" property and turns each row into an option
        /// using its "value" and "text" keys, replacing Datas with a new collection;
        /// Field.ItemSource is cleared afterwards.
        /// </summary>
        private async Task Init()
        {
            var api = await Api.GetApiAsync(Field.Properties.Get("ItemSourceName"));
            if (api != null)
            {
                var rs = await Request.GetDataAsync(api.Structure, api);
                Datas = new ObservableCollection<ComboBoxModel>(rs.Rows.ToList<ComboBoxModel>((d) =>
                {
                    return new ComboBoxModel() { Value = d.Get2("value"), Text = d.Get2("text"), Data = d };
                }));
                Field.ItemSource = null;
            }
        }

        /// <summary>
        /// Rows come from Field.Datas when present, otherwise from CreateDatasAsync with the given
        /// data; they are bound, and selectedValue is applied only if some option has that value.
        /// Without a Field it returns an empty list and binds nothing.
        /// </summary>
        public async Task<List<Dictionary<string, string>>> LoadDatas(Dictionary<string, string> data = null, string selectedValue = null)
        {
            if (Field == null)
            {
                return new List<Dictionary<string, string>>();
            }

            // IsReady and the layout's IsLoading bracket the load so that other fields can wait
            // for it; both are reset even when the load fails.
            Field.IsReady = false;
            if (Field.Layout != null)
            {
                Field.Layout.Model.IsLoading = true;
            }
            var ds = Field.Datas;
            try
            {
                if (ds.IsNull())
                {
                    ds = await Field.CreateDatasAsync(data: data);
                }
                BindDatas(ds);
                // No rows at all clears the value through the setter, which also clears Text and
                // runs the triggers.
                if (ds.IsNull())
                {
                    Value = null;
                }
                else 
                if (!selectedValue.IsNull() && this.Datas.Where(d => d.Value == selectedValue).Count() > 0)
                {
                    Value = selectedValue;
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                Field.IsReady = true;
                if (Field.Layout != null)
                {
                    Field.Layout.Model.IsLoading = false;
                }
            }

            // Runs even after a failed load, since the error is caught above.
            if (IsEmptyDatasHide && Datas.Count == 0)
            {
                if (Field.Model != null)
                    Field.Model.IsVisible = false;
            }
            this.IsLoading = false;
            return ds;
        }

        #region Bind
        public event EventHandler OnDataBinded;
        /// <summary>
        /// Rebuilds the options inside the same collection, so DataSource keeps the same instance;
        /// each Value comes from Field.ValueField (empty string when missing) and each Text from
        /// Field.GetFormatText.
        /// </summary>
        public void BindDatas(List<Dictionary<string, string>> ds)
        {
            try
            {
                Datas.Clear();
                if (ds != null)
                {
                    foreach (var d in ds)
                    {
                        var m = new ComboBoxModel()
                        {
                            Value = d.Get(Field.ValueField, string.Empty),
                            Text = Field.GetFormatText(d),
                            Data = d
                        };
                        Datas.Add(m);
                    }
                }
                this.DataSource = Datas;

                // An empty list returns here, so no auto-select, no value matching and no
                // OnDataBinded.
                if (Datas.Count == 0)
                {
                    return;
                }

                // After 200 ms the first option is selected when it is the only one, or when
                // AutoSelect is on and no value is set; one option is selected even with
                // AutoSelect off, while three options with an empty Value need AutoSelect.
                Common.Delay(() =>
                {
                    if (Datas.Count == 1 || (Datas.Count > 0 && this.Value.IsNull() && AutoSelect))
                    {
                        Select(0);
                    }
                }, 200);

                // Re-links the current value to its option in the new list without going through
                // the Value setter.
                var hasValue = false;
                foreach (var m in Datas)
                {
                    if (m.Value == this.Value)
                    {
                        hasValue = true;
                        this.SelectedModel = m;
                        this.Text = m.Text;
                        break;
                    }
                }
                // Outside multiple mode, a current value that is not among the new options is
                // cleared, which goes through the setter and its triggers.
                if (!hasValue && Mode != ComboBoxFieldMode.Multiple)
                {
                    this.Value = null;
                }

                // Multiple mode re-selects from BaseValue and hands the list to the base control
                // as its selection.
                if (Mode == ComboBoxFieldMode.Multiple)
                {
                    SelectedModels.Clear();
                    if (!BaseValue.IsNull())
                    {
                        var vl = new List<string>(BaseValue.Split(','));
                        Datas.Each(d =>
                        {
                            if (vl.Contains(d.Value))
                            {
                                SelectedModels.Add(d);
                            }
                        });
                    }
                    base.SelectedItem = SelectedModels;
                }
                else if (this.Text.IsNull())
                {
                    // Reached only outside Multiple mode with an empty label, so a value kept from
                    // before the reload gets its Text.
                    SetText();
                }
                // Scheduled 300 ms later, after the 200 ms auto-select pause, so handlers normally
                // see an auto-selected value.
                Common.Delay(() =>
                {
                    OnDataBinded?.Invoke(this, null);
                }, 300);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
        #endregion

        /// <summary>
        /// Indexes out of range do nothing; picking the option already held only refreshes Text,
        /// otherwise SelectedModel and then Value are set, so the setter's change handling runs.
        /// </summary>
        public void Select(int index)
        {
            if (Datas == null || index < 0 || Datas.Count <= index)
            {
                return;
            }
            var data = Datas[index];
            if (this.Value == data.Value)
            {
                Text = data.Text;
                return;
            }

            SelectedModel = data;
            Value = data.Value;
        }

        /// <summary>
        /// Resolves the label for a value, defaulting to the current Value: first from the loaded
        /// options, then by id from Field.Api, then from ItemSource.Api. When none applies, Text is
        /// left unchanged.
        /// </summary>
        private async Task SetText(string value = null)
        {
            if (value == null)
            {
                value = Value;
            }

            if (value.IsNull())
            {
                Text = null;
            }
            else
            {
                foreach (var m in Datas)
                {
                    if (m.Value == value)
                    {
                        Text = m.Text;
                        return;
                    }
                }
                if (Field != null && !Field.Api.IsNull())
                {
                    var d = await Request.GetDataByIdAsync(Field.Api, value);
                    Text = d.GetName(Field.DisplayField);
                }
                else if (ItemSource != null && !ItemSource.Api.IsNull())
                {
                    var d = await Request.GetDataByIdAsync(ItemSource.Api, value);
                    Text = d.GetName(ItemSource.DisplayField);
                }
            }
        }

        private void IComboBox_SelectionChanged(object sender, Syncfusion.XForms.ComboBox.SelectionChangedEventArgs e)
        {
            try
            {
                // In Multiple mode the event carries the whole selection; it replaces
                // SelectedModels and notifies the field, but BaseValue is not updated on this
                // path.
                if (Mode == ComboBoxFieldMode.Multiple)
                {
                    var mm = e.Value as IEnumerable;
                    if (mm != null)
                    {
                        if (SelectedModels == null)
                        {
                            SelectedModels = new List<ComboBoxModel>();
                        }
                        SelectedModels.Clear();
                        foreach (var m in mm)
                        {
                            SelectedModels.Add((ComboBoxModel)m);
                        }
                        OnChangeByed();
                        return;
                    }
                }

                // Anything other than a ComboBoxModel clears the value; a model sets SelectedModel
                // and Text before Value, so the setter sees the matching option.
                if (e.Value == null || !(e.Value is ComboBoxModel m2))
                {
                    Value = null;
                }
                else
                {
                    this.SelectedModel = m2;
                    Text = m2.Text;
                    Value = m2.Value;
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Asks the field to react to the changed value via ChangeByDatas(true), except while
        /// IsLoading is set; errors are only logged.
        /// </summary>
        public async Task OnChangeByed()
        {
            try
            {
                if (IsLoading)
                {
                    return;
                }

                await Field?.ChangeByDatas(true);

            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }


        #region Method Change
        /// <summary>
        /// Runs only when Field.Api passes HasSignWithoutSession; it reloads the options and then
        /// keeps the previous value if it still exists.
        /// </summary>
        public async Task ChangeBy()
        {
            if (!(Field?.Api).HasSignWithoutSession())
            {
                return;
            }

            string preValue = Value;
            await LoadDatas();
            if (Datas != null && !preValue.IsNull())
            {
                var d = Datas.Where(m => m.Value == preValue).One();

                if (d != null)
                {
                    // The backing field and BaseValue are set directly, so restoring the value
                    // runs no actions, triggers or map updates.
                    _SelectedModel = d;
                    BaseValue = d.Value;
                    Text = d.Text;
                }
                else
                {
                    // A previous value that is missing from the reloaded options is dropped
                    // quietly, again without triggers.
                    BaseValue = null;
                    Text = null;
                }
            }
            else
            {
                BaseValue = null;
                Text = null;
            }
        }

        public void SetChangeBy(bool enable = true)
        {

        }
        #endregion

        #region IControl
        /// <summary>
        /// Parsed from the field's Action setting in the FieldSettings constructor and run after
        /// selections change.
        /// </summary>
        public ControlActionList Actions { get; set; } = new ControlActionList();
        public ControlMapList Maps { get; private set; } = new ControlMapList();

        /// <summary>
        /// The explicit IControl member passes straight through to the base control's IsEnabled.
        /// </summary>
        bool IControl.IsEnabled
        {
            get { return base.IsEnabled; }
            set { base.IsEnabled = value; }
        }

        public void SetEnabled(bool isEnabled)
        {
            ((IControl)this).IsEnabled = isEnabled;
        }

        #endregion


        #region Init
        /// <summary>
        /// Removal from a parent is ignored; on attach the custom load and Init start without being
        /// awaited, so both finish later.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                return;
            }

            if (IsCustom)
            {
                Custom();
            }
            CustomViewExtend.SetCustomView(this);
            Init();
        }

        /// <summary>
        /// Waits 100 ms, then loads through the field when there is one; otherwise it re-assigns
        /// prefilled Datas so the watermark is refreshed.
        /// </summary>
        private async void Custom()
        {
            await Task.Delay(100);

            if (Field != null)
            {
                await LoadDatas();
            }
            else if (Datas.Count > 0)
            {
                DataSource = Datas;
            }
        }
        private bool IsCustom;//是否改寫
        #endregion

        /// <summary>
        /// 讓地圖功能可以用
        /// </summary>
        public void SetSelectedItem(string value, string text)
        {
            // SelectedItem is set only when both value and text are given, which needs Field;
            // Value is set in every case.
            if (!text.IsNull() && !value.IsNull())
            {
                SelectedItem = new Dictionary<string, string>() { { this.Field.ValueField, value }, { this.Field.DisplayField, text } };
            }
            this.Value = value;
        }

        private void ComboBox_Focused(object sender, FocusEventArgs e)
        {
            this.IsDropDownOpen = true;
        }

        private void Input_Focused(object sender, FocusEventArgs e)
        {
            this.IsDropDownOpen = true;
        }

        /// <summary>
        /// Uses this control's DisplayField and ValueField ("name" and "id" by default), not the
        /// Field settings.
        /// </summary>
        private void AddData(Dictionary<string, string> d)
        {
            Datas.Add(new ComboBoxModel() { Text = d.GetName(DisplayField), Value = d.GetValue(ValueField), Data = d });
        }
    }

}
