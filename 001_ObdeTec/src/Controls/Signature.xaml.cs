/*
 * Shows a signature field as a tappable frame, or as the signed image once one exists. A tap opens
 * SignaturePage to sign, or OpenFilePage to view a stored signature when the control is disabled
 * or read-only. Setting Value loads the stored image through ApiFile. SetSignature takes new image
 * bytes, shows them, and reports the value through Maps. Pad and placeholder settings are read
 * from the field's properties when the control gets a parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ObdeTec;
using ObdeTec.Controls;
using Newtonsoft.Json;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObdeTec.Views;
using ObdeTec.Views.Content;
using Rg.Plugins.Popup.Extensions;
using static ObdeTec.Common;
using WelretraCommon.Essentials;
using Acr.UserDialogs;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Signature : IContentView
    {
        bool _IsEnabled = true;

        public static readonly BindableProperty IsEnabledProperty =
            Common.BindableProperty("IsEnabled", typeof(bool), typeof(Signature), false, null, BindingMode.TwoWay);

        public bool IsEnabled
        {
            get => _IsEnabled;
            set
            {
                _IsEnabled = value;

                // With SignatureEmptyEnabled set globally or on the field, a disable is undone 500
                // ms later on a background task if no signature exists yet. Any later change to
                // Value within that delay decides the outcome.
                if (Common.ControlXaml.GetSetting("SignatureEmptyEnabled").IsTrue() ||
                    Field?.Properties.Get("SignatureEmptyEnabled").IsTrue() == true)
                {
                    Task.Run(async () =>
                    {
                        await Task.Delay(500);
                        if (Value.IsNull()) _IsEnabled = true;
                    });
                }
            }
        }

        // A field made read-only disables through this control's own IsEnabled, which keeps an empty
        // signature open as SignatureEmptyEnabled says.
        public override void SetEnabled(bool isEnabled) => IsEnabled = isEnabled;

        public static readonly BindableProperty IsReadOnlyProperty =
            Common.BindableProperty("IsReadOnly", typeof(bool), typeof(Signature), false, null, BindingMode.TwoWay);

        public bool IsReadOnly { get; set; }

        public ImageSource Source { get; set; }

        public override string Value
        {
            get => base.Value;
            set
            {
                // A changed, non-empty value starts an image load without awaiting it. An empty
                // value hides the image and shows the signing frame again.
                if (Value != value)
                {
                    base.Value = value;
                    if (!Value.IsNull())
                        LoadImage();
                    else
                    {
                        this.SignImage.Source = null;
                        this.SignImage.IsVisible = false;
                        this.SignFrame.IsVisible = true;
                    }
                }
                else if (!value.IsNull() && Source == null)
                    LoadImage();
            }
        }

        public string FieldName { get; set; }

        View _CustomContent;
        public View CustomContent
        {
            get { return _CustomContent; }
            set
            {
                // Null is ignored, so once custom content is set it cannot be cleared through this
                // setter. Its click is wired to the same handler as the built-in frame.
                if (value == null) return;
                _CustomContent = value;
                this.Content = value;
                value.Clicked(() => this.Btn_Clicked(null, null));
            }
        }

        /// <summary>
        /// 上傳寬度
        /// </summary>
        public int UploadWidth { get; set; }
        /// <summary>
        /// 上傳高度
        /// </summary>
        public int UploadHeight { get; set; }

        /// <summary>
        /// 旋轉角度
        /// </summary>
        public float Rotate { get; set; }

        public bool IsDebug { get; set; }


        /// <summary>
        /// This and the following properties raise PropertyChanged by name because Init makes this
        /// control the binding context of its XAML content.
        /// </summary>
        double _FontSize = 25;
        public double FontSize
        {
            set
            {
                _FontSize = value;
                this.OnPropertyChanged("FontSize");
            }
            get => _FontSize;
        }

        double _IconWidth = 40;
        public double IconWidth
        {
            set
            {
                _IconWidth = value;
                this.OnPropertyChanged("IconWidth");
            }
            get => _IconWidth;
        }

        Thickness _FrameMargin = new Thickness(30, 0);
        public Thickness FrameMargin
        {
            set
            {
                _FrameMargin = value;
                this.OnPropertyChanged("FrameMargin");
            }
            get => _FrameMargin;
        }

        Thickness _FramePadding = new Thickness(30, 0);
        public Thickness FramePadding
        {
            set
            {
                _FramePadding = value;
                this.OnPropertyChanged("FramePadding");
            }
                
            get => _FramePadding;
        }

        double _FrameHeight = 100;
        public double FrameHeight
        {
            set
            {
                _FrameHeight = value;
                this.OnPropertyChanged("FrameHeight");
            }
            get => _FrameHeight;
        }

        /// <summary>
        /// 專用Pad顏色
        /// </summary>
        public Color PadBackgroundColor { get; set; } = Color.LightGray;
        /// <summary>
        /// 間距
        /// </summary>
        public Thickness PadMargin { get; set; }

        /// <summary>
        /// 點線背景文字
        /// </summary>
        public string Placeholder { get; set; }
        /// <summary>
        /// 點線顏色
        /// </summary>
        public Color PlaceholderColor { get; set; } = Color.Black;

        /// <summary>
        /// 點線文字旋轉
        /// </summary>
        public double PlaceholderRotation { get; set; }

        public double PlaceholderSize { get; set; } = 50;

        /// <summary>
        /// 簽名畫面是否橫向，例如外勞薪資轉帳授權書
        /// </summary>
        public bool IsLandscape { get; set; }

        public Signature()
        {
            this.Init();
        }

        public Signature(FieldSettings fs) : base(fs)
        {
            this.Init();
        }

        void Init()
        {
            // InitializeComponent must run first so that SignFrame and SignImage exist before
            // their click handlers are attached.
            InitializeComponent();
            SignFrame.Clicked(Btn_Clicked);
            SignImage.Clicked += Btn_Clicked;
            this.Content.BindingContext = this;
        }

        void Btn_Clicked(object sender, EventArgs e)
        {
            if (!this.IsEnabled ||
                this.IsReadOnly)
            {
                // A disabled or read-only control only lets a stored signature be viewed, and does
                // nothing when no value is stored.
                if (!Value.IsNull()) this.Navigation.PushAsync(new OpenFilePage(Value));
                return;
            }

            if (IsDebug)
            {
                // Debug mode skips the signing page and writes the fixed value "12345" straight
                // through Maps.
                Maps.SetMapValueAsync(ControlMapState.After, this, "12345");
                return;
            }

            var page = new SignaturePage(this);
            this.Navigation.PushAsync(page);
        }

        async Task LoadImage(byte[] bytes = null)
        {
            var s = await GetImage(bytes);
            // Value is checked again after the await, so a value cleared during loading does not
            // bring the image back.
            if (Value.IsNull()) return;
            ShowImage(Source = s);
        }

        void ShowImage(ImageSource s = null)
        {
            if (s == null) s = Source;
            if (this.CustomContent != null)
            {
                Source = s;
                // Custom content binds to an anonymous object, and the "nopic" image stands in
                // when no source was loaded.
                var ss = new { Source = Source ?? "nopic", IsButton = true, IsText = false };
                CustomContent.BindingContext = ss;
                return;
            }

            if (SignImage != null && SignFrame != null)
            {
                SignImage.Source = s;
                SignImage.Source ??= "nopic";
                SignImage.IsVisible = true;
                SignFrame.IsVisible = false;
                // The image height comes from the field's Height when it is positive, otherwise
                // 100.
                this.SignImage.HeightRequest = this.Field?.Height > 0 ? Field.Height : 100;
            }
        }

        /// <summary>
        /// 取得圖片
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        async Task<ImageSource> GetImage(byte[] bytes = null)
        {
            // This local variable shadows the Source property, so the property is assigned only by
            // the callers.
            ImageSource Source = null;
            try
            {
                if (bytes == null)
                {
                    if (!Value.IsNull())
                    {
                        // Without bytes, the stored Value is resolved through ApiFile, and an
                        // image is fetched only for a successful result with a URL. Any exception
                        // is logged and null is returned.
                        var file = await ApiFile.ParseAsync(Value);
                        if (file.IsSuccess && !file.Url.IsNull())
                            Source = await AppExtend.ParseImageSourceAsync(file.Url);
                    }
                }
                else
                    Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            catch (Exception e)
            {
                e.WriteError();
            }

            return Source;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (Parent == null) return;
            // A control created without field settings builds a default field named by FieldName
            // and returns, so none of the property overrides below are read.
            if (this.Field == null)
            {
                this.Field = Factory.CreateField(null, this);
                this.Field.Field = FieldName;
                return;
            }


            try
            {
                //UploadWidth
                {
                    // Each setting replaces its default only when present and parsable.
                    if (int.TryParse(this.Field.Properties.Get("UploadWidth"), out var width))
                        UploadWidth = width;
                }

                //UploadHeight
                {
                    if (int.TryParse(this.Field.Properties.Get("UploadHeight"), out var height))
                        UploadHeight = height;
                }

                //Rotate
                {
                    if (float.TryParse(this.Field.Properties.Get("Rotate"), out var vs))
                        Rotate = vs;
                }

                {
                    var vs = this.Field.Properties.Get("PadMargin");
                    if (vs != null)
                        PadMargin = AppExtend.ToThickness(vs) ?? default;
                }

                {
                    var vs = this.Field.Properties.Get("PadBackgroundColor");
                    // The whole block shares one try, so an exception here, such as a malformed
                    // hex color, leaves every setting after it unread, and the error is swallowed
                    // silently.
                    if (vs != null)
                        PadBackgroundColor = Color.FromHex(vs);
                }

                {
                    var vs = this.Field.Properties.Get("Placeholder");
                    if (vs != null)
                        Placeholder = vs;
                }


                {
                    var vs = this.Field.Properties.Get("PlaceholderColor");
                    if (vs != null)
                        PlaceholderColor = Color.FromHex(vs);
                }


                {
                    var vs = this.Field.Properties.Get("PlaceholderRotation");
                    if (double.TryParse(vs, out var vss))
                        PlaceholderRotation = vss;
                }
                //PlaceholderSize
                {
                    var vs = this.Field.Properties.Get("PlaceholderSize");
                    if (double.TryParse(vs, out var vss))
                        PlaceholderSize = vss;
                }

                {
                    var vs = this.Field.Properties.Get("IsLandscape");
                    if (vs.IsTrue()) IsLandscape = true;
                }
            }
            catch { }
        }

        public async void SetSignature(string value, byte[] bytes)
        {
            // The image is built from the bytes and shown before Value changes. Assigning
            // base.Value skips this class's Value setter, so it does not fetch the image again
            // from ApiFile.
            this.Source = await GetImage(bytes);
            this.ShowImage();
            base.Value = value;

            // The value is sent under the field's name, or under "Value" when the field has no
            // name.
            Maps.SetMapValueAsync(ControlMapState.After, this,
                value, new Dictionary<string, string> { [(this.Field?.Field).Default("Value")] = value });
        }
    }
}
