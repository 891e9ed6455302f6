/*
 * Turns a barcode scan, or text typed into the entry, into field data and related page or form
 * actions. A scan starts from the scan icon, or in "Button" format from a custom view or icon
 * button, and goes through ScanExtend.Scan. Its callback shows the code, and Run then handles it
 * according to Field.Mode: adding a repeat page, filling the parent form, or just loading Data
 * through GetData. Next, the optional Format rewrites the displayed text, change-by data and
 * Changed triggers run, and Scaned fires. Code holds the last scanned or looked-up value, which
 * lets unfocusing tell typed input from a completed scan.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing;

namespace ObdeTec.Controls
{
    public class ScanEntry : IconEntry, IScan, IApiSetting
    {
        private string _Value;

        /// <summary>
        /// The setter only stores the value: typed text reaches it through TextChanged, while scans
        /// and API lookups assign it directly.
        /// </summary>
        public override string Value
        {
            get => _Value; set
            {
                _Value = value;
            }
        }

        public string Api { get; set; }

        public ApiBuilder ApiBuilder { get; set; }

        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();

        public event EventHandler<string> Scaned;

        public ScanEntry()
        {
            Init();
        }

        /// <summary>
        /// In "Button" format the entry's content is replaced by the field's own XAML view or, if
        /// that is null, by an icon button sized from the field's Height, Width and Margin. Either
        /// one routes clicks to the scan handler. Any other non-empty format is kept so that
        /// scanned data can be formatted into the display text.
        /// </summary>
        public ScanEntry(FieldSettings fs) : base(fs)
        {
            Init();
            if (Field.Format == "Button")
            {
                var v = Field.XamlView();
                if (v != null)
                {
                    Content = v;
                    v.Clicked(() =>
                    {
                        ScanEntry_Clicked(null, null);
                    });
                }
                else
                {
                    var btn = new IconButton { Source = "icon_scan", Text = Field.Name };
                    btn.Clicked += ScanEntry_Clicked;
                    if (Field.Height > 0)
                    {
                        btn.HeightRequest = Field.Height;
                    }
                    if (Field.Width > 0)
                    {
                        btn.WidthRequest = Field.Width;
                    }
                    if (Field.Margin.HasValue)
                    {
                        btn.Margin = Field.Margin.Value;
                    }
                    Content = btn;
                }
                HideTitleWhenLaidOut();
            }
            else
            {
                if (!WelretraCommon.Extend.IsNull(Field.Format))
                {
                    Format = Field.Format;
                }
            }
        }

        List<ScanItem> scanItems = new List<ScanItem>();
        public List<ScanItem> ScanItems => scanItems;

        /// <summary>
        /// Called by both constructors, so the icon click and the inner entry's events are wired
        /// the same way for every instance.
        /// </summary>
        void Init()
        {
            AllowFocusedClick = false;
            Source = "icon_scan2";
            Clicked += ScanEntry_Clicked;
            TextEntry.TextChanged += TextEntry_TextChanged;
            TextEntry.Unfocused += TextEntry_Unfocused;
        }

        private void TextEntry_Unfocused(object sender, FocusEventArgs e)
        {
            // Scaned is raised only when the value differs from Code. Leaving the entry right
            // after a scan or lookup, where Value equals Code, does not raise it a second time.
            if (!WelretraCommon.Extend.IsNull(Value) && Value != Code)
            {
                Scaned?.Invoke(this, Value);
            }
        }

        private void TextEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            Value = TextEntry.Text;
        }

        void ScanEntry_Clicked(object sender, EventArgs e)
        {
            // Code and Value are set to the raw result before Run, but a numeric API hit inside
            // GetData replaces Text, Value and Code. Format is applied only when Data is
            // non-empty, and Scaned always receives the raw result r.
            ScanExtend.Scan(this, async (r) =>
            {
                Code = r;
                Value = Text = r;
                await Run(r);
                if (!WelretraCommon.Extend.IsNull(Format) && !Data.IsNull())
                {
                    Text = StringFormat.Format(Format, Data);
                }
                if (Field != null)
                {
                    if (IsChangeBy)
                    {
                        Field.ChangeByDatas();
                    }
                    Field.Triggers.RunTriggersAsync(TriggerType.Changed);
                }
                Scaned?.Invoke(this, r);
            });
        }

        /// <summary>
        /// Any exception from page messaging or data loading clears Data and is logged, so the scan
        /// callback still runs its remaining steps.
        /// </summary>
        private async Task Run(string code)
        {
            string OrgPageID;
            try
            {
                switch (Field?.Mode)
                {
                    case "AddPage":
                        OrgPageID = Field.PageSetting.OrgPageID.Default(Field.PageID);
                        if (Field.PageSetting.IsRepeat || Field.PageSetting.IsClonePage)
                        {
                            // The message goes only to repeat or clone pages. On success, the same
                            // field is looked up on the newest repeat page and its view is focused
                            // after a 500 ms delay. In this mode Data is left unchanged.
                            MyMessagingCenter.Send("Page_" + OrgPageID, new MessagingCenterModel
                            {
                                MethodName = "AddPage",
                                OnSuccess = (res) =>
                                {
                                    var f1 = Field.Parent.PageSettings.Get2(OrgPageID).RepeatPages.Last().Fields.Get2(Field.Field);
                                    var v1 = f1?.Control as Xamarin.Forms.View;
                                    if (v1 != null)
                                    {
                                        WelretraCommon.Essentials.Common.Delay(() =>
                                        {
                                            v1.Focus();
                                        }, 500);
                                    }
                                }
                            });
                        }
                        break;
                    case "SetForm":
                        Data = await GetData(code);
                        if (!Data.IsNull())
                        {
                            Field.Parent.SetValues(Data, false);
                        }
                        break;
                    default:
                        Data = await GetData(code);
                        break;
                }
            }
            catch (Exception e)
            {
                Data = null;
                WelretraCommon.Essentials.Common.WriteError(e);
            }
        }

        /// <summary>
        /// Last code accepted from a scan or from the value of an API lookup.
        /// </summary>
        string Code;
        /// <summary>
        /// An empty code gives null, while an unmatched code gives an empty dictionary. URLs are
        /// first requested, and if no rows come back the URL itself is parsed. JSON is converted
        /// directly. A numeric code with Field.Api set is substituted into the API: form values are
        /// filled in first, then string.Format puts the id at {0}, so "orders/{0}" with 42 becomes
        /// "orders/42". Anything else is parsed with GetUrlDictionary.
        /// </summary>
        private async Task<Dictionary<string, string>> GetData(string code)
        {
            if (WelretraCommon.Extend.IsNull(code))
            {
                return null;
            }
            var data = new Dictionary<string, string>();

            // The prefix check trims and lowercases, but the request uses the untrimmed code.
            if (code.Trim().ToLower().StartsWith("http"))
            {
                var l = await A.Request.GetListAsync(code);
                if (l?.Count > 0)
                {
                    data = l[0];
                }
                else
                {
                    data = code.GetUrlDictionary();
                }
            }
            else if (code.IsJson())
            {
                data = code.ToDictionary();
            }
            else if (long.TryParse(code, out long id) && !WelretraCommon.Extend.IsNull(Field.Api))
            {
                var d = Field.Parent.GetFormDatas(false);
                var u = string.Format(StringFormat.Format(Field.Api, d), id);
                var l = await A.Request.GetListAsync(u);
                if (l?.Count > 0)
                {
                    data = l[0];
                    // On a hit, the first row's display and value fields replace the entry's
                    // contents, and Code follows Value so that unfocusing does not fire Scaned.
                    Text = data.Get(Field.DisplayField);
                    Value = data.Get(Field.ValueField);
                    Code = Value;
                }
            }
            else
            {
                data = code.GetUrlDictionary();
            }

            return data;
        }

        bool IsChangeBy;
        public override void SetChangeBy(bool enable = true)
        {
            IsChangeBy = enable;
        }

        /// <summary>
        /// Field.Layout can still be null at construction, so this polls up to 20 times at 500 ms,
        /// about 10 seconds, and then gives up silently. Being async void, it does not block the
        /// constructor.
        /// </summary>
        async void HideTitleWhenLaidOut()
        {
            int count = 0;
            while (Field.Layout == null && count < 20)
            {
                await Task.Delay(500);
                count++;
            }
            if (Field.Layout == null)
            {
                return;
            }
            Field.Layout.Model.IsTitleVisible = false;
        }
    }
}
