/*
 * A rounded, styled Button holds a string Value in a two-way bindable property and a FieldSettings
 * that ties it to a page field. Setting Mode hands the mode to the static SetMode, which registers
 * a click handler. That handler plays a short scale animation and may ask for confirmation. It
 * then picks an action from the lower-cased mode: URL, panorama, BIM, plan or PDF viewers, a video
 * page, another program's page, the phone dialer, closing or opening a popup, push notifications
 * or a return to the list. Any other mode goes to RunAction as an ActionMode. SetMode and
 * RunAction accept any IControl, and only a View gets a handler.
 */
using WelretraCommon;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Essentials;
using ObdeTec.Views;
using ObdeTec;
using System;
using System.Threading.Tasks;

namespace ObdeTec.Controls
{
    public class MyButton : Button, IControl, ICustomView
    {
        public virtual FieldSettings Field { get; set; }

        /// <summary>
        /// pro 繫結欄位
        /// </summary>
        /// <param name="field"></param>
        public void SetBindingValue(string field = null) { this.SetBindingValue(ValueProperty, field); }

        /// <summary>
        /// When IsNullValueVisible is false, the setter also drives visibility: a value for which
        /// IsNull holds hides the button, and any other value shows it.
        /// </summary>
        public virtual string Value { get => GetValue(ValueProperty)?.ToString(); set { this.SetValue(ValueProperty, value); if (!IsNullValueVisible) IsVisible = !value.IsNull(); } }
        /// <summary>
        /// The setter looks the name up among the current program's page fields with Get2. An
        /// unknown name returns early and leaves Field unchanged, and a match gets this button as
        /// its Control.
        /// </summary>
        public string FieldName { get => Field?.Field; set { var f = Common.CurrentPro?.PageSetting?.Fields.Get2(value); if (f == null) return; Field = f; Field.Control = this; } }
        public string ControlName { get; set; }
        public virtual Task ChangeBy() { return Task.CompletedTask; }
        public virtual void SetChangeBy(bool enable = true) { }
        public virtual void SetEnabled(bool isEnabled) { IsEnabled = isEnabled; }
        /// <summary>
        /// Value為空值時是否 IsVisible = false
        /// </summary>
        public bool IsNullValueVisible { get; set; } = true;
        public MyButton() { Init(); }
        /// <summary>
        /// The field's Name becomes the caption. A Width of 10 or less keeps the default width
        /// request.
        /// </summary>
        public MyButton(FieldSettings fs)
        {
            Init();
            if (fs != null)
            {
                Field = fs;
                Text = fs.Name;
                if (fs.Width > 10) WidthRequest = fs.Width;
            }
        }

        private void Init()
        {
            BackgroundColor = GlobalStyle.ButtonColor;
            TextColor = GlobalStyle.ButtonTextColor;
            CornerRadius = 10;
        }


        /// <summary>
        /// The getter always returns null, so Mode only acts as a way to pass a mode to SetMode.
        /// </summary>
        public virtual string Mode { get => null; set => SetMode(this, value); }
        public static void SetMode(IControl c, string mode)
        {
            // A null or empty mode, or a control that is not a View, gets no click handler.
            if (mode.IsNull() || !(c is View v)) return;
            v.Clicked(async () =>
            {
                RunAnimation(v);
                // With a Confirm default type, OriginalDefaultValue is the prompt text, and
                // declining stops before any action runs.
                if (c.Field != null && c.Field.DefaultType == DefaultType.Confirm && !c.Field.OriginalDefaultValue.IsNull())
                {
                    if (!await MessageBox.ConfirmAsync(null, c.Field.OriginalDefaultValue)) return;
                }

                var p = Common.PageInfo.CurrentPage2;
                string field = null;
                // The field argument is the field's Name, or, when Format is set, FormatParse
                // applied to the current page's Data.
                if (c.Field != null)
                {
                    field = c.Field.Name;
                    if (!c.Field.Format.IsNull())
                        field = StringFormat.Format(c.Field.FormatParse, p?.Data);
                }
                // The control's Value is the target for each mode: a URL, a program ID for
                // navigation, a phone number and so on.
                string nextValue = c.Value;
                // Matching is on the lower-cased mode, so "PDF" and "pdf" both open a PDF. The
                // default branch passes the original casing to RunAction, where Enum.TryParse
                // without ignoreCase needs the exact enum name.
                switch (mode.ToLower())
                {
                    case "showurlcurrent":
                        UrlButton.ShowUrlCurrent(nextValue, field);
                        break;
                    case "360":
                    case "panorama":
                        UrlButton.ShowPanorama(nextValue, field);
                        break;
                    case "bim":
                    case "3dmodel":
                        UrlButton.ShowBIM(nextValue, field);
                        break;
                    case "plan":
                        UrlButton.ShowPlan(nextValue, field);
                        break;
                    case "pdf":
                        UrlButton.ShowPdf(nextValue, field);
                        break;
                    case "video":
                        if (!nextValue.IsNull()) await ((Page)p).Navigation.PushAsync(new VideoPage(nextValue));
                        break;
                    case "navigation":
                        // The progress opened under the key "SetMode" is closed by that same key
                        // on each of the three exits of this case.
                        MessageBox.OpenProgress(null,"SetMode");
                        var nextPro = Common.CurrentPro?.PageSettings.Get2(nextValue);
                        if (nextPro != null && p != null)
                        {
                            var datas = await nextPro.GetDatasAsync();
                            // A "NullCancel" parameter on the control cancels the navigation when
                            // the target program returns no rows.
                            if ((ControlCommon.GetParameters(c)?.ContainsKey("NullCancel") ?? false) && (datas?.Datas).IsNull())
                            {
                                MessageBox.CloseProgress("SetMode");
                                return;
                            }
                            var page = nextPro.GetPage(datas?.Datas);
                            // An IconButton's NavigationDatas are written into the new page's
                            // program values before it is pushed.
                            if (c is IconButton btn && !btn.NavigationDatas.IsNull())
                                page.Pro.SetValues(btn.NavigationDatas.Dictionary);
                            await ((Page)p).Navigation.PushAsync(page);
                            MessageBox.CloseProgress("SetMode");
                        }
                        else MessageBox.CloseProgress("SetMode");
                        break;
                    case "phone":
                        if (nextValue.IsNull()) break;
                        PhoneDialer.Open(nextValue);
                        break;
                    case "close":
                        MyPopup.Current?.Close();
                        break;
                    case "popup":
                        // The popup only opens for an IconButton. Its view comes from Template
                        // when set, otherwise from the named XAML template of the current program,
                        // and it is bound to the enclosing content page's data.
                        if (!(c is IconButton ic)) break;
                        View v2 = (ic.Template != null) ? ic.Template.CreateView() : Common.CurrentPro?.Xaml.XamlView(ic.TemplateName, null);
                        if (v2 == null) break;
                        v2.BindingContext = new IModel() { Data = v2.ParentContentPageData() };
                        var popupPage = new MyPopup(v2);
                        popupPage.Show();
                        break;
                    case "pushnotification":
                        var dict = Common.PageInfo.CurrentPage2?.Data;
                        var apiSql = "support/push/pushNotificationGroup";
                        // Without a noticeGroupId, one post of dict is sent for each notice group of
                        // the building, from a copy of dict whose noticeGroupId is overwritten each
                        // time, so the page's data keeps none for the next tap.
                        if (dict.Get("noticeGroupId").IsNull())
                        {
                            
                            // Without a buildingId the handler returns and nothing is posted.
                            if (dict.Get("buildingId").Value().IsNull()) return;
                            var gapi = Common.Xaml?.Root?.Element("Apis")?.Element("NoticeGroup")?.Value;
                            // The fallback noticeGroup list API takes buildingId from dict through
                            // its placeholder.
                            if (gapi.IsNull()) gapi = "baseinfo/noticeGroupAuth/getList?buildingId=@@buildingId#r@@";
                            dict = new Dictionary<string, string>(dict);
                            foreach (var row in EP.Request.GetList(StringFormat.Format(gapi.SignParse(), dict)))
                            {
                                dict["noticeGroupId"] = row.Get("noticeGroupId").Value();
                                EP.Request.Post(StringFormat.Format(apiSql, dict), dict);
                            }
                        }
                        else {
                            EP.Request.Post(StringFormat.Format(apiSql, dict), dict);
                        }
                        
                        break;
                    case "returntolist":
                        // The list page is refreshed before returning so it shows saved changes.
                        Common.PageInfo.ListPage?.RefreshData();
                        Common.ReturnToList();
                        break;
                    default:
                        RunAction(c, mode);
                        break;
                }
            });
        }

        /// <summary>
        /// A mode that does not parse as an ActionMode does nothing. A View with a Field builds the
        /// action from the field's Api, NextField and SuccessMsg, with a default message. Otherwise
        /// only the control's Value and its Text property are used.
        /// </summary>
        public static void RunAction(IControl c, string mode)
        {
            if (c == null || !Enum.TryParse(mode, out ActionMode newMode)) return;
            ControlAction action;
            if (c.Field != null && c is View v) action = new ControlAction()
            {
                Field = c.Field,
                ActionView = v,
                Mode = newMode,
                Api = c.Field.Api,
                Text = c.Field.GetFieldProperty("SuccessMsg", "執行成功"),
                PageID = c.Field.NextField,
            };
            else action = new ControlAction()
            {
                Mode = newMode,
                Value = c.Value,
                Text = c.GetProperty("Text")?.ToString(),
            };
            action.RunAction();
        }

        /// <summary>
        /// The method is async void and its callers do not await it, so the chosen action starts
        /// while the button shrinks to 75% over 100 ms and grows back over 100 ms.
        /// </summary>
        public static async void RunAnimation(View v)
        {
            if (v == null) return;
            await v.ScaleTo(0.75, 100);
            await v.ScaleTo(1, 100);
        }

        /// <summary>
        /// TwoWay is the default binding mode, so a Value set in code flows back to a bound source.
        /// Each change is also forwarded by name through SetProperty.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(string), typeof(MyButton), null, defaultBindingMode: BindingMode.TwoWay, propertyChanged: (b, o, n) =>
        {
            b.SetProperty("Value", n);
        });

        public Dictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// 參數設定 將參數 ToDictionary.
        /// </summary>
        public string Parameter { set => Parameters = ControlCommon.CreateParameter(value); }
        public CustomCommand CustomCommand { get; set; }
        /// <summary>
        /// Event is write-only. It creates the CustomCommand on first use and otherwise only
        /// updates its Event, keeping other settings.
        /// </summary>
        public CustomCommand.CommandType Event { set { if (CustomCommand == null) CustomCommand = new CustomCommand() { Event = value }; else CustomCommand.Event = value; } }

        /// <summary>
        /// SetCustomView runs even when the button is detached. The command is wired only once a
        /// parent exists, and it replaces any Command already set.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();
            if (Parent == null) { return; }
            if (CustomCommand != null) { CustomCommand.Parent = this; Command = CustomCommand.Command; }
        }

        /// <summary>
        /// The explicit IControl member maps straight to Button.IsEnabled.
        /// </summary>
        bool IControl.IsEnabled { get => IsEnabled; set => IsEnabled = value; }
    }
}
