/*
 * A rounded, shadowless frame around a single label that shows a converted text value and colors
 * itself from several sources. Text keeps the raw value in _OrgText and displays
 * ControlCommon.ConvertValue(value, Convert), so assigning Convert re-renders the same raw text.
 * Colors come from ColorValue through the BackgroundColorFormat/TextColorFormat maps, from page
 * resources or Field settings when the control is parented, and from Field.ColorFormat keyed by
 * Text through SetDataValue. Each bindable property forwards changes to its CLR property via
 * SetProperty, so bound values take the same path as direct assignments.
 */
using Newtonsoft.Json;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class FrameLabel : FrameControl, IDataValue, IData
    {
        public static readonly BindableProperty TextProperty =
           BindableProperty.Create(nameof(Text), typeof(string), typeof(FrameLabel), null,
               BindingMode.TwoWay, propertyChanged: (b, o, n) => {
                   b.SetProperty(nameof(Text), n);
               });
        /// <summary>
        /// Raw, unconverted text, kept so a later Convert change can be applied to the original
        /// value rather than to already converted output.
        /// </summary>
        private string _OrgText;

        public string Text
        {
            // Returns the displayed, converted value, not the value that was assigned.
            get { return _Label.Value; }
            set {
                _OrgText = value;
                _Label.Value = ControlCommon.ConvertValue(value, Convert);
                // Visibility is re-evaluated only when Text is assigned, so setting
                // IsTextEmptyHide afterwards has no effect until the next Text assignment.
                if (IsTextEmptyHide) {
                    IsVisible = !_Label.Value.IsNull();
                }
            }
        }
        public override string Convert
        {
            get { return base.Convert; }
            set {
                // The base value must be stored first, because re-assigning Text reads Convert to
                // do the conversion.
                base.Convert = value;
                Text = _OrgText;
            }
        }
        public bool IsTextEmptyHide { get; set; }
        /// <summary>
        /// Unlike Text, this writes straight to the label, skipping conversion, _OrgText and the
        /// empty-hide check.
        /// </summary>
        public override string Value
        {
            get { return _Label.Value; }
            set { _Label.Value = value; }
        }

        public TextAlignment HorizontalTextAlignment
        {
            get { return _Label.HorizontalTextAlignment; }
            set { _Label.HorizontalTextAlignment = value; }
        }
        public TextAlignment VerticalTextAlignment
        {
            get { return _Label.VerticalTextAlignment; }
            set { _Label.VerticalTextAlignment = value; }
        }
        
        public double FontSize
        {
            get { return _Label.FontSize; }
            set { _Label.FontSize = value; }
        }
        public Color TextColor
        {
            get { return _Label.TextColor; }
            set { _Label.TextColor = value; }
        }

        /// <summary>
        /// Default label; the FieldSettings constructor replaces it before Init places it into
        /// Content.
        /// </summary>
        private MyLabel _Label = new MyLabel {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        public string FieldName { get; set; }
        //背景::{green:lightgreen,red:pink}
        public string BackgroundColorFormat { get; set; }
        //文字::{green:white,red:red}
        public string TextColorFormat { get; set; }

        public static readonly BindableProperty ColorValueProperty =
            BindableProperty.Create(nameof(ColorValue), typeof(string), typeof(FrameLabel), null,
                BindingMode.TwoWay, propertyChanged: (b, o, n) => {
                    b.SetProperty(nameof(ColorValue), n);
                });
        private string _ColorValue;
        public string ColorValue
        {
            set
            {
                _ColorValue = value.Value();
                void setColor() {
                    try
                    {
                        if (!BackgroundColorFormat.IsNull())
                        {
                            // The format text is wrapped in braces, parsed into a dictionary and
                            // looked up with the current ColorValue; a missing key leaves the
                            // color unchanged.
                            var bcs = ("{" + BackgroundColorFormat + "}").ToDictionary();
                            var bcv = bcs.Get(ColorValue);
                            if (!bcv.IsNull())
                            {
                                BackgroundColor = Color.FromHex(bcv);
                            }
                        }
                        if (!TextColorFormat.IsNull())
                        {
                            var bcs = ("{" + TextColorFormat + "}").ToDictionary();
                            var bcv = bcs.Get(ColorValue);
                            if (!bcv.IsNull())
                            {
                                TextColor = Color.FromHex(bcv);
                            }
                        }
                    }
                    catch { }
                }
                
                // Without a background format, setColor is deferred through Common.Delay(…, 100);
                // with one, it runs at once.
                if (BackgroundColorFormat.IsNull())
                {
                    Common.Delay(setColor, 100);
                }
                else
                {
                    setColor();
                }
            }
            get
            {
                return _ColorValue;
            }
        }
        public int MaxLength
        {
            set { _Label.MaxLength = value;  }
            get { return _Label.MaxLength; }
        }

        public FormattedString FormattedString {
            get { return _Label.FormattedText; }
            set { _Label.FormattedText = value; }
        }

        #region Data
        public static readonly BindableProperty DataProperty =
            BindableProperty.Create(nameof(Data), typeof(Dictionary<string, string>), typeof(FrameLabel), null,
                BindingMode.TwoWay, propertyChanged: (b, o, n) => {
                    b.SetProperty(nameof(Data), n);
                });
        private Dictionary<string, string> _Data;
        public Dictionary<string, string> Data
        {
            get { return _Data; }
            set {
                _Data = value;
                SetDataValue();
            }
        }
        public string Format { get; set; }
        #endregion

        public string JavaScript { get; set; }

        /// <summary>
        /// Only assigning true does anything: it binds DataProperty through BindingDataValue.
        /// Assigning false is ignored, and there is no getter.
        /// </summary>
        public bool IsBindData {
            set {
                if (value)
                {
                    this.BindingDataValue(DataProperty, null);
                }
            }
        }
        
        public FrameLabel() {
            Init();
        }
        /// <summary>
        /// The field's label is built before Init, so MaxLength and Init act on the new label and
        /// not on the default one.
        /// </summary>
        public FrameLabel(FieldSettings fs) {
            Field = fs;
            _Label = new MyLabel(fs) {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            MaxLength = fs.MaxLength;
            Init();
        }
        /// <summary>
        /// Sets the defaults that both constructors share; colors applied later by OnParentSet or
        /// SetDataValue override the main-color background and the white text.
        /// </summary>
        private void Init() {
            HasShadow = false;

            Padding = new Thickness(5, 2);
            CornerRadius = 10;
            Content = _Label;
            BackgroundColor = GlobalStyle.MainColor;
            TextColor = Color.White;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            try
            {
                // Page-resource coloring is used only when FieldName and Value are both non-empty.
                // For FieldName "Status" it reads the resource "StatusColor", which must be a
                // Dictionary<string, Color>; a Color.Default lookup result keeps the current
                // background. In every other case the Field settings are used instead.
                if (!FieldName.IsNull() && !Value.IsNull() && Common.PageInfo.CurrentPage.Resources.TryGetValue(FieldName + "Color", out object fieldValues)
                    && fieldValues is Dictionary<string, Color> fcs) {
                    var color = fcs.Get2(Value);
                    if (color != Color.Default)
                    {
                        BackgroundColor = color;
                    }
                }
                else if(Field != null)
                {
                    var textColor = Field.GetColor(FieldSettings.ColorIndex.TextColor);
                    var bgColor = Field.GetColor(FieldSettings.ColorIndex.BackgroundColor);
                    if (textColor.HasValue)
                    {
                        TextColor = textColor.Value;
                    }
                    if (bgColor.HasValue)
                    {
                        BackgroundColor = bgColor.Value;
                    }
                    //Color转换
                    if (Field.ColorFormat != null)
                    {
                        // Applied after the Field background color, so a BackgroundColor key in
                        // ColorFormat overrides it.
                        var colorValues = Field.ColorFormat.ToDictionary();
                        if (colorValues.ContainsKey("BackgroundColor"))
                        {
                            BackgroundColor = Color.FromHex(colorValues["BackgroundColor"]);
                        }
                    }
                }
            }
            catch(Exception ex) {
                // Errors are logged and not rethrown, so a bad resource or color string does not
                // break parenting.
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Hands the extension SetDataValue a callback together with the "Text" key. When the
        /// callback runs, it looks up text and background colors in Field.ColorFormat using the
        /// current Text; it does nothing without a Field or with empty text.
        /// </summary>
        public void SetDataValue()
        {
            this.SetDataValue(() => {
                if (Field != null && !Text.IsNull())
                {
                    var txtColor = FieldSettings.GetColorFormatValue(Field.ColorFormat, Text, FieldSettings.ColorIndex.TextColor);
                    if (txtColor.HasValue)
                    {
                        TextColor = txtColor.Value;
                    }
                    var bgColor = FieldSettings.GetColorFormatValue(Field.ColorFormat, Text, FieldSettings.ColorIndex.BackgroundColor);
                    if(bgColor.HasValue)
                    {
                        BackgroundColor = bgColor.Value;
                    }
                }
            }, "Text");
        }
    }
}
