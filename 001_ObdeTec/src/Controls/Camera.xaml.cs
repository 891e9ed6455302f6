/*
 * A form field control that takes or picks an image, shows it, and stores a reference to it as the
 * field's value. Field settings feed the caption, mode and size into the nested CameraModel, which
 * the view binds to. Taps reach ShowCamera, which opens the camera page or a selector and passes
 * the result to Submit. Submit either uploads at once and stores the returned file id, or stores
 * the local path and uploads on a BeforeSave message. Setting Value from outside loads the image
 * through SetImage.
 */
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Models;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Camera : IContentView
    {
        /// <summary>
        /// Name becomes the caption. Mode is parsed by enum name and stays unchanged if parsing
        /// fails. Height or Width replace the model defaults of 100 and 200 only when positive, so
        /// 0 keeps the default.
        /// </summary>
        public override FieldSettings Field
        {
            get
            {
                return base.Field;
            }

            set
            {
                base.Field = value;
                if (Field != null)
                {
                    if (!Field.Name.IsNull())
                    {
                        Text = Field.Name;
                    }
                    if (Enum.TryParse(Field.Mode, out CameraMode mode))
                    {
                        this.Mode = mode;
                    }
                    if (Field.Height > 0)
                    {
                        Model.Height = Field.Height;
                    }
                    if (Field.Width > 0)
                    {
                        Model.Width = Field.Width;
                    }
                }
            }
        }
        public string FieldName
        {
            set
            {
                // Needs Field already assigned; this key is where the BeforeSave callback stores
                // the file id.
                Field.Field = value;
            }
        }
        public string Text
        {
            get
            {
                return this.Model.Text;
            }

            set
            {
                this.Model.Text = value;
                // Only fills a null field name, so a name from settings is kept. This setter reads
                // Field, so Field must exist before Text is set.
                if (Field.Name == null)
                {
                    Field.Name = value;
                }
            }
        }
        public bool IsUpload { get; set; }
        /// <summary>
        /// 显示模式
        /// </summary>
        public CameraMode Mode { get; set; } = CameraMode.OnlyCamera;
        /// <summary>
        /// 背景色
        /// </summary>
        public Color Color
        {
            get
            {
                return this.Model.BackgroundColor;
            }

            set
            {
                this.Model.BackgroundColor = value;
            }
        }
        /// <summary>
        /// 字体色
        /// </summary>
        public Color TextColor
        {
            get
            {
                return this.Model.TextColor;
            }

            set
            {
                this.Model.TextColor = value;
            }
        }
        /// <summary>
        /// 高度
        /// </summary>
        public double ImageHeight
        {
            get
            {
                return Model.Height;
            }

            set
            {
                this.Model.Height = value;
            }
        }
        /// <summary>
        /// 宽度
        /// </summary>
        public double ImageWidth
        {
            get
            {
                return Model.Width;
            }

            set
            {
                this.Model.Width = value;
            }
        }

        public bool IsAllowBlank
        {
            get { return this.Field.IsAllowBlank; }
            set
            {
                this.Field.IsAllowBlank = value;
            }
        }
        public override string Value
        {
            get
            {
                return base.Value;
            }

            set
            {
                // If the value is equal but no image is loaded yet, it still proceeds so the image
                // gets fetched.
                if (base.Value == value && Model.Image != null)//相等跳过
                {
                    return;
                }

                base.Value = value;
                if (!Value.IsNull())
                {
                    // SetImage is not awaited, so the setter returns before the image has loaded.
                    SetImage();
                }
                else
                {
                    this.Model.Image = null;
                    // Hiding the image makes IsButtonVisible true, so the button shows again.
                    this.Model.IsImageVisible = false;
                }
            }
        }

        private View _CustomContent;
        /// <summary>
        /// 自定义显示内容
        /// </summary>
        public View CustomContent
        {
            get
            {
                return _CustomContent;
            }

            set
            {
                // A null assignment is ignored and the current content stays.
                if (value == null)
                {
                    return;
                }
                _CustomContent = value;
                this.Content = value;
                value.Clicked(() =>
                {
                    ShowCamera();
                });
                value.BindingContext = Model;
                // Clears only the model caption; Field.Name stays, because the Text setter writes
                // it only when it is null.
                this.Text = null;
            }
        }
        public CameraModel Model { get; set; } = new CameraModel();
        public Camera()
        {
            Init();
            // Init runs before Field is assigned; the new field then takes the current caption as
            // its name and points back to this control.
            Field = A.Common.CreateField(null);
            Field.Name = this.Text;
            Field.Control = this;
        }
        public Camera(FieldSettings fs) : base(fs)
        {
            Init();
        }
        void Init()
        {
            // Must come before InitializeComponent, since TapCommand calls Parent.ShowCamera.
            Model.Parent = this;
            InitializeComponent();
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Binds whatever content is present on attach, including content loaded from XAML, to
            // the model.
            this.Content.BindingContext = Model;
        }
        private void Btn_Clicked(object sender, EventArgs e)
        {
            ShowCamera();
        }
        public void ShowCamera()
        {
            // Any mode other than OnlyCamera uses the selector; the chosen path is submitted with
            // a null id.
            if (Mode != CameraMode.OnlyCamera)
            {
                CameraPage.ShowSelector(this, Mode, Navigation, af =>
                {
                    Submit(null, new Cameras.CameraModel() { Path = af.FilePath });
                });
                return;
            }
            new CameraPage(this)
            {
                ImageSource = this.Model.Image,
                OnSubmit = (id, m) =>
                {
                    Submit(id, m);
                }
            }.Show(Navigation);
        }
        private async Task Submit(string id, Cameras.CameraModel m)
        {
            try
            {
                // The local path is shown first, so the preview stays even when an upload returns
                // no file.
                this.Model.Image = m.Path;
                this.Model.IsImageVisible = true;
                if (IsUpload)
                {
                    MessageBox.OpenProgress();
                    ApiFile file = await A.Request.UploadFilesAsync(new FileModel()
                    {
                        Field = Field,
                        FilePath = m.Path
                    });
                    MessageBox.CloseProgress();
                    // A missing result or empty id leaves Value unchanged.
                    if (file == null || file.Id.IsNull())
                    {
                        return;
                    }
                    // Writing base.Value bypasses this class's Value setter, so SetImage does not
                    // reload the image from the new id.
                    base.Value = file.Id;

                    await Maps.SetMapValueAsync(ControlMapState.Success, this, file.Id);

                    return;
                }
                Model.OnPropertyChanged("Image");
                // Without upload, the local path is the value until BeforeSave swaps it for a file
                // id.
                base.Value = m.Path;

                MyMessagingCenter.Subscribe(new MessagingParameter()
                {
                    Subscriber = this,
                    Message = "BeforeSave",
                    IsSync = true,
                    IsSingle = true,
                    Callback = cm =>
                    {
                        // Runs synchronously in the BeforeSave handler, with the camera page's id,
                        // which is null for selector images.
                        ApiFile file = A.Request.UploadFiles(new FileModel()
                        {
                            Id = id,
                            Field = Field,
                            FilePaths = new string[] { m.Path }
                        });
                        if (file == null || file.Id.IsNull())
                        {
                            return;
                        }
                        base.Value = file.Id;
                        Maps.SetMapValueAsync(ControlMapState.Success, this, file.Id);
                        // Writes the id into the message data under this field's key, so the save
                        // uses the id rather than the local path.
                        if (cm?.Data != null)
                        {
                            cm.Data[this.Field.Field] = file.Id;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Progress is only opened on the upload path, so only that path closes it here.
                if (IsUpload)
                {
                    MessageBox.CloseProgress();
                }
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        async Task SetImage()
        {
            try
            {
                ApiFile af = await ApiFile.ParseAsync(Value);
                // A failed parse or one without a URL keeps the current image.
                if (!af.IsSuccess || af.Url.IsNull())
                {
                    return;
                }
                this.Model.Image = af.Url;
                this.Model.IsImageVisible = true;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        public class CameraModel : IModel
        {
            public Camera Parent;
            public bool IsImageVisible
            {
                get
                {
                    return _IsImageVisible;
                }

                set
                {
                    _IsImageVisible = value;
                    // IsButtonVisible is derived from this flag, so its change is raised too.
                    OnPropertyChanged("IsImageVisible", "IsButtonVisible");
                }
            }
            public bool IsButtonVisible { get { return !IsImageVisible; } }
            public string Text
            {
                get
                {
                    return _Text;
                }

                set
                {
                    _Text = value;
                    OnPropertyChanged("Text");
                }
            }
            public Color BackgroundColor
            {
                get
                {
                    return _BackgroundColor;
                }

                set
                {
                    _BackgroundColor = value;
                    OnPropertyChanged("BackgroundColor");
                }
            }
            /// <summary>
            /// Default size, kept unless field settings give a positive height or width.
            /// </summary>
            double _Height = 100;
            public double Height
            {
                get
                {
                    return _Height;
                }

                set
                {
                    _Height = value;
                    OnPropertyChanged("Height");
                }
            }
            double _Width = 200;
            public double Width
            {
                get
                {
                    return _Width;
                }

                set
                {
                    _Width = value;
                    OnPropertyChanged("Width");
                }
            }
            public Color TextColor
            {
                get
                {
                    return _TextColor;
                }

                set
                {
                    _TextColor = value;
                    OnPropertyChanged("TextColor");
                }
            }

            public Command TapCommand
            {
                get
                {
                    // Builds a new Command on each read and relies on Parent, which Init sets.
                    return new Command(Parent.ShowCamera);
                }
            }

            private bool _IsImageVisible;
            private string _Text;
            private Color _BackgroundColor;
            private Color _TextColor;
        }
    }
}
