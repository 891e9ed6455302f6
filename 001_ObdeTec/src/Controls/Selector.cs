/*
 * Lets the user pick a record, held as a string dictionary, from a list page, and keeps the key
 * value, the display text and the chosen record in step. Assigning Value looks up the record,
 * either by parsing JSON or through a field data request. It then writes map values and, after a
 * short delay, runs the field's Changed triggers and the control's actions. When the control is
 * attached to a parent and its value is still empty, PreLoad can fill it with the first row of the
 * field's SQL script. Show opens a SelectorPage or handles an empty list through map states, and
 * SelectorButton runs a navigation whenever a record is selected.
 */
using Newtonsoft.Json;
using Syncfusion.XForms.ComboBox;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ObdeTec.Models;
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using System.Collections.Generic;
using Color = Xamarin.Forms.Color;

namespace ObdeTec.Controls
{
    public class Selector : IconEntry2, ISelector, IText, IControl, IApiSetting
    {

        /// <summary>
        /// Raised only from the SelectedItem setter, and only when a non-null record is assigned;
        /// SelectorButton subscribes to it to start its navigation.
        /// </summary>
        public event EventHandler<Dictionary<string, string>> Selected;

        /// <summary>
        /// 設定已經選擇的項目
        /// </summary>
        public Dictionary<string, string> SelectedItem
        {
            get => _SelectedItem;
            set
            {
                // This is a reference comparison, so re-assigning the same dictionary instance
                // does nothing, while a different instance with equal contents still fires.
                // Assigning null only clears the backing field, without raising Selected or
                // touching Text or maps.
                if (SelectedItem == value)
                    return;

                _SelectedItem = value;
                if (value != null)
                {
                    Selected?.Invoke(this, value);

                    if (Field != null)
                        Text = Field.GetFormatText(SelectedItem);
                    Maps.SetMapValue(this, Value, SelectedItem);
                }
            }
        }

        /// <summary>
        /// SelectPage 關閉時設定成True
        /// </summary>
        public bool IsSelectored
        {
            // Read by the Value setter: while true, clearing Value keeps Text and SelectedItem,
            // and Field.ChangeByDatas runs afterwards. The setter resets the flag to false every
            // time it gets past its early return.
            get;
            set;
        }

        /// <summary>
        /// Raw storage behind Value; PreLoad and ChangeBy write it directly, which bypasses the
        /// setter's lookup, map update, triggers and actions.
        /// </summary>
        public string BaseValue
        {
            get;
            set;
        }

        public override string Value
        {
            get => BaseValue;
            set
            {
                // An equal string returns early, so re-assigning the same value fires no triggers
                // or actions.
                if (Value == value)
                    return;
                BaseValue = value;

                // isPass is cleared when a record lookup is started; map values for that case are
                // then written by the SelectedItem setter once the record is assigned.
                var isPass = true;
                if (Value.IsNull())
                {
                    if (IsSelectored == false)
                    {
                        Text = null;
                        SelectedItem = null;
                    }
                }
                else
                {
                    if (SelectedItem == null)
                    {
                        // SetSelectedItem is started without awaiting. A JSON value sets
                        // SelectedItem immediately, but a request-based lookup may finish after
                        // the rest of this setter has run.
                        ApiRequest.IsUseCache = true; //先使用暫存
                        SetSelectedItem();
                        isPass = false;
                    }
                    else if (IsSelectored == false)
                        SetText();
                }

                if (IsSelectored)
                {
                    // Runs after a pick on the selector page so that dependent fields refresh; its
                    // result is not awaited.
                    Field.ChangeByDatas();
                }
                IsSelectored = false;

                if (isPass)
                {
                    // When no record is known, an empty dictionary is passed so the map code still
                    // receives a non-null record.
                    Maps.SetMapValue(this, Value, SelectedItem ?? new Dictionary<string, string>());
                }

                // Triggers and actions are deferred through Common.Delay with 10. Each action is
                // given this control as ActionView before RunAction.
                Common.Delay(() =>
                {
                    Field?.Triggers?.RunTriggersAsync(TriggerType.Changed);

                    Actions.Each(a =>
                    {
                        a.ActionView = this;
                        a.RunAction();
                    });
                }, 10);
            }
        }

        public override string Text
        {
            get => base.Text;
            set
            {
                base.Text = value;
                // In button mode the custom content's binding context gets "text" and "value"
                // keys. An existing IModel with data is merged through Blend(d, false) and
                // notified; otherwise a fresh IModel replaces the context.
                if (CustomContent != null)
                {
                    //設定控制項的value及text屬性
                    var d = new Dictionary<string, string>
                    {
                        ["text"] = value,
                        ["value"] = Value
                    };

                    if (CustomContent.BindingContext is IModel m && m.Data != null)
                    {
                        m.Data.Blend(d, false);
                        m.OnDataChanged();
                    }
                    else
                    {
                        CustomContent.BindingContext = new IModel() { Data = d };
                    }
                }
            }
        }

        /// <summary>
        /// 替代Field
        /// </summary>
        public string FieldName
        {
            set => Field.Field = value;
        }

        /// <summary>
        /// Selector顯示名稱
        /// </summary>
        public string DisplayField
        {
            get => Field.DisplayField;
            set => Field.DisplayField = value;
        }

        /// <summary>
        /// Selector的值名稱
        /// </summary>
        public string ValueField
        {
            get => Field.ValueField;
            set => Field.ValueField = value;
        }

        public override FieldSettings Field
        {
            get => base.Field;
            set
            {
                // Takes over the settings: marks them as a Selector, points them back at this
                // control and re-evaluates auto-select. The default value is then computed off the
                // UI thread and, if non-empty, applied on the main thread through the Value
                // setter.
                base.Field = value;
                Field.ControlType = ControlType.Selector;
                Field.Control = this;
                SetAutoSelect();

                Task.Run(() =>
                {
                    var v = null as string;
                    v = Field.GetDefaultValue();
                    if (v.IsNull() == false)
                    {
                        Common.MainInvokeAsync(() =>
                        {
                            Value = v;
                        }, nameof(Field));
                    }
                });
            }
        }

        public bool IsAutoSelect
        {
            // A null backing value means undecided. SetAutoSelect only decides while it is null,
            // so an explicit assignment wins over the field-derived choice.
            get => _IsAutoSelect ?? false;
            set
            {
                _IsAutoSelect = value;
            }
        }
        public bool IsAutoFocus { get; set; } = true;
        public string Filters { get; set; }
        public string Script
        {
            // A script set on the control takes precedence over the field's script.
            get => _Script ?? Field.Script;
            set => _Script = value;
        }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        public Dictionary<string, string> QueryData { get; set; }

        /// <summary>
        /// Set after the first empty list in Show so the Null map-state handling runs once; a
        /// second consecutive empty list only shows the toast.
        /// </summary>
        private bool IsNullRunned;
        private bool? _IsAutoSelect;
        private string _Script;
        private Dictionary<string, string> _SelectedItem;

        public Selector(FieldSettings fs)
        {
            // Assigns base.Field directly, so the overridden setter's ControlType change and
            // default-value load are skipped; Init still evaluates auto-select.
            base.Field = fs;
            this.Field.Control = this;

            Init();
        }

        public Selector()
        {
            base.Field = Factory.CreateField(null, this);

            Init();
        }

        private void Init()
        {
            HeightRequest = GlobalStyle.ControlHeight;
            SetAutoSelect();
            // Button mode uses an IconButton as content and skips both the search icon and the
            // click handler that opens Show.
            if (Field.Mode == "Button")
            {
                CustomContent = new IconButton(this.Field);
                return;
            }

            this.Text = null;
            this.Icon = "search2";
            Clicked += (s, e) =>
            {
                Show();
            };
        }

        private async Task PreLoad()
        {
            // When auto-select is off, the method returns after this delay without sending any
            // request.
            await Task.Delay(200);
            try
            {
                if (IsAutoSelect == false)
                    return;

                var api = Field?.SqlScript;
                var count = 0;
                // Polls while the parent form is running, at most 10 times at 500 ms each (count
                // goes 0 to 9), so about 5 s at most, then carries on regardless.
                while (Field?.Parent?.IsRunning == true && count++ < 10)
                {
                    await Task.Delay(500);
                }
                
                // A value that arrived meanwhile, such as a field default, cancels auto-select.
                if (Value.IsNull() == false)
                    return;

                // Placeholders in the SQL script are filled from the parent's form data before the
                // paging is adjusted.
                api = StringFormat.Format(api, Field.Parent?.GetFormDatas(Field.PageID, true));
                api = ApiHelper.ChangeApiPaging(api);

                ApiRequest.IsUseCache = true; //先使用暫存
                var result = await A.Request.GetAsync(api, 1) as ApiDatas;
                if (result != null && result.IsSuccess && result.Datas.Count > 0)
                {
                    var d = result.Datas[0];
                    // The key comes from ValueField, or "id" when Default falls back. For example,
                    // with ValueField empty and a first row of { id: "7" }, v becomes "7".
                    var v = d.Get(Field.ValueField.Default("id"));
                    if (Value != v)
                    {
                        // BaseValue is written first so the Value setter's lookup, triggers and
                        // actions are skipped. The SelectedItem setter then raises Selected and
                        // pushes map values with the new v.
                        BaseValue = v;
                        SelectedItem = d;
                        Text = Field.GetFormatText(result.Datas[0]);
                        await Field.ChangeByDatas();
                        Maps.SetMapValue(this, v, SelectedItem);
                    }
                }
                //移除此暫存
                ApiRequest.CacheDatas.Remove(api);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        /// <summary>
        /// async void: callers cannot await it, so every failure is caught and logged here.
        /// </summary>
        public override async void Show()
        {
            try
            {
                if (IsEnabled == false || IsReadOnly == true)
                    return;

                if (Script.IsNull() == false)
                {
                    var js = new MyJavaScript() { Element = this, Data = Field.GetFormData(true), Datas = new List<Dictionary<string, string>>() };
                    // Runs the script with the form data; a false result per IsFalse stops the
                    // page from opening.
                    if (js.Execute(Script).IsFalse())
                        return;
                }

                var sp = new SelectorPage(this);
                sp.Model.IsAutoFocus = IsAutoFocus;
                sp.Model.Filters = Filters;
                // The page loads its data before the method decides whether to navigate.
                await sp.InitAsync();
                if (sp.Model.Datas.IsNull())
                {
                    var msg = "沒有可選項";
                    if (IsNullRunned == true)
                    {
                        MessageBox.Toast(msg);
                        return;
                    }
                    // On the first empty result, the Null map state is applied. If no related
                    // control responds, a toast is shown; on success, Show runs again, and
                    // IsNullRunned turns a still-empty retry into just the toast.
                    var cs = await Maps.SetMapValueStateAsync(ControlMapState.Null, this);
                    IsNullRunned = true;
                    if (cs.Count == 0)
                    {
                        MessageBox.Toast(msg);
                        return;
                    }

                    if (cs.Success)
                        Show();
                }
                else
                {
                    IsNullRunned = false;
                    // The push is not awaited.
                    Navigation.PushAsync(sp);
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        public async Task SetText()
        {
            // Text is resolved from the current record when its value key matches Value, then from
            // page-setting data when that data is JSON. Without a SQL script, whatever was found,
            // possibly null, becomes Text; otherwise the record is requested by value with caching
            // on.
            if (Value.IsNull())
            {
                Text = null;
                return;
            }

            //如果Value是Json，則直接轉事件群資料的SelectedItem，並且轉成文字
            string textStr = null;
            if (SelectedItem != null)
            if (SelectedItem.Get(Field.ValueField) == Value)
                {
                    textStr = Field.GetFormatText(SelectedItem);
                }
            if (textStr.IsNull())
            {
                var pd = Field?.PageSetting?.Data.Get(Field.Field);

                if (pd.IsJson())
                {
                    textStr = Field.GetFormatText(pd.ToDictionary());
                }
            }
            if (textStr.IsNull() == false || Field?.SqlScript == null)
            {
                Text = textStr;
                return;
            }

            if (SelectedItem.Get(Field.ValueField) != Value)
            {
                ApiRequest.IsUseCache = true;
                SelectedItem = await A.Request.GetFieldDataAsync(Field, Value);
            }
            Text = Field.GetFormatText(SelectedItem);
        }

        private async Task SetSelectedItem()
        {
            if (Value.IsNull())
            {
                return;
            }

            //如果Value是Json，則直接轉事件群資料的SelectedItem，並且轉成文字
            if (Value.IsJson())
            {
                // A JSON value becomes the record directly, without a request.
                SelectedItem = Value.ToDictionary();
            }
            else
            {
                SelectedItem = await A.Request.GetFieldDataAsync(Field, Value);
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Nothing happens on detach. On attach the field is re-linked to this control, and
            // PreLoad is started without awaiting.
            if (Parent == null)
                return;
            if (Field != null && Field.Control == null)
                Field.Control = this;
            PreLoad();
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Enabled state drives icon visibility and the text, border and background colours.
            if (propertyName == nameof(IsEnabled))
            {
                var b = IsEnabled;
                this.IsIconVisible = b;
                this.TextColor = b ? GlobalStyle.TextColor : GlobalStyle.TextDisableColor;
                this.FrameBorderColor = b ? Color.LightGray : GlobalStyle.FrameDisableColor;
                this.FrameBackgroundColor = b ? Color.White : GlobalStyle.FrameDisableBackgroundColor;
            }
        }

        public override async Task ChangeBy()
        {
            // Clears text, raw value and record without going through the Value setter, so no maps
            // or triggers run, and then re-runs auto-select.
            Text = null;
            BaseValue = null;
            SelectedItem = null;
            await PreLoad();
        }

        public void SetSelectedItem(string value, string text)
        {
            // The same value only refreshes the text.
            if (value == Value)
            {
                if (text != Text)
                    Text = text;
                return;
            }

            if (text.IsNull() == false && value.IsNull() == false)
            {
                // Builds a minimal record from the value key plus the display key. When
                // DisplayField equals ValueField, the text is not written, so the value is kept.
                SelectedItem = new Dictionary<string, string>() { [Field.ValueField] = value };
                if (Field.DisplayField != Field.ValueField)
                    SelectedItem[Field.DisplayField] = text;
            }
            else
            {
                // With text but no value, the Value setter may clear Text, so the text is
                // re-applied on the main thread after 500 ms.
                if (text.IsNull() == false)
                    Task.Run(async () =>
                    {
                        await Task.Delay(500);
                        Device.BeginInvokeOnMainThread(() => Text = text);
                    });
            }
            Value = value;
        }

        private void SetAutoSelect()
        {
            if (Field == null)
                return;

            if (_IsAutoSelect.HasValue)
                return;

            var key = "NoAutoSelect";
            // "NoAutoSelect" as the mode or as a property disables auto-select. Otherwise it turns
            // on only for a field with a SQL script that disallows blanks; in every other case it
            // stays undecided and reads as false.
            if (Field.Mode == key || Field.Properties.Get(key) != null)
            {
                IsAutoSelect = false;
                return;
            }

            if (Field.SqlScript.IsNull() == false)
            {
                if (Field.IsAllowBlank == false)
                {
                    IsAutoSelect = true;
                }
            }
        }

        bool IControl.IsEnabled
        {
            // Explicit IControl members forward to the view's IsEnabled.
            get => IsEnabled;
            set => IsEnabled = value;
        }
    }


    //可以指定點擊後的功能
    public class SelectorButton : Selector
    {
        /// <summary>
        /// The button that replaces the base content and shows the text.
        /// </summary>
        private IconButton Btn;

        /// <summary>
        /// 點擊功能
        /// </summary>
        public Navigation SelectedNavigation
        {
            get;
            set;
        }

        /// <summary>
        /// Selector按鈕顯示文字
        /// </summary>
        public new string Text
        {
            // Declared with new, so code holding this object as a Selector still uses the base
            // Text setter and its model update.
            get => Btn?.Text;
            set
            {
                if (Btn != null)
                    Btn.Text = value;
            }
        }

        public SelectorButton()
        {
            // The base constructor's Init has already run, so its button content is replaced here.
            CustomContent = Btn = new IconButton(Field);
            Selected += SelectorButton_Selected;
        }

        private void SelectorButton_Selected(object sender, Dictionary<string, string> e)
        {
            var nav = SelectedNavigation;
            if (nav != null)
            {
                // A navigation without a parent borrows this control's parent before running with
                // the selected record.
                if (nav.Parent == null)
                    nav.Parent = Parent;
                nav.NavigationAction(this, e);
            }
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(IsEnabled))
            {
                // Keeps the button's enabled state in step with the control's own.
                Btn.IsEnabled = IsEnabled;
            }
        }
    }
}
