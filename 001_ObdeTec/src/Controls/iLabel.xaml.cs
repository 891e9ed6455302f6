/*
 * Shows one form field's value as a label: plain text with an optional "Name : " title, a tappable
 * link, or a two-part location that opens a map. Init loads the label view, takes the LabelModel
 * from its resources and applies the field's settings. Values reach the screen through SetText,
 * and each SetText also recomputes the text color from TextColorFormat and ColorValue. Once Format
 * or the API default in OnParentSet has filled the text, IsFormated makes later Value assignments
 * leave the displayed text alone. OnParentSet binds the view to the model and, for API defaults,
 * fetches and formats the text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ZXing.Client.Result;
using System.Reflection.Emit;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class iLabel : IContentView
    {

        /// <summary>
        /// Two-way bindable property whose change callback passes the new value to SetProperty
        /// under the name ColorValue, so bound values reach the ColorValue property below.
        /// </summary>
        public static readonly BindableProperty ColorValueProperty = BindableProperty.Create(
               propertyName: "ColorValue",
               returnType: typeof(string),
               declaringType: typeof(iLabel), defaultValue: null, defaultBindingMode: BindingMode.TwoWay,
               propertyChanged: (b, o, n) => { b.SetProperty("ColorValue", n); });

        /// <summary>
        /// Taken from the view's resources in Init; the property setters below write to it and
        /// raise change notifications so the bound view refreshes.
        /// </summary>
        public LabelModel Model;

        /// <summary>
        /// Set by Format, or by OnParentSet when the API default yields non-null text; from then on
        /// the Value setter stores values without redrawing.
        /// </summary>
        bool IsFormated;

        private string _ColorValue;

        /// <summary>
        /// Built by the Mode setter for Url and LocationMap and filled by SetText; in LocationMap
        /// it holds the part before the first comma and TextSpan2 the part after it.
        /// </summary>
        Span TextSpan;
        Span TextSpan2;



        public override string Value
        {
            get => base.Value;
            set
            {
                // The base value is always stored, even when the display is locked by IsFormated.
                base.Value = value;
                if (IsFormated) return;
                SetText(value);
            }

        }

        public string Icon
        {
            get
            {
                return Field.Icon;
            }
            set
            {
                Field.Icon = value;
                // When a positive Field.Height is set, the icon is drawn as a square of that size.
                if (Field.Icon.IsNotNull())
                {
                    if (Field.Height > 0)
                    {
                        Model.IconHeight = Field.Height;
                        Model.IconWidth = Field.Height;
                    }
                    Model.Icon = Field.Icon;
                    Model.OnPropertyChanged("Icon");
                }
            }
        }

        public Color TextColor
        {
            get
            {
                return Model.TextColor;
            }
            set
            {
                Model.TextColor = value;
                Model.OnPropertyChanged("TextColor");
            }
        }

        public string TextColorFormat { get; set; }


        public string ColorValue
        {
            get
            {
                return _ColorValue;
            }
            set
            {
                // When TextColorFormat is null, the color is applied after a Delay of 100 rather
                // than now, so a TextColorFormat assigned in the meantime is used.
                _ColorValue = value.Value(null);
                if (TextColorFormat.IsNull())
                {
                    WelretraCommon.Essentials.Common.Delay(SetTextColor, 100);
                    return;
                }
                SetTextColor();
            }
        }


        private LabelMode _Mode;

        public LabelMode Mode
        {
            get
            {
                return _Mode;
            }
            set
            {
                // Only Url and LocationMap change the view; other modes just store the value and
                // are read by SetText.
                _Mode = value;

                if (Mode == LabelMode.Url)
                {
                    TextSpan = new Span
                    {
                        TextColor = Color.Blue,
                        TextDecorations = TextDecorations.Underline

                    };
                    TextSpan.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = new Command(() =>
                        {
                            // The link opens the control's Value, not the span text, and the
                            // launch is not awaited.
                            Xamarin.Essentials.Launcher.OpenAsync(Value);
                        })

                    });
                    Model.FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            TextSpan
                        }
                    };

                    // Hides the plain text and shows the formatted-text element that holds the
                    // spans.
                    Model.IsTextVisible = false;
                    Model.IsTextVisible2 = true;

                    Model.OnPropertyChanged(new[] { "IsTextVisible", "IsTextVisible2", "FormattedText" });

                }
                else if (Mode == LabelMode.LocationMap)
                {
                    TextSpan = new Span
                    {
                        TextColor = Color.Blue,
                        TextDecorations = TextDecorations.Underline

                    };
                    TextSpan2 = new Span
                    {
                        TextColor = Color.Blue,
                        TextDecorations = TextDecorations.Underline

                    };
                    Model.FormattedText = new FormattedString
                    {
                        Spans =
                        {
                            TextSpan,
                            new Span {
                                Text =" , "
                            },
                            TextSpan2
                        }
                    };
                    Model.IsTextVisible = false;
                    Model.IsTextVisible2 = true;

                    Model.OnPropertyChanged(new[] { "IsTextVisible", "IsTextVisible2", "FormattedText" });

                    this.Clicked(() =>
                    {
                        // For example "25.03" and "121.56" give "25.03,121.56"; two empty spans
                        // give "," with length 1, so the length test skips the map.
                        var url = TextSpan.Text + "," + TextSpan2.Text;
                        if (url.Length > 3)
                        {
                            UrlButton.ShowUrlCurrent("https://www.google.com/maps?q=" + url, "地圖");
                        }
                    });

                    // With no format configured, a default template naming latitude and longitude
                    // is set, so Format produces comma-separated text that SetText can split.
                    if (Field != null && Field.Format.IsNull())
                    {
                        Field.Format = "@@latitude#r@@,@@longitude#r@@";
                    }
                }
            }
        }



        public string Title
        {
            get
            {
                return Model.Title;
            }
            set
            {
                Model.SetProperty("Title", value);
            }
        }

        public string Text
        {
            get
            {
                return Model.Text;
            }
            set
            {
                Model.SetProperty("Text", value);
            }
        }




        public iLabel()
        {
            Init();
        }

        public iLabel(FieldSettings fs) : base(fs)
        {
            Init();
        }


        void Init()
        {
            // An external "Label" view takes precedence; the compiled XAML is used only when none
            // is found.
            if (!LoadXaml())
            {
                InitializeComponent();
            }
            Model = Resources["Model"] as LabelModel;


            if (Field == null)
            {
                // Without settings, a field is created in NoTag mode that points back to this
                // control.
                Field = A.Common.CreateField();
                Field.Mode = "NoTag";
                Field.Control = this;
            }
            else
            {
                TextColorFormat = Field.ColorFormat;
                // A field named "Speed" gives the title "Speed : "; with no name the title is
                // null.
                Model.Title = Field.Name.IsNull() ? null : Field.Name + " : ";
                SetText();
                // Color index 1 is preferred; index 0 is used only when 1 is unavailable.
                if (Field.TryGetColor(1, out Color c1))
                {
                    TextColor = c1;
                }
                else if (Field.TryGetColor(0, out Color c2))
                {
                    TextColor = c2;
                }

                if (Field.FontSize > 0)
                {
                    Model.FontSize = Field.FontSize;
                }
                Icon = Field.Icon;
                if (Field.Margin != null)
                {
                    base.Margin = Field.Margin.Value;
                }

                // Only strings that parse as a LabelMode are applied, which runs the Mode setter's
                // span setup.
                if (Field.Mode.IsNotNull() && Enum.TryParse(Field.Mode, out LabelMode m))
                {
                    Mode = m;
                }

            }


        }


        private void SetText(string text = "")
        {
            try
            {
                // JSON input is reduced to the member named by Field.DisplayField before display.
                if (text.IsJson())
                {
                    text = text.Name(Field.DisplayField);
                }

                if (Mode == LabelMode.NoTag)
                {
                    Model.Title = null;
                    Model.Text = text;
                }
                else if (Mode == LabelMode.OnlyTag)
                {
                    Model.Title = null;
                    Model.Text = Field.Name;
                }
                else if (Mode == LabelMode.Url)
                {
                    if (TextSpan != null)
                        TextSpan.Text = text;
                }

                else if (Mode == LabelMode.LocationMap)
                {
                    // "25.03,121.56" splits into "25.03" and "121.56"; parts past the second are
                    // ignored, and input with no comma leaves both spans unchanged.
                    string[] txt = text?.Split(',');
                    if (txt != null && txt.Length > 1)
                    {
                        TextSpan.Text = txt[0];
                        TextSpan2.Text = txt[1];
                    }
                }
                else
                {
                    Model.Text = text;
                }

                SetTextColor();
                Model.OnPropertyChanged("Text");

            }
            catch (Exception ex)
            {
                // Any failure while setting text is logged and the label keeps its previous
                // content.
                ex.WriteError();
            }
        }



        /// <summary>
        /// Returns false without touching the text when the field has no FormatParse. Otherwise it
        /// collects the page's form data (unless given), blends in page settings data, formats on a
        /// background task, shows the result and locks the display.
        /// </summary>
        public async Task<bool> Format(Dictionary<string, string> data = null)
        {
            string f = Field?.FormatParse;
            if (f.IsNull()) return false;
            if (data == null)
            {
                data = Field.Parent?.GetFormDatas(Field.PageID, true);
            }
            data = data.Blend(Field.Parent?.PageSettings?.Get2(Field.PageID)?.Data);

            string t = null;
            await Common.TaskRun(() =>
            {
                t = AppExtend.FormatValue(f, data, Field.PageID, Field.Parent);
            });
            SetText(t);
            IsFormated = true;

            return true;
        }

        public void SetTextColor()
        {
            try
            {
                // A null result from GetColorFormatValue leaves the current color; any exception
                // is ignored, so a bad format never changes the color.
                var c = FieldSettings.GetColorFormatValue(TextColorFormat, ColorValue, 0);
                if (c != null)
                {
                    TextColor = (Color)c;
                }
            }
            catch
            {
            }
        }

        private bool LoadXaml()
        {
            // Returns false when no external view exists, so Init falls back to
            // InitializeComponent.
            View c = Common.ControlXaml.XamlView("Label");
            if (c == null) return false;
            Content = c;
            return true;
        }


        protected async override void OnParentSet()
        {
            base.OnParentSet();


            // Binding is set here, once the control has a parent, so the view reads from the model
            // filled in Init.
            Content.BindingContext = Model;

            if (Field != null && Model.Text.IsNull() && Field.DefaultType == DefaultType.Api)
            {
                try
                {
                    // OriginalDefaultValue is read as "url|template"; with fewer than two parts
                    // nothing is fetched.
                    var sp = (Field.OriginalDefaultValue ?? string.Empty).Split('|');
                    if (sp == null || sp.Length < 2)
                        return;
                    var u = sp[0];
                    // The URL is filled with the parent page's data before the request.
                    var d = await A.Request.GetDataAsync(u.Format(this.ParentContentPageData()));
                    if (d.IsNull())
                        return;
                    var f = sp[1];
                    var t = f.Format(d);
                    // If the template has no placeholders, formatting returns it unchanged and it
                    // is used as a key instead: "name" becomes d.Get("name").
                    if (f == t)
                    {
                        t = d.Get(f);
                    }
                    Model.Text = t;
                    Model.OnPropertyChanged("Text");
                    if (t.IsNotNull())
                    {
                        IsFormated = true;
                    }
                }
                catch (Exception ex)
                {
                    // This handler is async void, so failures are caught and logged here rather
                    // than reaching a caller.
                    ex.WriteError();
                }
            }
        }
    }

}
