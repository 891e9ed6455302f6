/*
 * Captures a photo for a form control, or shows the control's existing photo, and hands the result
 * back. After construction, Show puts the page on screen. OnParentSet then runs Init, which either
 * starts a capture or loads the stored image named by _guid. OpenCamera reads device-matched
 * CameraSettings to pick either the Plugin.Media path (OpenCamera1) or the Xamarin.Essentials
 * MediaPicker path (OpenCamera2, with optional rotation). Each path sets a fresh _guid, fills
 * Model and sets IsNew, and Submit_Clicked reports these only when IsNew is set. The static
 * ShowSelector decides between camera, album or a chooser that calls ShowSelector again with a
 * concrete mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using System.IO;
using ObdeTec.Controls;
using ObdeTec.Views;
using System.Threading.Tasks;
using WelretraCommon.Models;
using WelretraCommon;
using static ObdeTec.Controls.Cameras;

namespace ObdeTec.Views
{
    /// <summary>
    /// 拍照
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : ContentPage
    {
        /// <summary>
        /// Control being edited: its Value supplies the default image name, receives the new name
        /// on submit when no OnSubmit is set, and its IsEnabled decides whether editing buttons
        /// show.
        /// </summary>
        public IControl Con;
        /// <summary>
        /// Set only after a capture succeeds, so submitting without taking a photo leaves Con.Value
        /// and OnSubmit untouched.
        /// </summary>
        bool IsNew=false;
        /// <summary>
        /// 是否上傳
        /// </summary>
        public bool IsUpload = true;

        /// <summary>
        /// 儲存在本機之圖片名稱
        /// </summary>
        string _guid;

        /// <summary>
        /// 是否不壓縮
        /// </summary>
        public bool IsUncompressed { get; set; } = false;

        /// <summary>
        /// When set and _guid is not empty, Init shows this source directly instead of loading the
        /// stored file.
        /// </summary>
        public ImageSource ImageSource;

        /// <summary>
        /// Raised from the finally block of Submit_Clicked, so listeners hear it even when
        /// submitting throws; Show relies on it to restore the main page on low Android.
        /// </summary>
        public event EventHandler Submited;

        /// <summary>
        /// 傳回設定值
        /// </summary>
        public Action<string, CameraModel> OnSubmit;

        /// <summary>
        /// Filled by OpenCamera1 or OpenCamera2 with the captured file's path and display source,
        /// then passed to OnSubmit.
        /// </summary>
        CameraModel Model = new CameraModel();

        /// <summary>
        /// When null and compression is on, OpenCamera1 builds a CompressImage from Con?.Field for
        /// each capture.
        /// </summary>
        public CompressImage Compress { get; set; } = null;

        public Image Image
        {
            get { return this.UserImage; }
        }

        public CameraPage()
        {
            InitializeComponent();
        }
        public CameraPage(bool IsNull)
        {

        }
        /// <summary>
        /// A null guid falls back to Con.Value; passing string.Empty, as ShowSelector does, keeps
        /// the control's current value from being used.
        /// </summary>
        public CameraPage(IControl c, string guid = null)
        {
            InitializeComponent();

            Con = c;

            _guid = guid ?? Con.Value;

            //VIEW 值需要是完整的圖片
            if ((c as Cameras)?.IsUncompressed == true
                || c?.Field?.Mode == "Uncompressed"
                )
            { IsUncompressed = true; }

            // A disabled control makes the page view-only by hiding the submit and retake buttons.
            if (!Con.IsEnabled)
            {
                this.BtnSubmit.IsVisible = false;
                this.BtnRemake.IsVisible = false;

            }
        }
        /// <summary>
        /// Runs each time the page is attached to a parent, after a 500 ms delay.
        /// </summary>
        async System.Threading.Tasks.Task Init()
        {
            await Task.Delay(500);
            this.Title = "拍照";
            //圖片已經存在，直接選取檔案，沒有的話才需拍攝
            if (_guid.IsNull())
            {
                // The returned bytes are not used here; the capture reaches the page through
                // UserImage and Model.
                OpenCamera();
            }
            else
            {
                //IOS模擬器的需要
                if (ImageSource is not null)
                {
                    UserImage.Source = ImageSource;
                    return;
                }

                // Loads the image stored under _guid; a null result leaves UserImage empty.
                ImageSource source = await FileManage.ParseImageSourceAsync(_guid);
                if (source is not null)
                { UserImage.Source = source; }
            }

        }
        /// <summary>
        /// 開啟拍照功能
        /// </summary>
        /// <returns>傳回檔案</returns>
        public async Task<byte[]> OpenCamera()
        {
            try
            {

                await Plugin.Media.CrossMedia.Current.Initialize();

                if (!Plugin.Media.CrossMedia.Current.IsCameraAvailable || !Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
                {
                    await this.DisplayAlert("No Camera", ":( No camera available.", "OK");
                    return null;
                }

                // Each CameraSettings child may hold RuntimePlatform, Sign and Rotate elements; a
                // missing RuntimePlatform matches every platform.
                var Settings = Common.ControlXaml?.Root?.Element("CameraSettings")?.Elements();
                if (Settings != null && Settings.Count() > 0)
                {
                    // Example: "Maker Phone Physical ModelX"; Sign parts are matched as substrings
                    // of this text.
                    string device = $"{DeviceInfo.Manufacturer} {DeviceInfo.Name} {DeviceInfo.DeviceType} {DeviceInfo.Model}";
                    foreach (var Setting in Settings)
                    {

                        string Platform = Setting.Element("RuntimePlatform")?.Value;
                        if (Platform == null || Platform == Device.RuntimePlatform)
                        {
                            string Sign = Setting.Element("Sign")?.Value;
                            // A setting is skipped when any non-empty comma-separated Sign part is
                            // absent from device, so Sign "Maker,ModelX" applies only when both
                            // appear.
                            if (!Sign.IsNull()
                                && Sign.Split(',').Any(s => s.Length > 0 && device.IndexOf(s) == -1))
                            {
                                continue;
                            }


                            // The first matching setting decides: a parseable Rotate such as "90"
                            // goes to OpenCamera2 with rotation, otherwise OpenCamera2 without it;
                            // later settings are not read.
                            if (float.TryParse(Setting.Element("Rotate")?.Value, out var rotate))
                            {
                                return await OpenCamera2(rotate);
                            }
                            return await OpenCamera2();
                        }
                    }
                }
                // Reached when no settings exist or none matched.
                return await OpenCamera1();
            }
            catch (Exception exc)
            {
                // Failures are logged and shown to the user, and the caller gets null.
                WelretraCommon.Essentials.Common.WriteError(exc);
                MessageBox.Show(exc.Message);
                return null;
            }
        }
        public async Task<byte[]> OpenCamera1()
        {
            // A new name per capture, so a retake replaces the earlier name; it also names the
            // stored file "<guid>.jpg".
            this._guid = Guid.NewGuid().ToString();

            var options = new Plugin.Media.Abstractions.StoreCameraMediaOptions
            {
                Directory = "camera",
                Name = _guid + ".jpg"
            };

            // Compression settings are written into options unless the control asked for the full
            // image.
            if (!IsUncompressed)
            {
                (Compress ?? new CompressImage(Con?.Field))
                    .SetOptions(options);
            }

            var file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(options);

            // A null file ends the capture with IsNew, Model and UserImage unchanged, though _guid
            // is already replaced.
            if (file == null)
                return null;

            System.IO.Stream stream = file.GetStream();
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);

            Model.Path = file.Path;

            if (UserImage != null)
                UserImage.Source = Model.Source = ImageSource.FromStream(() =>
                {
                    return new MemoryStream(bytes);
                });

            IsNew = true;
            file.Dispose();

            return bytes;
        }
        public async Task<byte[]> OpenCamera2(float? rotate = null)
        {
            // The cache file below is named from the picker's FileName, not from this guid; only
            // the guid is reported on submit.
            this._guid = Guid.NewGuid().ToString();

            FileResult file = await MediaPicker.CapturePhotoAsync();
            if (file != null)
            {
                string path = Path.Combine(FileSystem.CacheDirectory, file.FileName);
                using
                (var stream = await file.OpenReadAsync())
                using (var ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);

                    var bytes = ms.ToArray();
                    // Rotation is applied to the bytes before they are written and returned.
                    if (rotate != null) { bytes = Common.CrossCommon.RotateImage(bytes, rotate.Value); }

                    // Overwrites any cache file of the same name.
                    File.WriteAllBytes(path, bytes);

                    Model.Path = path;
                    if (UserImage != null)
                        UserImage.Source = Model.Source = path;
                    IsNew = true;

                    return bytes;
                }
            }
            // Cancelling returns null, with _guid replaced but IsNew and Model unchanged.
            return null;

        }
        /// <summary>
        /// 開啟
        /// </summary>
        public void Show(INavigation nav)
        {
            // On low Android the page replaces MainPage instead of being pushed, and the previous
            // MainPage is restored 1000 ms after each Submited.
            if (Common.IsLowAndroid)
            {
                Page mp = Application.Current.MainPage;
                Application.Current.MainPage = this;
                this.Submited += async (s, e) =>
                {
                    await Task.Delay(1000);
                    Application.Current.MainPage = mp;
                };
            }
            else
            {
                nav?.PushAsync(this);
            }
        }
        /// <summary>
        /// 關閉
        /// </summary>
        public void Close()
        {
            // Only pops on the path where Show pushed the page; on low Android the Submited
            // handler restores the main page instead.
            if (!Common.IsLowAndroid)
                this.Navigation.PopAsync();
        }

        private void Submit_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (IsNew)
                {
                    if (OnSubmit is not null)
                    {
                        OnSubmit(_guid, Model);
                    }
                    else
                    {
                        // Without a callback the new image name becomes the control's value.
                        Con.Value = _guid;
                    }
                }

                // The page closes whether or not a new photo was taken.
                Close();

            }
            catch (Exception exc)
            {
                WelretraCommon.Essentials.Common.WriteError(exc);
            }
            finally
            {
                this.Submited?.Invoke(this, null);
            }

        }


        private void ReCamera_Clicked(object sender, EventArgs e)
        {
            // Retake: a successful capture replaces _guid, Model and the shown image.
            OpenCamera();
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Parent becomes null when the page is removed; Init runs only on attachment.
            if (Parent == null)
                return;

            Init();
        }
        /// <summary>
        /// Entry point for choosing a photo source; success receives an ApiFile describing the
        /// chosen or captured file(s).
        /// </summary>
        public static async void ShowSelector(IControl c, CameraMode mode, INavigation nav, Action<ApiFile> success, bool IsUncompressed = false)
        {
            try
            {

                switch (mode)
                {
                    case CameraMode.OnlyCamera:
                        await Task.Delay(500);
                        // string.Empty keeps Con.Value from being used as _guid; Init then checks
                        // it with IsNull.
                        new CameraPage(c, string.Empty)
                        {
                            IsUpload = false,
                            OnSubmit = (g, m) =>
                            {
                                try
                                {
                                    // Id is the capture's guid; FilePath and Url both hold the
                                    // local path.
                                    ApiFile file = new ApiFile()
                                    {
                                        Id = g,
                                        FilePath = m.Path,
                                        Url = m.Path,
                                        FileName = System.IO.Path.GetFileName(m.Path),
                                    };

                                    success(file);

                                }
                                catch (Exception e)
                                {
                                    WelretraCommon.Essentials.Common.WriteError(e);
                                }

                            }
                        }.Show(nav);
                        return;
                    case CameraMode.OnlyPhoto:
                        List<FileModel> PhotoList = await FileManage.PickPhotosAsync(c.Field, IsUncompressed);
                        if (PhotoList?.Count > 0)
                        {
                            // Example: three picked photos give Files with three entries, and the
                            // outer FilePath and FileName copy the first entry.
                            ApiFile file = new ApiFile();
                            foreach (FileModel f in PhotoList)
                            {
                                file.Files.Add(new ApiFile()
                                {
                                    FilePath = f.FilePath,
                                    FileName = System.IO.Path.GetFileName(f.FilePath)
                                });
                            }

                            if (file.Files.Count > 0)
                            {
                                file.FilePath = file.Files[0].FilePath;
                                file.FileName = file.Files[0].FileName;
                            }
                            // Called only when at least one photo was picked; a null or empty list
                            // ends silently.
                            success(file);
                        }
                        return;
                    default:
                        // A custom "CamerasSelector" view from the shared control XAML replaces
                        // the default action sheet when defined.
                        View view = Common.ControlXaml?.XamlView("CamerasSelector");
                        if (view == null)
                        {
                            var actions = new[] { "相簿", "拍照" };
                            // The first action opens the album; any other result, including
                            // dismissal text, opens the camera.
                            MessageBox.ActionSheet("請選擇", (i, r) =>
                            {
                                if (r == actions[0])
                                {
                                    ShowSelector(c, CameraMode.OnlyPhoto, nav, success, IsUncompressed);
                                }
                                else
                                {
                                    ShowSelector(c, CameraMode.OnlyCamera, nav, success, IsUncompressed);
                                }
                            }, actions);
                            return;
                        }

                        var dialog = new MyPopup(view);
                        dialog.Show();

                        // The view binds to OpenPhoto and OpenCamera; each closes the popup before
                        // calling ShowSelector again with a concrete mode.
                        view.BindingContext = new
                        {
                            OpenPhoto = new Command(() =>
                            {
                                dialog.Close();
                                ShowSelector(c, CameraMode.OnlyPhoto, nav, success, IsUncompressed);
                            }),
                            OpenCamera = new Command(() =>
                            {
                                dialog.Close();
                                ShowSelector(c, CameraMode.OnlyCamera, nav, success, IsUncompressed);
                            }),
                        };
                        break;
                }
            }
            catch (Exception e)
            {
                // Being async void, the method has no awaiting caller, so errors are only logged
                // here.
                WelretraCommon.Essentials.Common.WriteError(e);
            }
        }



    }
}
