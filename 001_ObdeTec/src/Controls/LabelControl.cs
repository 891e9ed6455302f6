/*
 * A read-only label that works out the string it shows from one of several sources and writes it
 * to the underlying Label. SetText is the hub. Changes to Value, to Texts (when the list is
 * non-empty) and to QueryData all call it, and so does a default value loaded from Field;
 * OnParentSet also calls it once when IsAutoLoad is true. It tries Source, then the control's own
 * Api, then Texts, then Format, and finally Value, and then applies Convert, Placeholder, the
 * Separator cleanup, MaxLength, StringFormat and Title. Text colour is set separately, from Field
 * styling, from TextColorFormat with ColorValue or Value, and from a page resource keyed by
 * FieldName.
 */
using Acr.UserDialogs;
using WelretraCommon;
using ObdeTec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Xml.Linq;
using System.Web;
using ObdeTec;
using System.Net.Http;

namespace ObdeTec.Controls
{
    public class LabelControl : Label, IDataValue, IApiSetting, ICustomView, IControl, IControlMap
    {
        #region 属性

        /// <summary>
        /// Only a change to a non-empty list calls SetText (see BindablePropertyChanged); assigning
        /// an empty list leaves the shown text as it was.
        /// </summary>
        public static readonly BindableProperty TextsProperty =
                  BindableProperty.Create("Texts",
                                            typeof(List<string>),
                                            typeof(LabelControl),
                                            new List<string>(),
                                            BindingMode.TwoWay,
                                            propertyChanged: BindablePropertyChanged);

        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(LabelControl));


        public static readonly BindableProperty TextProperty = Common.BindableProperty("Text", typeof(string), typeof(LabelControl));


        public static readonly BindableProperty FormatProperty = Common.BindableProperty("Format", typeof(string), typeof(LabelControl));

        public static readonly BindableProperty ModelProperty = Common.BindableProperty("Model", typeof(IModel), typeof(LabelControl));


        public static readonly BindableProperty ColorValueProperty = Common.BindableProperty("ColorValue", typeof(string), typeof(LabelControl));


        public static readonly BindableProperty QueryDataProperty = Common.BindableProperty("QueryData", typeof(Dictionary<string, string>), typeof(LabelControl));

        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(LabelControl));

        /// <summary>
        /// Name of a conversion passed to ControlCommon.ConvertValue in SetText; null or empty
        /// skips conversion.
        /// </summary>
        public string Convert { get; set; }

        /// <summary>
        /// Used twice in SetText: as the join string for Texts (defaulting to "/" when unset), and,
        /// only when set, to split the final text and drop empty pieces.
        /// </summary>
        public string Separator { get; set; }

        public string StringFormat { get; set; }

        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Equal values return early, so re-assigning the same string does not refetch or
                // redraw.
                if (Value == value)
                {
                    return;
                }
                var oldValue = _Value;
                _Value = value;
                // A serialized list replaces Texts. Moving from a list value to a plain one clears
                // Texts; otherwise the Texts branch of SetText would still outrank Value.
                if (value.IsList())
                {
                    Texts = value.DeserializeObject<List<string>>();
                }
                else if (oldValue.IsList())
                {
                    Texts = new List<string>();
                }
                // SetText is not awaited, so the setter returns before any data is fetched.
                SetText();

            }
        }

        /// <summary>
        /// Reads and writes Value rather than the displayed Label text; the shown string is written
        /// to base.Text only by SetText and the Format setter.
        /// </summary>
        public string Text
        {
            get
            {
                return Value;
            }
            set
            {
                Value = value;
            }
        }

        public string Title { get; set; }

        public string FieldName { get; set; }

        public string JavaScript { get; set; }

        public string ControlName { get; set; }

        public ApiDataSource Source { get; set; }

        public string Format
        {
            get
            {
                return _Format;
            }
            set
            {
                _Format = value;
                // Resolves the template at once against Data, or against the parent page's data
                // when Data is null. base.Text changes only when something was substituted, so an
                // unresolved template or a null Format leaves the label untouched.
                var text = value == null ? null : value.SignParse(false).Format(Data ?? this.ParentContentPageData());
                if (text != value)
                {
                    base.Text = text;
                }
            }
        }

        public string Placeholder { get; set; }

        public string TextColorFormat { get; set; }

        public string ColorValue
        {
            get
            {
                return _ColorValue;
            }
            set
            {
                _ColorValue = value.Value(null);
                SetTextColor();
            }
        }
        /// <summary>
        /// Write-only switch: true binds DataProperty and turns off IsAutoLoad, so OnParentSet no
        /// longer calls SetText; false does nothing.
        /// </summary>
        public bool IsBindData
        {
            set
            {
                if (value)
                {
                    this.BindingDataValue(DataProperty, null);
                    IsAutoLoad = false;
                }
            }
        }
        /// <summary>
        /// When true, the label is hidden as soon as it gets a parent and shown again only when
        /// SetText produces non-null text or a fetch returns data.
        /// </summary>
        public bool IsNullHide { get; set; }
        /// <summary>
        /// 设置文字颜色
        /// 按 TextColorFormat 取颜色,如果没有取到则保持原颜色,不会报异常
        /// </summary>
        public async void SetTextColor()
        {
            // With no format yet, it waits 100 ms once and then reads TextColorFormat again, so a
            // format assigned shortly after ColorValue is still used.
            if (TextColorFormat.IsNull())
            {
                await Task.Delay(100);
            }
            var format = TextColorFormat;
            // "code" is a keyword that takes the format from the CodeDefaultColor element of
            // Common.ControlXaml; any missing step along the way yields null.
            if (format == "code")
            {
                format = Common.ControlXaml?.Root?.Element("CodeDefaultColor")?.Value;
            }
            try
            {
                var c = FieldSettings.GetColorFormatValue(format, ColorValue);
                if (c != null)
                    base.TextColor = c.Value;
            }
            catch
            {
            }
        }

        public FieldSettings Field
        {
            get
            {
                return _Field;
            }
            set
            {
                // Going through this setter runs LoadField, which may also load a default value;
                // the FieldSettings constructor writes _Field directly and only applies styling.
                _Field = value;
                LoadField();
            }
        }

        public IModel Model { get; set; }

        public LabelMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                _Mode = value;
                // Only Url builds the span: blue, underlined, and opening Value with Launcher on
                // tap. Any mode other than Normal keeps an existing span, and SetText then writes
                // into it instead of base.Text.
                if (value == LabelMode.Url)
                {
                    LabelSpan = new Span
                    {
                        TextColor = Color.Blue,
                        TextDecorations = TextDecorations.Underline,
                        GestureRecognizers =
                        {
                            new TapGestureRecognizer
                            {
                                // Value is read when tapped, so later changes to it are followed.
                                Command = new Command(()=>Launcher.OpenAsync(Value))
                            }
                        }
                    };
                    FormattedText = new FormattedString
                    {
                        Spans = { LabelSpan }
                    };
                }
            }
        }

        public Dictionary<string, string> QueryData
        {
            get
            {
                return _QueryData;
            }
            set
            {
                // Null and dictionaries equal to the current one are ignored, so QueryData cannot
                // be cleared back to null; any real change refetches through SetText.
                if (value.IsNull() || QueryData.DictionaryEquals(value))
                    return;
                _QueryData = value;
                SetText();
            }
        }

        public bool IsAutoLoad { get; set; } = true;
        /// <summary>
        /// -1 and any value up to 0 mean no truncation; SetText cuts only when MaxLength &gt; 0.
        /// </summary>
        public int MaxLength { get; set; } = -1;

        public Dictionary<string, string> Data
        {
            get
            {
                return _Data;
            }
            set
            {
                // As with QueryData, null and equal dictionaries are ignored; a real change runs
                // SetDataValue, not SetText.
                if (value.IsNull() || Data.DictionaryEquals(value))
                    return;
                _Data = value;
                SetDataValue();
            }
        }


        #endregion

        #region  成员

        private string _Format;
        private string _ColorValue;
        private string _Value;
        private FieldSettings _Field;
        private Span LabelSpan;
        private LabelMode _Mode = LabelMode.Normal;
        private Dictionary<string, string> _QueryData;
        private Dictionary<string, string> _Data;

        #endregion

        #region 构造

        /// <summary>
        /// Shared change callback for TextsProperty; null or empty lists are ignored.
        /// </summary>
        static void BindablePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var list = newValue as List<string>;
            if (list != null && list.Count > 0)
            {
                var control = bindable as LabelControl;
                if (control != null)
                {
                    control.SetText();
                }
            }
        }
        public virtual ControlActionList Actions { get; set; } = new ControlActionList();

        public LabelControl()
        {
            Init();
        }

        public LabelControl(FieldSettings fs)
        {
            Init();
            // Stored without running LoadField, so no default value is loaded here; only colour,
            // font size and TextColorFormat are applied.
            _Field = fs;
            SetFieldStyle();
        }

        #endregion

        #region 方法
        /// <summary>
        /// async void: callers cannot await the default value, which arrives later through the
        /// Value setter and so triggers SetText.
        /// </summary>
        private async void LoadField()
        {
            if (Field == null)
                return;

            SetFieldStyle();
            if (Field.DefaultType != DefaultType.None)
            {
                Value = await Field.GetDefaultValueAsync();
            }
        }
        private void SetFieldStyle()
        {
            if (Field == null)
                return;
            // The field's colour at index 1 wins; failing that, the literal "main" (any case)
            // picks GlobalStyle.MainColor; otherwise the current colour stays.
            Color? color = Field.GetColor(1);
            if (color != null)
            {
                TextColor = color.Value;
            }
            else if (Field.Colors.Get(1)?.ToLower() == "main")
            {
                TextColor = GlobalStyle.MainColor;
            }
            if (Field.FontSize > 0)
            {
                FontSize = Field.FontSize;
            }
            // Stored for SetTextColor and SetDataValue, not applied here.
            TextColorFormat = Field.ColorFormat;

        }
        private void Init()
        {
            // An empty list does not trigger SetText through BindablePropertyChanged.
            Texts = new List<string>();
            FontSize = GlobalStyle.FontSize;
            TextColor = GlobalStyle.LabelColor;
        }

        public List<string> Texts
        {
            get
            {
                return GetValue(TextsProperty) as List<string>;
            }
            set
            {
                SetValue(TextsProperty, value);
            }
        }

        /// <summary>
        /// Errors anywhere below are logged by the catch and leave the displayed text unchanged.
        /// </summary>
        public async Task SetText()
        {
            try
            {
                string text = string.Empty;
                if (Source != null)
                {
                    // QueryData, when set, replaces the page data as the query parameters.
                    var dic = QueryData ?? this.ParentContentPageData();
                    var data = await Source.GetDataAsync(dic);
                    // Only reveals the label here; hiding for empty results happens later, from
                    // the final text.
                    if (IsNullHide && !data.IsNull())
                    {
                        this.IsVisible = true;
                    }
                    data = data.Blend(Data, BlendMode.NullFill, true);
                    if (!data.IsNull())
                    {
                        // The result is Source.Title followed by the field value, or by Message
                        // formatted against the data when the value is empty. No data leaves text
                        // empty, so Placeholder may be shown.
                        text = Source.Title ?? string.Empty;
                        string kvalue;
                        if (Source.Sign.IsNull())
                        {
                            kvalue = data.GetValue(Source.Field);
                        }
                        else
                        {
                            // With a Sign, the field is read through a template; for Field "Price"
                            // and Sign "N2" the template is "@@Price#N2@@".
                            kvalue = $"@@{Source.Field}#{Source.Sign}@@".Format(data);
                        }
                        if (!kvalue.IsNull())
                        {
                            text += kvalue;
                        }
                        else if (!Source.Message.IsNull())
                        {
                            text += Source.Message.Format(data);
                        }
                        this.SetControlData(data);
                    }
                }
                else if (!this.IsApiNull())
                {
                    // Uses the control's own Api: it queries with QueryData, else Data; the result
                    // is filled from Data first and then QueryData, and Format renders it. A null
                    // Format gives null text.
                    var data = await this.GetDataAsync(QueryData ?? Data);
                    if (IsNullHide && !data.IsNull())
                    {
                        this.IsVisible = true;
                    }
                    data = data.Blend(Data, BlendMode.NullFill, true).Blend(QueryData, BlendMode.NullFill, true);
                    text = Format?.SignParse(false).Format(data);
                    this.SetControlData(data);
                }
                else if (Texts?.Count > 0)
                {
                    // Null entries are dropped before joining. With Texts ["A", "B"] and no
                    // Separator, the joined template is "A/B", which is then resolved against the
                    // binding context's model data or the page data.
                    var separator = Separator.Default("/");
                    Texts.Each(r =>
                    {
                        if (r.IsNull())
                        {
                            Texts.Remove(r);
                        }
                    });
                    var data = (this.GetBindingContext() as IModel)?.Data ?? this.ParentContentPageData();
                    text = string.Join(separator, Texts).SignParse(false).Format(data);
                }
                else if (!Format.IsNull())
                {
                    // The data source is Model first, then Data, then the BindingContext's data.
                    var data = Model?.Data ?? Data ?? (BindingContext as IData)?.Data;
                    var f = Format.SignParse(false);
                    text = f.Format(data);
                    // An unchanged template means nothing was substituted, so text becomes null
                    // and Placeholder or IsNullHide can apply.
                    if (text == f)
                        text = null;
                }
                else
                {
                    text = Value;
                }
                if (!Convert.IsNull())
                {
                    text = ControlCommon.ConvertValue(text, Convert);
                }
                // Placeholder is used as it is: the Separator cleanup, MaxLength, StringFormat and
                // Title below run only on real text.
                if (text.IsNull())
                {
                    if (!Placeholder.IsNull())
                    {
                        text = Placeholder;
                    }
                }
                else
                {
                    if (!Separator.IsNull())
                    {
                        var sp = text.Split(Separator).ToList();
                        sp.Each(s =>
                        {
                            if (s.IsNull())
                            {
                                sp.Remove(s);
                            }
                        });
                        text = String.Join(Separator, sp);
                    }
                    // MaxLength 5 turns "abcdefgh" into "abcde". The cut happens before
                    // StringFormat and Title are added, so the final string can be longer.
                    if (MaxLength > 0 && text.Length > MaxLength)
                    {
                        text = text.Substring(0, MaxLength);
                    }
                    var format = this.StringFormat;
                    if (!format.IsNull())
                    {
                        // A bare spec is wrapped, so "0:N2" becomes "{0:N2}". In Number mode the
                        // text is parsed as a double first; "1234.5" then renders as "1,234.50"
                        // under an en-US culture, and non-numeric text throws into the catch
                        // below.
                        if (!format.StartsWith("{"))
                            format = "{" + format + "}";
                        text = String.Format(format, Mode == LabelMode.Number ? (object)double.Parse(text) : text);
                    }
                    // Title is prefixed last, after truncation and formatting.
                    if (!Title.IsNull())
                    {
                        text = Title + text;
                    }
                }
                // Placeholder text also counts as non-null here and keeps the label visible.
                if (IsNullHide)
                {
                    IsVisible = !text.IsNull();
                }
                // The Label update goes through Common.MainInvoke, since this code can resume
                // after the awaits above.
                Common.MainInvoke(() =>
                {
                    if (Mode == LabelMode.Normal || LabelSpan == null)
                    {
                        base.Text = text;
                    }
                    else
                    {
                        base.Text = null;
                        LabelSpan.Text = text;
                    }
                }, "SetText");
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// Runs the shared SetDataValue extension with a callback that, when Value is set,
        /// recolours the text from TextColorFormat and Value; a null colour keeps the current one.
        /// </summary>
        public void SetDataValue()
        {
            this.SetDataValue(() =>
            {
                if (!Value.IsNull())
                {
                    var c = FieldSettings.GetColorFormatValue(TextColorFormat, Value);
                    if (c != null)
                        base.TextColor = c.Value;
                }
            });
        }

        #endregion

        /// <summary>
        /// On attachment it applies the custom view, pre-hides the label for IsNullHide, starts
        /// SetText without awaiting when IsAutoLoad is true, colours the text from a page resource,
        /// and then runs Actions.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();
            if (IsNullHide)
                IsVisible = false;
            if (IsAutoLoad)
                SetText();
            if (!FieldName.IsNull() && !Value.IsNull())
            {
                object r;
                // Looks for a Dictionary<string, Color> resource named after the field; FieldName
                // "Status" looks up "StatusColor". The entry for the current Value is used unless
                // it is Color.Default.
                if (Common.PageInfo.CurrentPage.Resources.TryGetValue(FieldName + "Color", out r))
                {
                    var c = r as Dictionary<string, Color>;
                    if (c != null)
                    {
                        var color = c.Get2(Value);
                        if (color != Color.Default)
                        {
                            TextColor = color;
                        }
                    }
                }
            }
            RunActions();
        }

        public virtual void RunActions(params object[] parameters)
        {
            Actions.RunActions(this, parameters);
        }


        public string Api { get; set; }

        public ApiBuilder ApiBuilder { get; set; }

        /// <summary>
        /// ChangeBy, SetChangeBy, SetBindingValue and SetEnabled do nothing in this control.
        /// </summary>
        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        public void SetChangeBy(bool enable = true)
        {

        }

        public void SetBindingValue(string field = null)
        {

        }


        /// <summary>
        /// The explicit IControl.IsEnabled maps straight to the Label's IsEnabled.
        /// </summary>
        bool IControl.IsEnabled { get => base.IsEnabled; set => base.IsEnabled = value; }

        public ControlMapList Maps { get; } = new ControlMapList();

        public void SetEnabled(bool isEnabled)
        {

        }
    }
}
