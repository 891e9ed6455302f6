/*
 * Shows a set of attached files as a list of image thumbnails or file-type icons. Setting Value
 * starts LoadImages, which gets an ApiFile from offline storage or by parsing Value
 * asynchronously. ShowImages then builds one item model per file into Model.ItemsSource, which the
 * XAML content binds to through the BindingContext set in Init. ChangeVisible shows or hides this
 * control and its enclosing field layout together. Image size comes from FieldSettings when
 * positive, otherwise 120 by 80.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Common = ObdeTec.Common;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    /// <summary>
    /// 影ｰ蜒丞会菴悗蜿ｰ蜈ｱ騾壼濠逶ｮ閦｡
    /// </summary>
    public partial class ImageLayout : IContentView
    {
        /// <summary>
        /// Registered as two-way through the shared helper, so changes made in the view flow back
        /// to the bound source.
        /// </summary>
        public static readonly BindableProperty ValueProperty = Common.BindableProperty(nameof(ImageLayout.Value), typeof(string), typeof(ImageLayout), false, null, BindingMode.TwoWay);
        /// <summary> 蛟ｼ </summary>
        public override string Value
        {
            get => base.Value;
            set
            {
                // Only a changed value triggers a reload; assigning the same value again does
                // nothing unless that value is null, in which case the control is hidden.
                if (base.Value != value)
                {
                    base.Value = value;
                    // LoadImages is not awaited, so the setter returns before the files arrive;
                    // any failure is logged inside LoadImages rather than thrown here.
                    LoadImages();
                }
                else if (value.IsNull())
                {
                    ChangeVisible(false);
                }
            }
        }
        /// <summary> 蝗ｰ蜒乗ｨ吩ｻ､ </summary>
        public String Tag { set => Model.Tag = value; get => Model.Tag; }
        /// <summary> 譬鍋ｽｮ </summary>
        public String Title { get; set; }
        /// <summary> 貅先｡匁獄蜒乗ｨ吩ｻ､ </summary>
        private ImageLayoutModel Model = new ImageLayoutModel();
        /// <summary> 蝨匁ｺ門ｮｽ蠎ｦ </summary>
        public Double ImageWidth { get; set; } = 120;
        /// <summary> 蝨匁ｺ夜ｫ倥ｺｦ </summary>
        public Double ImageHeight { get; set; } = 80;
        /// <summary> 蝌諢丞嵓蜒乗丐譌碑牡閭梧勹鬘懆牡 </summary>
        public Color ImageBackgroundColor { get; set; } = Color.FromHex("#DDDDDD");
        /// <summary> 蟆譁ｴ霆翫俱・ｵ・ｼ賊ｯ蜷匁°致・・/// </summary>
        public ImageLayout()
        {
            Init();
        }
        /// <summary> 蟆譁ｴ霆翫俱・ｵ・ｼ賊ｯ蜷匁°致・・/// </summary>
        public ImageLayout(FieldSettings fs) : base(fs)
        {
            // Non-positive sizes keep the defaults; for example, Width 0 and Height 150 give 120
            // by 150.
            if (fs.Width > 0)
            {
                this.ImageWidth = fs.Width;
            }
            if (fs.Height > 0)
            {
                this.ImageHeight = fs.Height;
            }
            Init();
        }

        /// <summary> 蛟・</summary>
        private void Init()
        {
            // InitializeComponent runs only when LoadXamlView reports false.
            if (!this.LoadXamlView(null, null))
            {
                InitializeComponent();
            }
            // Binding the content to Model lets the XAML list follow ItemsSource as ShowImages
            // fills it.
            Content.BindingContext = Model;
        }
        /// <summary> 蜉縺・/// </summary>
        protected virtual async Task LoadImages()
        {
            try
            {
                // In offline mode the files are read synchronously from local storage; otherwise
                // Value is parsed by the awaited ApiFile.ParseAsync.
                ApiFile apiFile =
                  OffLine.IsOffLine
                ? OffLine.GetFiles(Value) //OffLine逕ｨ縺ｮ繝・・繧ｿ蜿門ｾ・
                : await ApiFile.ParseAsync(Value);//繧ｵ繝ｼ繝舌・縺九ｉ蜿門ｾ・
                ShowImages(apiFile);
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 逕ｻ蜒丈ｸ隕ｧ陦ｨ遉ｺ
        /// </summary>
        public virtual void ShowImages(ApiFile files)
        {
            try
            {
                // A null ApiFile makes the comparison false, so both a null result and an empty
                // file list fall through to hiding the control.
                if (files?.Files.Count > 0)
                {
                    IsVisible = true;
                    if (Field?.Layout != null)
                    {
                        Field.Layout.Model.IsTitleVisible = true;//譬鍋ｽｮ繧貞ｮ悟・髱櫁｡ｨ遉ｺ縺ｯ縺溘ａ
                    }
                    // Old items are cleared before the new list is built, so a reload replaces the
                    // items rather than appending to them.
                    Model.ItemsSource.Clear();
                    foreach (ApiFile f in files.Files)
                    {
                        ImageLayoutItemModel m = new ImageLayoutItemModel(this)
                        {
                            FileName = f.FileName,
                            ApiFile = f
                        };
                        if (!f.FileName.IsNull())
                        {
                            // GetExtension includes the dot, and the lowercase comparison lets
                            // ".JPG" match ".jpg".
                            var extension = Path.GetExtension(f.FileName);
                            var isImage = false;
                            switch (extension.ToLower())
                            {
                                case ".jpg":
                                case ".png":
                                case ".bmp":
                                case ".gif":
                                case ".jpeg":
                                    // In-memory bytes take precedence over a URL; the stream
                                    // factory creates a fresh MemoryStream each time the source is
                                    // read.
                                    if (!f.Bytes.IsNull())
                                    {
                                        m.Image = ImageSource.FromStream(() => new MemoryStream(f.Bytes));
                                    }
                                    else if (!f.Url.IsNull())
                                    {
                                        m.Path = f.Url;
                                    }
                                    isImage = true;
                                    break;
                                // Document types get a named icon and keep the URL in FilePath so
                                // the file can be opened later instead of displayed.
                                case ".xls":
                                case ".xlsx":
                                    m.Image = "icon_file_excel";
                                    m.FilePath = f.Url;
                                    break;
                                case ".pdf":
                                    m.Image = "icon_file_pdf";
                                    m.FilePath = f.Url;
                                    break;
                                case ".doc":
                                case ".docx":
                                    m.Image = "icon_file_word";
                                    m.FilePath = f.Url;
                                    break;
                                default:
                                    m.Image = "icon_file_unknown";
                                    m.FilePath = f.Url;
                                    break;
                            }
                            // Icon items get Width -1 and a transparent background, while real
                            // images keep the item defaults.
                            if (!isImage)
                            {
                                m.Width = -1;
                                m.BackgroundColor = Color.Transparent;
                            }
                        }
                        else if (!f.Bytes.IsNull())
                        {
                            // A file with no name but with bytes is shown as an image, and any
                            // exception from building that source is ignored so the remaining
                            // files still load.
                            try
                            {
                                ImageSource image = ImageSource.FromStream(() => new MemoryStream(f.Bytes));
                                m.Image = image;
                            }
                            catch
                            {
                            }
                        }
                        // Each add is dispatched through MainInvoke, tagged with this method's
                        // name.
                        Common.MainInvoke(() =>
                        {
                            Model.ItemsSource.Add(m);
                        }, nameof(ShowImages));
                    }
                    // Called once, after every file has been queued.
                    ChangeVisible(true);
                }
                else
                {
                    ChangeVisible(false);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// 陦ｨ遉ｺ蛻・崛
        /// </summary>
        public virtual void ChangeVisible(bool isVisible)
        {
            // The surrounding field layout is toggled too, so hiding the control also hides its
            // title row.
            if (Field?.Layout != null)
            {
                Field.Layout.IsVisible = isVisible;
            }
            this.IsVisible = isVisible;
        }
        /// <summary>
        /// 繝輔ぃ繧､繝ｫ髢九＞縺ｦ繧ゅｉ縺・        /// </summary>
        public virtual void OpenFile(ApiFile file)
        {
            // Opening is delegated to FileManage, passing this page's Navigation and the Title.
            FileManage.OpenFile(file, Navigation, Title);
        }

    }
}
