/*
 * A WebView that shows either supplied HTML or a base-URL source, and passes messages from page
 * script to one registered callback. Setting Html rescales font sizes from app settings and wraps
 * bare fragments in a minimal UTF-8 document with a viewport meta tag. Setting Value goes through
 * Load, which picks URL mode or HTML mode. Every constructor creates a JavaScriptInterface for
 * this view; InvokeAction forwards data to the action set by RegisterAction until Cleanup clears
 * it.
 */
using ObdeTec.Interface;
using WelretraCommon;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Text.RegularExpressions;

namespace ObdeTec.Controls
{
    public class HybridWebView : WebView, IControl
    {

        public JavaScriptInterface Jsi;

        public static readonly BindableProperty HtmlProperty =
            BindableProperty.Create(nameof(Html), typeof(string), typeof(HybridWebView), null,
                BindingMode.TwoWay, propertyChanged: (b, o, n) => {
                    b.SetProperty(nameof(Html), n);
                });

        private string _Html;
        public string Html
        {
            get { return _Html; }
            set
            {
                // Null or empty input is ignored, and the previous content stays.
                if (value.IsNull())
                {
                    return;
                }
                _Html = value;
                FormatHtml();
                string html;
                // The check is case-sensitive; any occurrence of "<html" counts as a full
                // document, and anything else is wrapped.
                if (_Html.IndexOf("<html") == -1)
                {
                    html = @"<!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8' />
                        <meta name='viewport' content='width=device-width, initial-scale=1.0' />
                    </head>
                    <body>
                       "+_Html+@"
                    </body>
                    </html>
                    ";
                }
                else
                {
                    html = _Html;
                }

                Source = new HtmlWebViewSource { Html = html };
            }
        }

        public bool IsAutoHeight { get; set; }
        public byte[] PostDatas { get; set; }

        #region Uri Binding
        public event EventHandler OnUriChanged;
        public event EventHandler FinishLoaded;
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(HybridWebView), null,
        BindingMode.TwoWay);
        /// <summary>
        /// OnUriChanged is raised only when the CLR setter is used; binding updates that go through
        /// UriProperty directly do not raise it.
        /// </summary>
        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set {
                SetValue(UriProperty, value);
                OnUriChanged?.Invoke(this, null);
            }
        }
        #endregion
        public FieldSettings Field { get; set; }
        private string _Value;

        public string Value
        {
            get => _Value;
            set
            {
                _Value = value;
                Load();
            }
        }
        public void Load()
        {
            // URL mode applies when Value starts with "http" in any letter case, or when
            // Field.Mode is "Url". The base URL then comes from Field.OriginalDefaultValue
            // formatted with the parent page data, not from Value; if that is empty, Source is
            // left unchanged.
            if (Value?.ToLower().StartsWith("http") == true || Field?.Mode == "Url")
            {
                var baseUrl = Field?.OriginalDefaultValue?.Format(AppExtend.ParentContentPageData(this));
                if (!baseUrl.IsNull())
                {
                    Source = new HtmlWebViewSource {
                        BaseUrl = baseUrl
                    };
                }
            }
            else
            {
                Html = Value;
            }
        }
        public HybridWebView()
        {
            Jsi = new JavaScriptInterface(this);
        }
        public HybridWebView(FieldSettings fs):this()
        {
            Field = fs;
            if(fs.Height > 0)
            {
                HeightRequest = fs.Height;
            }

            VerticalOptions = LayoutOptions.FillAndExpand;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            // This overrides the earlier assignment: the final height is fs.Height when positive,
            // otherwise 250.
            HeightRequest = fs.Height > 0 ? fs.Height : 250;
        }



        /// <summary>
        /// Only one callback is held; registering a new one replaces the previous one.
        /// </summary>
        private Action<string> action;
        public void RegisterAction(Action<string> callback)
        {
            action = callback;
        }
        public void Cleanup()
        {
            action = null;
        }

        /// <summary>
        /// Called from JavaScriptInterface Function
        /// </summary>
        /// <param name="data"></param>
        public void InvokeAction(string data)
        {
            // Messages are dropped when no callback is registered or the data is null.
            if (action == null || data == null)
            {
                return;
            }
            action.Invoke(data);
        }

        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }
        public void SetChangeBy(bool enable = true)
        {
        }

        bool IControl.IsEnabled { get => base.IsEnabled; set { base.IsEnabled = value; } }

        public void SetEnabled(bool isEnabled)
        {

        }
        public void SetBindingValue(string field = null)
        {
        }

        private bool? IsUpdatePx;
        private void FormatHtml()
        {
            try
            {
                if(Common.Xaml == null)
                {
                    return;
                }
                // The HtmlUpdatePx setting is read once and then cached for this instance.
                if (IsUpdatePx == null)
                {
                    IsUpdatePx = Common.Xaml.GetSetting("HtmlUpdatePx")?.ToLower() == "true";
                }
                var fontScale = GlobalStyle.FontScale;
                // For example, a FontScale of 1.2 with a UserHtmlFontScale of 1.5 gives 1.8; at a
                // FontScale of 1 or less, HtmlFontScale is used on its own.
                if(fontScale > 1)
                {
                    fontScale *= double.Parse(Common.Xaml.GetSetting("UserHtmlFontScale", "1"));
                }
                else {
                    fontScale = double.Parse(Common.Xaml.GetSetting("HtmlFontScale", "1"));
                }
                // Only the first "html {font-size: N%;" rule is rescaled, e.g. 100% becomes 180%
                // at scale 1.8; a failed match yields an empty string, which the IsNull check
                // skips.
                var oldMatch = Regex.Match(_Html, "html {font-size: [\\d.]*%;");
                if (oldMatch != null)
                {
                    var oldFz = oldMatch.ToString();
                    if (!oldFz.IsNull())
                    {
                        double fontSize = double.Parse(oldFz.Split(':')[1].Split('%')[0]);
                        _Html = _Html.Replace(oldFz, $"html {{font-size: {fontSize * fontScale}%;");
                    }
                }
                if (IsUpdatePx.Value)
                {
                    double htmlMinPx = double.Parse(Common.Xaml.GetSetting("HtmlMinPx", "0"));
                    // Every "font-size:Npx" is scaled and then raised to at least HtmlMinPx. At
                    // scale 1.8, 12px becomes 21.6px; with HtmlMinPx 14, 6px becomes 14px because
                    // 10.8 is below the minimum.
                    _Html = Regex.Replace(_Html, "font-size:[\\d ]*px", m =>
                    {
                        var o = m.ToString();
                        double fontSize = double.Parse(o.Split(':')[1].Split("px")[0]) * fontScale;
                        if (fontSize < htmlMinPx)
                        {
                            fontSize = htmlMinPx;
                        }
                        return $"font-size:{fontSize}px";
                    });
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and whatever rewriting was already done to _Html is
                // kept.
                Common.WriteLine(ex.ToString());
            }
        }

        public void OnFinishLoaded()
        {
            FinishLoaded?.Invoke(this, null);
        }
    }
}
