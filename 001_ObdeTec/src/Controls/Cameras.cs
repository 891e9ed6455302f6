/*
 * Shows a horizontal strip of photo thumbnails followed by an add tile, and keeps the field's
 * Value as the server file group id. Setting Value reloads the strip, either from that id or from
 * file data held in Value itself. Each picked photo is added to both the shown list and a pending
 * list. Pending photos are uploaded together on the parent form's BeforeSave event, or right after
 * each pick when the field has no parent. A successful upload writes the returned id back without
 * reloading the strip. Deleting a thumbnail asks for confirmation, and removes the file on the
 * server when it has a server id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObdeTec.Resources;
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Models;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// A strip of photos with an add button. Value is the server file group id; new photos are
    /// kept locally and uploaded on BeforeSave (at once without a parent form).
    /// </summary>
    public class Cameras : IContentView
    {
        /// <summary>
        /// A photo just taken: its local path and the image shown.
        /// </summary>
        public class CameraModel
        {
            public string Path { get; set; }
            public ImageSource Source { get; set; }
        }

        /// <summary>
        /// Id is the server file id and is null for a photo added locally. View is the thumbnail,
        /// which sits in _Main before the add tile.
        /// </summary>
        class Item
        {
            public string Id, Path;
            public View View;
        }

        private StackLayout _Main = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 5 };
        private View _NewButton;
        private List<Item> _Items = new List<Item>();
        /// <summary>
        /// Holds the photos still to be uploaded. Each entry is also in _Items, so removing a photo
        /// must update both lists.
        /// </summary>
        private List<Item> _Pending = new List<Item>();
        /// <summary>
        /// True when no BeforeSave hook was found, so photos are uploaded as soon as they are
        /// picked.
        /// </summary>
        private bool _IsUpload;

        public CameraMode Mode { get; set; } = CameraMode.Normal;

        /// <summary>
        /// Photos are uploaded as taken, without compression.
        /// </summary>
        public bool IsUncompressed { get; set; }

        /// <summary>
        /// Photos shown, including those not uploaded yet.
        /// </summary>
        public int Count => _Items.Count;

        public override string Value
        {
            get => base.Value;
            set
            {
                // An equal value returns early, so the strip is not rebuilt and pending photos are
                // kept.
                if (base.Value == value) return;
                base.Value = value;
                // Not awaited; LoadFiles catches and logs its own errors.
                _ = LoadFiles();
            }
        }

        public Cameras(FieldSettings fs) : base(fs)
        {
            _NewButton = new StackLayout()
            {
                BackgroundColor = Color.LightGray, WidthRequest = 80, HeightRequest = 80,
                Children = { new Image() { Source = "icon_camera_48px", WidthRequest = 40, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.CenterAndExpand } }
            };
            _NewButton.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(Add_Tapped) });
            _Main.Children.Add(_NewButton);
            Content = new ScrollView() { Orientation = ScrollOrientation.Horizontal, Content = _Main };
            Init();
        }

        async void Init()
        {
            // Field settings are given time to be completed before the save hook is looked for.
            await Task.Delay(300);
            if (Field?.Parent != null)
                Field.Parent.Event.AddEvent(EventType.BeforeSave, UploadFiles);
            else _IsUpload = true;
        }

        void Add_Tapped()
        {
            if (!IsEnabled || IsReadOnly) return;
            CameraPage.ShowSelector(this, Mode, Navigation, af =>
            {
                var files = af.Files.Count > 0 ? af.Files : new List<ApiFile> { af };
                // A picked result with an empty Files list counts as a single file.
                files.Each(f => _Pending.Add(AddItem(null, f.FilePath)));
                if (_IsUpload) UploadFiles();
            }, IsUncompressed);
        }

        Item AddItem(string id, string path)
        {
            var m = new Item() { Id = id, Path = path };
            var img = new Image() { WidthRequest = 80, HeightRequest = 80, Aspect = Aspect.AspectFill };
            // The image source is resolved asynchronously and then set on the main thread.
            FileManage.ParseImageSourceAsync(path).ContinueWith(t => Common.MainInvoke(() => img.Source = t.Result));
            img.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => Delete(m)) });
            m.View = img;
            _Items.Add(m);
            // Inserting at Count - 1 keeps the add tile last.
            _Main.Children.Insert(_Main.Children.Count - 1, img);
            // The add tile hides once the limit is reached; for example, MaxLength 3 with three
            // photos hides it. A null or zero MaxLength means there is no limit.
            _NewButton.IsVisible = !(Field?.MaxLength > 0 && _Items.Count >= Field.MaxLength);
            return m;
        }

        void Delete(Item m)
        {
            if (!IsEnabled || IsReadOnly) return;
            MessageBox.Confirm(null, AppResources.confirmdelete, () =>
            {
                _Items.Remove(m);
                _Pending.Remove(m);
                _Main.Children.Remove(m.View);
                // One photo fewer is always below any limit, so the tile can be shown again.
                _NewButton.IsVisible = true;
                // Only a file already stored in a group is deleted on the server. A pending photo
                // is just dropped.
                if (!m.Id.IsNull() && !Value.IsNull())
                    A.Request.GetListAsync("file/file/deleteSingle?id=" + Value + "&fileId=" + m.Id, ApiMethod.Delete);
            });
        }

        async Task LoadFiles()
        {
            try
            {
                // Clearing both lists also discards photos that were never uploaded.
                _Items.Each(i => _Main.Children.Remove(i.View));
                _Items.Clear();
                _Pending.Clear();
                if (Value.IsNull()) return;
                // When Value holds JSON or a list, it is parsed directly; any other value is taken
                // as an id and fetched.
                var afd = Value.IsJson() || Value.IsList()
                    ? await ApiFile.ParseAsync(Value)
                    : await ApiFile.ParseAsync(await A.Request.GetAsync("file/file/get?id=" + Value));
                afd.Files.Each(f => AddItem(f.Id, f.Url));
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }

        /// <summary>
        /// Sends the photos not uploaded yet, appending them to the group when one exists.
        /// </summary>
        void UploadFiles()
        {
            try
            {
                // With nothing pending, no request is sent and Value stays unchanged.
                if (_Pending.Count == 0) return;
                var file = A.Request.UploadFiles(new FileModel()
                {
                    Field = Field,
                    Data = Value.IsNull() ? null : new Dictionary<string, string> { { "id", Value } },
                    FilePaths = _Pending.Select(p => p.Path).ToArray(),
                });
                // On failure the pending list is kept, so the next save tries the same files
                // again.
                if (file == null || file.Id.IsNull())
                {
                    MessageBox.Show("上傳文件失敗,請檢查錯誤文檔");
                    return;
                }
                // Setting base.Value skips the override, so LoadFiles is not triggered and the
                // current thumbnails stay.
                base.Value = file.Id;
                _Pending.Clear();
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }

        /// <summary>
        /// Lets the user choose between the album and the camera: with a "CamerasSelector" view in
        /// the control settings (buttons bound to OpenPhoto and OpenCamera), else an action sheet.
        /// </summary>
        public static void ShowPhotoSelector(Action showCamera, Action showPhoto)
        {
            View view = Common.ControlXaml?.XamlView("CamerasSelector");
            // When no selector view is configured, the action sheet is used instead.
            if (view == null)
            {
                MessageBox.ActionSheet("請選擇", (i, r) =>
                {
                    // Any reply other than 相簿 runs showCamera.
                    if (r == "相簿") showPhoto(); else showCamera();
                }, "相簿", "拍照");
                return;
            }
            var dialog = new MyPopup(view);
            // OpenPhoto and OpenCamera are exposed for the view's bindings. Each closes the popup
            // before running its action.
            view.BindingContext = new
            {
                OpenPhoto = new Command(() => { dialog.Close(); showPhoto(); }),
                OpenCamera = new Command(() => { dialog.Close(); showCamera(); }),
            };
            dialog.Show();
        }
    }
}
