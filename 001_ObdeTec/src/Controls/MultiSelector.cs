/*
 * A multi-select entry control that keeps a comma-joined string Value in step with a list of
 * selected row dictionaries and shows display text built from those rows. Setting SelectedDatas
 * joins each row's value field into Value; the Value setter redraws Text through SetText and
 * pushes both into Maps. Clicking the control, or a button when the field's mode is "Button",
 * opens a SelectorPage fed either with in-memory Datas or with an API query formatted from form
 * data. SetText looks up display names in SelectedDatas first and falls back to Datas, which
 * SetDatas loads lazily once.
 */
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using Syncfusion.XForms.ComboBox;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using static ObdeTec.Common;

namespace ObdeTec.Controls
{
    public class MultiSelector : IconEntry2, IControl, IApiSetting
    {
        string _Value;
        public override string Value
        {
            get => _Value;
            set
            {
                // Skipping unchanged values avoids a redundant text redraw, change notification
                // and map write.
                if (_Value == value) return;
                _Value = value;
                // SetText is async and not awaited here, so Text may update after the setter
                // returns.
                SetText();
                OnPropertyChanged(nameof(Value));
                Maps.SetMapValue(this, Value, SelectedDatas);
            }
        }

        List<Dictionary<string, string>> _Datas;
        public List<Dictionary<string, string>> Datas
        {
            get => _Datas;
            set
            {
                _Datas = value;
                // Only a non-empty list triggers a redraw; setting null or an empty list leaves
                // Text as it is.
                if (value?.Count > 0) SetText();
            }
        }

        List<Dictionary<string, string>> _SelectedDatas;
        public List<Dictionary<string, string>> SelectedDatas
        {
            get => _SelectedDatas;
            set
            {
                // The comparison is by reference, so changes made inside the same list instance
                // are not picked up.
                if (_SelectedDatas == value) return;
                _SelectedDatas = value;
                if (value is not null && value.Count() > 0)
                {
                    // Example: two rows whose value field holds 3 and 7 give Value "3,7".
                    Value = string.Join(",", _SelectedDatas.Select(d => d.Get(Field.ValueField)));
                }
                else
                {
                    // An empty or null selection clears Value, and the Value setter then sets Text
                    // to empty.
                    Value = null;
                }
                
                OnPropertyChanged(nameof(SelectedDatas));
                Selected?.Invoke(this, SelectedDatas);
                Maps.SetMapValue(this, Value, SelectedDatas);
            }
        }

        public Dictionary<string, string> QueryData { get; set; }
        public string Script
        {
            // A script assigned directly to the control takes precedence over the field's script.
            get => _Script ?? Field?.Script!;
            set => _Script = value;
        }

        public string Api
        {
            get => Field.SqlScript;
            set => Field.SqlScript = value;
        }
        public ApiBuilder ApiBuilder { get; set; }
        public string ValueField
        {
            get => Field.ValueField;
            set => Field.ValueField = value;
        }

        public string DisplayField
        {
            get => Field.DisplayField;
            set => Field.DisplayField = value;
        }

        string _Script;

        int? _Limit;
        public int Limit
        {
            get
            {
                // With no explicit limit, the field's "Limit" property is parsed; a missing or
                // non-numeric entry gives -1, while "3" gives 3.
                if (!_Limit.HasValue)
                {
                    var limit = Field?.Properties.Get(nameof(Limit));
                    if (limit == null || !int.TryParse(limit, out var d)) return -1;
                    return d;
                }
                return _Limit.Value;
            }
            set => _Limit = value;
        }

        public static readonly BindableProperty DatasProperty =
            Common.BindableProperty(nameof(Datas), typeof(List<Dictionary<string, string>>), typeof(MultiSelector), false, null, BindingMode.OneWay);

        public static readonly BindableProperty QueryDataProperty =
            Common.BindableProperty(nameof(QueryData), typeof(Dictionary<string, string>), typeof(MultiSelector), false, null, BindingMode.OneWay);

        public static readonly BindableProperty SelectedDatasProperty =
            Common.BindableProperty(nameof(SelectedDatas), typeof(IEnumerable<Dictionary<string, string>>), typeof(MultiSelector), false, null, BindingMode.OneWay);

        public event EventHandler<List<Dictionary<string, string>>> Selected;

        public MultiSelector()
        {
            Init();
        }
        public MultiSelector(FieldSettings fs) : base(fs)
        {
            Init();
        }

        private void Init()
        {
            // Field must exist before its Mode is read; in Button mode the Clicked handler is
            // never attached.
            if (Field == null) Field = A.Common.CreateField(null);
            if (Field.Mode == "Button")
            {
                CustomContent = new IconButton(Field);
            }
            else
            {
                Clicked += (s, e) =>
                {
                    Show();
                };
            }           
        }
        public override void Show()
        {
            try
            {
                // The field's data is used only when the control has no data of its own.
                if (Datas.IsNull() && Field?.Datas.IsNull() == false) Datas = Field.Datas;
                var page = new SelectorPage(this, Datas)
                {
                    IsMulti = true,
                    Limit = Limit,

                };
                // A limit of 1 switches the page to single selection, and the chosen row is
                // wrapped in a one-item list so it passes through the SelectedDatas setter.
                if (page.Limit == 1)
                {
                    page.IsMulti = false;
                    page.Selected += (s, e) =>
                    {
                        SelectedDatas = new List<Dictionary<string, string>>(1) { ((ApiDatas)e).Data };
                    };
                }
                if (!Datas.IsNull())
                {
                    page.Datas = Datas;
                }
                else
                {                    
                    // The control's own API wins, with the field's API as the default; without
                    // either, no page opens.
                    var api = this.GetApi().Default(() => Field.Api);
                    if (api.IsNull()) return;
                    // The same merged form and query data feeds both the script and the API
                    // formatting below.
                    var d = Field.GetFormData(true).Blend(QueryData, BlendMode.CopyByNotNull, true);
                    if (Script.IsNull() == false)
                    {
                        var ret = new MyJavaScript()
                        {
                            Element = this,
                            Data = d,
                            Datas = new()
                        }.Execute(this.Script);
                        // A false result from the script cancels opening the page.
                        if (ret.IsFalse()) return;
                    }
                    page.Api = api.Format(d);
                }
                Navigation.PushAsync(page);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        async System.Threading.Tasks.Task SetDatas()
        {
            // Data is loaded only while _Datas is null, using the control's API with QueryData
            // when one exists and otherwise the field's data source; ChangeBy replaces it later.
            if (_Datas == null)
            {
                _Datas = !this.GetApi().IsNull()
                    ? await this.GetListAsync(QueryData)
                    : (await Field?.DatasAsync)!;
            }
        }
        public async System.Threading.Tasks.Task SetText()
        {

            try
            {
                if (Value.IsNull())
                {
                    Text = string.Empty;
                    return;
                }
                // Example: Value "3,7" and a row with value 7 and display name B add "B" to the
                // list.
                var vs = Value.Split(',').ToList();
                var datas = new List<string>();
                if (SelectedDatas.IsNull() == false)
                {
                    foreach (var d in SelectedDatas)
                    {
                        if (vs.Contains(ValueField.Format(d)))
                        {
                            datas.Add(DisplayField.Format(d));
                        }
                    }
                }
                else
                {
                    await SetDatas();
                    if (Datas != null)
                    {
                        foreach (var d in Datas)
                        {
                            if (vs.Contains(ValueField.Format(d)))
                            {
                                datas.Add(DisplayField.Format(d));
                            }
                        }
                    }                    
                }
                // When no row matches, the raw Value is shown instead of display names.
                Text = datas.Count == 0 ? Value : string.Join(",", datas);
                return;
            }
            catch (Exception ex)
            {
                ex.WriteError();
                // Any failure during lookup clears the text.
                Text = null;
            }
            finally
            {
                // This runs on every path, including the early return for an empty value, so
                // custom content stays bound to this control.
                if (CustomContent is not null) CustomContent.BindingContext = this;
            }
        }

        public override async System.Threading.Tasks.Task ChangeBy()
        {
            // Reloading from the field and then redrawing keeps the display names consistent with
            // the new data.
            Datas = await Field.CreateDatasAsync();
            SetText();
        }

        /// <summary>
        /// The interface property is routed to the base control's enabled state.
        /// </summary>
        bool IControl.IsEnabled { get => base.IsEnabled; set => base.IsEnabled = value; }
    }
}
