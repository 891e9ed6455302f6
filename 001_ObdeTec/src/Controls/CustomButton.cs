/*
 * A stack-based button whose tap action depends on Mode: it can take or pick a photo and upload
 * it, read a barcode, open a map or a URL, show a selector list, navigate, or show a date dialog.
 * OnParentSet runs once per instance. It builds the custom view, wires taps to Click, sets a
 * starting date in date mode and fires Ready triggers. Click dispatches on Mode, and in Default
 * mode nothing runs after the animation. The camera, photo and barcode branches write their result
 * into a related control found through MapName by GetMapControl, set this control's Value and run
 * Click triggers. Selector and date results go through SetMapValue instead, which uses the Maps
 * list when it has entries and otherwise one ControlMap built from MapName, MapMethod and
 * MapProperty.
 */
using System;
using System.Data;
using WelretraCommon;
using WelretraCommon.Models;
using ObdeTec.Models;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeTec.Views;

namespace ObdeTec.Controls
{
    public class CustomButton : StackControl, IControl, IApiSetting, ITriggerList
    {
        #region ValueProperty
        //實現 Value

        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
          "Value", typeof(string), typeof(CustomButton),
          defaultBindingMode: BindingMode.TwoWay
          );

        //用 get 和 set 實現 Value
        public override string Value
        {
            // Returns null when no value has been set, because the null-conditional guards the
            // ToString call.
            get { return GetValue(ValueProperty)?.ToString(); }
            set { SetValue(ValueProperty, value); }
        }
        #endregion
        #region DataProperty
        public static readonly BindableProperty DataProperty = Common.BindableProperty(
            "Data", typeof(Dictionary<string, string>), typeof(CustomButton), false, null, BindingMode.TwoWay);
        #endregion

        /// <summary>
        /// Makes OnParentSet do its setup only the first time. If the control were re-parented
        /// without this flag, another Clicked handler would be attached and one tap would run Click
        /// more than once.
        /// </summary>
        private bool _IsParentSeted;

        bool IControl.IsEnabled { get => IsEnabled; set => IsEnabled = value; }

        public string MapName { get; set; }
        public string MapProperty { get; set; }
        /// <summary>
        /// The new modifier hides an inherited MapMethod member, so only code that reads through a
        /// CustomButton reference sees this property.
        /// </summary>
        public new string MapMethod { get; set; }
        public string Format { get; set; }
        public string Title { get; set; }
        public string Api { get; set; }
        public string DisplayField { get; set; }
        public string ValueField { get; set; }
        /// <summary>
        /// When Source is null, SetMapFieldValue writes the scanned text straight into the mapped
        /// control. When it is set, the text is used to request data, and the result is spread over
        /// Source.MapFields.
        /// </summary>
        public ApiDataSource Source { get; set; }
        /// <summary>
        /// 按鈕模式
        /// </summary>
        public CustomButtonMode Mode { get; set; } = CustomButtonMode.Default;
        /// <summary>
        /// 導航連結設定, 當 Mode = CustomButtonMode.Navigation 時啟用
        /// </summary>
        public Navigation NavigationSetting { get; set; }
        /// <summary>
        /// 取得所有 MapField 設定
        /// </summary>
        public ControlMapList Maps { get; private set; } = new ControlMapList();
        /// <summary>
        /// In OpenUrl mode this dictionary fills the placeholders in the Value template; when it is
        /// null, the parent page data is used instead.
        /// </summary>
        public Dictionary<string, string> Data { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        public TriggerList MyTriggers { get; private set; } = new TriggerList();
        /// <summary>
        /// 當前按鈕模式
        /// </summary>
        public enum CustomButtonMode
        {
            /// <summary>
            /// 預設
            /// </summary>
            Default,
            /// <summary>
            /// 使用相機
            /// </summary>
            Camera,
            /// <summary>
            /// 使用相簿
            /// </summary>
            Photo,
            /// <summary>
            /// 使用相機或相簿
            /// </summary>
            CameraAndPhoto,
            /// <summary>
            /// 地圖
            /// </summary>
            Map,
            /// <summary>
            /// 條碼
            /// </summary>
            Qrcode,
            /// <summary>
            /// 選擇頁
            /// </summary>
            Selector,
            /// <summary>
            /// 導航
            /// </summary>
            Navigation,
            /// <summary>
            /// 日期選擇器
            /// </summary>
            DateSelector,
            /// <summary>
            /// 開啟網址
            /// </summary>
            OpenUrl
        }

        public CustomButton()
        {
        }

        /// <summary>
        /// Declared async void because it runs from tap handlers. The animation runs first, then at
        /// most one Mode branch runs, and each branch returns as soon as it is done.
        /// </summary>
        private async void Click()
        {
            MyButton.RunAnimation(this);

            //顯示相機
            if (Mode == CustomButtonMode.Camera)
            {
                ShowCamera();

                return;
            }

            //顯示相片
            if (Mode == CustomButtonMode.Photo)
            {
                ShowPhoto();

                return;
            }
            if (Mode == CustomButtonMode.CameraAndPhoto)
            {
                // Lets the user choose between the camera and the library, passing both handlers
                // in as callbacks.
                Cameras.ShowPhotoSelector(ShowCamera, ShowPhoto);

                return;
            }
            //顯示地圖
            if (Mode == CustomButtonMode.Map)
            {
                // Null values and values shorter than 5 characters are ignored; any other value is
                // appended to the map query as it is.
                if (Value.IsNull() || Value.Length < 5)
                {
                    return;
                }
                UrlButton.ShowUrlCurrent("https://www.google.com/maps?q=" + Value, Title);

                return;
            }
            //顯示條碼
            if (Mode == CustomButtonMode.Qrcode)
            {
                // The current page is captured before the scanner opens, so the callback writes
                // into the page that started the scan even if another page is current when the
                // result arrives.
                var cp = Common.PageInfo.CurrentPage;
                Common.GetBarcode(r =>
                {
                    Value = r;
                    SetMapFieldValue(cp, r);
                    // The trigger task is not awaited, so Click triggers run without blocking the
                    // callback.
                    MyTriggers.RunTriggersAsync(TriggerType.Click);
                });

                return;
            }
            //顯示選擇頁
            if (Mode == CustomButtonMode.Selector)
            {
                ShowSelector();

                return;
            }
            //導航
            if (Mode == CustomButtonMode.Navigation)
            {
                Dictionary<string, string> data = null;
                // Navigation data comes from the view named MapName among the parents. Its
                // MapProperty value is used when it is a Dictionary<string, string>; otherwise the
                // result of MapMethod is used when it has that type. If neither applies, null is
                // passed as the data.
                if (!MapName.IsNull() &&
                    await this.FindViewByParentAsync(MapName) is {} r)
                {
                    if (!MapProperty.IsNull())
                    {
                        if (r.GetProperty(MapProperty) is Dictionary<string, string> dic)
                        {
                            data = dic;
                        }
                    }
                    if (data == null && !MapMethod.IsNull())
                    {
                        if (r.InvokeMethod(MapMethod) is Dictionary<string, string> dic2)
                        {
                            data = dic2;
                        }
                    }
                }
                NavigationSetting?.NavigationAction(this, data);

                return;
            }
            //顯示日期選擇頁
            if (Mode == CustomButtonMode.DateSelector)
            {
                // Confirming a date calls SetDate with it and clearing calls SetDate(null); the
                // current Value is passed in as the starting value.
                iDateField.ShowDialog(Navigation,
                    date => SetDate(date),
                    () => SetDate(null),
                    Value);

                return;
            }
            //開啟網址
            if (Mode == CustomButtonMode.OpenUrl)
            {
                if (Value.IsNull())
                {
                    return;
                }
                // Value is treated as a format template, and its placeholders are filled from Data
                // or, when Data is null, from the parent page data.
                UrlButton.ShowUrlCurrent(StringFormat.Format(Value, Data ?? this.ParentContentPageData()), Title);

                return;
            }
        }
        private void ShowCamera()
        {
            //開啟相機拍照
            var cp = Common.PageInfo.CurrentPage;
            // When the photo is submitted, it is shown at once in the mapped control through
            // SetSource and then uploaded. The upload Id is written to both that control and this
            // one. Nothing happens if MapName is empty or no mapped control is found.
            var p = new CameraPage { OnSubmit = async (g, m) =>
            {
                try
                {
                    if (MapName.IsNull())
                    {
                        return;
                    }
                    if (GetMapControl(cp) is {} c)
                    {
                        c.InvokeMethod("SetSource", m.Path);

                        MessageBox.OpenProgress("上傳中...", "ShowCamera");

                        var r = await A.Request.UploadFilesAsync(new FileModel
                        {
                            Field = this.Field,
                            FilePath = m.Path
                        });
                        var id = r?.Id;

                        // The progress dialog is closed before the id check so a failed upload
                        // does not leave it open. If the upload throws, this line is skipped and
                        // the catch closes the dialog.
                        MessageBox.CloseProgress("ShowCamera");

                        if (id.IsNull())
                        {
                            return;
                        }
                        c.Value = id;
                        Value = id;
                        MyTriggers.RunTriggersAsync(TriggerType.Click);
                    }
                }
                catch (Exception ex0)
                {
                    MessageBox.CloseProgress("ShowCamera");
                    WelretraCommon.Essentials.Common.WriteError(ex0);
                }

            }};
            p.Show(cp.Navigation);
        }

        /// <summary>
        /// Works the same way as ShowCamera but picks from the photo library. The outer catch logs
        /// failures that happen before the upload, such as a settings value that is not a number or
        /// an error from the picker.
        /// </summary>
        private async void ShowPhoto()
        {
            try
            {
                //延遲避免Loading...關不掉
                await Task.Delay(500);

                var cp = Common.PageInfo.CurrentPage;
                var op = new PickMediaOptions();
                var settings = new List<string>
                {
                    Common.Xaml.GetSetting("PhotoWidth"),
                    Common.Xaml.GetSetting("Quality", "100")
                };
                // Quality defaults to "100", and int.Parse throws on text that is not a number.
                // PhotoWidth is optional; for example, a value of "1024" keeps the longer side of
                // the picked photo at most 1024 pixels.
                op.CompressionQuality = int.Parse(settings[1]);
                if (!settings[0].IsNull())
                {
                    op.MaxWidthHeight = int.Parse(settings[0]);
                    op.PhotoSize = PhotoSize.MaxWidthHeight;
                }
                var file = await CrossMedia.Current.PickPhotoAsync(op);

                // A null file means the user closed the picker without choosing a photo.
                if (file == null)
                {
                    return;
                }
                try
                {
                    if (MapName.IsNull())
                    {
                        return;
                    }
                    if (GetMapControl(cp) is {} c)
                    {
                        c.InvokeMethod("SetSource", file.Path);

                        MessageBox.OpenProgress("上傳中...", "ShowPhoto");

                        var r = await A.Request.UploadFilesAsync(new FileModel
                        {
                            Field = this.Field,
                            FilePath = file.Path
                        });
                        var id = r?.Id;

                        MessageBox.CloseProgress("ShowPhoto");

                        if (id.IsNull())
                        {
                            return;
                        }
                        c.Value = id;
                        Value = id;
                        MyTriggers.RunTriggersAsync(TriggerType.Click);
                    }
                }
                catch (Exception ex0)
                {
                    MessageBox.CloseProgress("ShowPhoto");
                    WelretraCommon.Essentials.Common.WriteError(ex0);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Looks for the control in three steps: first a view with that name on the page, then the
        /// Control of the Field on the IControl that FindView&lt;IControl&gt;() returns, and last
        /// the field with that name in the page settings of the nearest FormLayout ancestor. The
        /// second step does not use viewName. The loop stops at the first FormLayout even if that
        /// lookup finds nothing, and null is returned when no step succeeds.
        /// </summary>
        private IControl GetMapControl(ContentPage cp, string viewName = null)
        {
            if (viewName == null)
            {
                viewName = MapName;
            }
            if (cp.FindView(viewName) is IControl c)
            {
                return c;
            }
            if (this.FindView<IControl>()?.Field?.Control is IControl c1)
            {
                return c1;
            }
            IControl ctrl = null;
            for (var n = Parent; n != null && ctrl == null; n = n.Parent)
            {
                if (n is FormLayout fl)
                {
                    ctrl = fl.Pro.PageSetting.GetField(viewName)?.Control;
                    break;
                }
            }

            return ctrl;
        }

        /// <summary>
        /// Null or empty values are ignored. If value is JSON, its fields become the request data;
        /// otherwise the request starts empty. The raw value is then stored under the MapName key.
        /// For example, with MapName "code", a scan of {"a":"1"} sends a = "1" and code = the whole
        /// JSON text. Each MapField then copies the result's Target entry into the control named by
        /// its Field.
        /// </summary>
        private async void SetMapFieldValue(ContentPage cp, string value)
        {
            if (value.IsNull())
            {
                return;
            }
            try
            {
                if (Source == null)
                {
                    if (GetMapControl(cp) is {} c)
                    {
                        c.Value = value;
                    }
                }
                else
                {
                    var data = value.IsJson2() ? value.PackJson().ToDictionary() : new Dictionary<string, string>();
                    if (!MapName.IsNull())
                    {
                        data[MapName] = value;
                    }
                    var o = await Source.GetDataAsync(data);

                    if (o.IsNull())
                    {
                        return;
                    }
                    foreach (var mapField in Source.MapFields)
                    {
                        if (GetMapControl(cp, mapField.Field) is {} c)
                        {
                            c.Value = o.Get(mapField.Target).Value();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }

        }

        /// <summary>
        /// If Maps has no entries, one ControlMap is built from MapName, MapMethod and MapProperty
        /// and executed; otherwise every entry in Maps receives the value and data.
        /// </summary>
        private void SetMapValue(string value, object data)
        {
            if (Maps.Count == 0)
            {
                new ControlMap(this, MapName, MapMethod, MapProperty, value, data).Execute();
            }
            else
            {
                // This will execute setvalue for mapsettings
                Maps.SetMapValue(this, value, data);
            }
        }

        /// <summary>
        /// Returns without doing anything when no API is configured. Without a Field, the list is
        /// loaded with the parent page data, and the value and display fields default to "id" and
        /// "name". With a Field, the page is built from this control instead. The chosen item's
        /// value and row data go through SetMapValue.
        /// </summary>
        private async void ShowSelector()
        {
            // 先檢查 Source 是否 null
            if (this.IsApiNull())
            {
                return;
            }

            // The progress dialog is opened before loading the list and closed only after the page
            // is pushed. An exception in between is logged and closes it.
            MessageBox.OpenProgress(null, nameof(ShowSelector));
            try
            {
            SelectorPage p;
            if (Field == null)
            {
                var parentData = this.ParentContentPageData();
                var res = await this.GetListAsync(parentData);
                p = new SelectorPage();

                p.Init(res,
                    ValueField.Default("id"),
                    DisplayField.Default("name"));
            }
            else
            {
                // This sets Selector on the Field object itself, and the setting stays there after
                // the call.
                Field.ControlType = ControlType.Selector;
                p = new SelectorPage(this);
            }
            p.Selected += (s, d) =>
            {
                SetMapValue(d.Value, d.Data);
            };
            await Navigation.PushAsync(p);
            MessageBox.CloseProgress(nameof(ShowSelector));
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress(nameof(ShowSelector));
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// The display text uses Format, or "yyyy/MM/dd" when Format is empty, while Value holds
        /// the date as a UTC string. Passing null clears both. The mapped targets receive the
        /// display text, with the raw Value under "date". The first child is rebound so that
        /// anything bound to "date" shows the new text.
        /// </summary>
        private void SetDate(DateTime? date)
        {
            string text;
            if (date.HasValue)
            {
                text = date.Value.ToString(Format.Default("yyyy/MM/dd"));
                Value = date.Value.ToUtcString(false);
            }
            else
            {
                text = null;
                Value = null;
            }

            SetMapValue(text, new Dictionary<string, string>
            {
                ["date"] = Value
            });
            Children[0].BindingContext = new IModel
            {
                Data = new Dictionary<string, string>
                {
                    ["date"] = text
                }
            };
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (_IsParentSeted)
            {
                return;
            }
            _IsParentSeted = true;

            this.SetCustomView();

            // A NavigationSetting on a button left in Default mode switches it to Navigation mode.
            if (NavigationSetting != null && Mode == CustomButtonMode.Default)
            {
                Mode = CustomButtonMode.Navigation;
            }
            // When the only child is a Button or an IconButton, its own Clicked event is used; in
            // every other case, the tap is taken on the whole stack.
            if (Children.Count == 1)
            {
                // 第一創建介面
                switch (Children[0])
                {
                    case Button el:
                        el.Clicked += (s, e) => Click();
                        break;
                    case IconButton el:
                        el.Clicked += (s, e) => Click();
                        break;
                    default:
                        this.Clicked(Click);
                        break;
                }
            }
            else
            {
                this.Clicked(Click);
            }

            if (Mode == CustomButtonMode.DateSelector)
            {
                // A date button starts out with the current time from A.Request.Now(false).
                SetDate(A.Request.Now(false));
            }

            // Ready triggers fire once, on the first parent assignment.
            MyTriggers.RunTriggersAsync(TriggerType.Ready);
        }
    }
}
