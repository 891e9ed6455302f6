/*
 * Lets the user draw a signature on a SignaturePadView, or view an already stored one, and hands
 * the result back to the Signature control that opened the page. The constructor copies the
 * placeholder appearance into a SignModel. When the page is first given a parent, Init builds the
 * view, adds a confirm toolbar item and shows any stored image. Confirming exports the drawing as
 * JPEG, optionally resizes and rotates it, saves and uploads it, then passes the id and bytes to
 * the control and pops the page. While the page is visible, a landscape control keeps the screen
 * in landscape.
 */
using ObdeTec.Controls;
using ObdeTec.Interface;
using ObdeTec.Resources;
using WelretraCommon;
using SignaturePad.Forms;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon.Essentials;
using WelretraCommon.Models;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePage : ContentPage
    {

        Signature Control;
        FieldSettings Field;
        ToolbarItem SubmitButton;
        public SignModel Model;
        SignaturePadView PadView;
        /// <summary>
        /// SignModel becomes the content's binding context in Init, so placeholder text, colour,
        /// size, rotation and margin come from the control's settings.
        /// </summary>
        public SignaturePage(Signature sign)
        {
            Control = sign;
            Field = sign.Field;
            Background = sign.PadBackgroundColor;
            Model = new SignModel
            {
                Text = sign.Placeholder,
                TextColor = sign.PlaceholderColor,
                FontSize = sign.PlaceholderSize,
                Rotation = sign.PlaceholderRotation,
                Margin = sign.PadMargin
            };
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Content is null only before the view has been built, so the first parent assignment
            // runs Init and later ones only reload the stored image.
            if (Content == null)
                Init();
            else
                LoadImage();
        }

        private void Init()
        {
            try
            {
                // Falls back to the compiled XAML when LoadXamlView returns false.
                if (!this.LoadXamlView())
                    InitializeComponent();
                PadView = Content.FindView<SignaturePadView>();
                Title = AppResources.Signature;
                BackgroundColor = Control.PadBackgroundColor;
                SubmitButton = new ToolbarItem
                {
                    Text = AppResources.confirm
                };
                SubmitButton.Clicked += Submit_Clicked;
                ToolbarItems.Add(SubmitButton);
                // Runs before the binding context is set; if a stored signature exists, it swaps
                // the confirm item for an edit item.
                LoadImage();
                Content.BindingContext = Model;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }


        /// <summary>
        /// Write-only switch: true shows the image and hides the placeholder text and pad, false
        /// does the reverse. The change notice names all three properties so the bound views
        /// refresh.
        /// </summary>
        bool ImageVisible
        {
            set
            {
                Model.IsVisible = Model.IsTextVisible = !value;
                Model.IsImageVisible = value;
                Model.OnPropertyChanged(nameof(Model.IsTextVisible), nameof(Model.IsVisible), nameof(Model.IsImageVisible));
            }
        }

        async void LoadImage()
        {
            try
            {
                // With no Source, the field's stored value is parsed as a file reference and its
                // URL is shown; otherwise Source is shown only when Value is set. A missing value
                // or a failed parse leaves the page in drawing mode.
                if (Control.Source == null)
                {
                    if ((Field?.Control?.Value).IsNull())
                        return;
                    var file = await ApiFile.ParseAsync(Field.Control.Value);
                    if (!file.IsSuccess)
                        return;
                    Model.Image = file.Url;
                }
                else
                {
                    if (Control.Value.IsNull())
                        return;
                    Model.Image = Control.Source;
                }
                ImageVisible = true;
                ToolbarItems.Clear();
                var Edit = new ToolbarItem
                {
                    Text = AppResources.edit
                };
                // Editing brings back the confirm item and hides the image so a new signature can
                // be drawn.
                Edit.Clicked += (s, e2) =>
                {
                    ToolbarItems.Clear();
                    ToolbarItems.Add(SubmitButton);
                    ImageVisible = false;
                };
                ToolbarItems.Add(Edit);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        async void Submit_Clicked(object sender, EventArgs e)
        {
            try
            {
                // The progress dialog is keyed by this method's name, and the finally block closes
                // it on every exit, including the early returns.
                MessageBox.OpenProgress(null, nameof(Submit_Clicked));
                //导出图片  
                var stream = await PadView.GetImageStreamAsync(SignatureImageFormat.Jpeg, Color.Black, Color.White, true, true);
                if (stream == null)
                    return;
                string fileId, path, ss;
                // The GUID names the local file and is sent as the upload Id; the id returned by
                // the upload then replaces it.
                fileId = Guid.NewGuid().ToString();
                path = FileManage.FilePath(nameof(Signature), fileId + ".jpg");
                ss = Path.GetDirectoryName(path);
                if (!Directory.Exists(ss))
                    Directory.CreateDirectory(ss);
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                stream.Close();
                stream.Dispose();
                // Resizing happens only when a width or height is positive. Rotation runs after
                // it, so the saved and uploaded bytes carry both changes.
                if (Control.UploadWidth > 0 || Control.UploadHeight > 0)
                    bytes = Common.CrossCommon.CompressImage(bytes, Control.UploadWidth, Control.UploadHeight);
                if (Control.Rotate != 0)
                    bytes = Common.CrossCommon.RotateImage(bytes, Control.Rotate);
                File.WriteAllBytes(path, bytes);
                fileId = (await A.Request.UploadFilesAsync(new FileModel
                {
                    Id = fileId,
                    Field = Field,
                    FilePaths = new[] { path },
                }))?.Id;
                // A missing or blank id shows an error and keeps the page open.
                if (string.IsNullOrWhiteSpace(fileId))
                {
                    MessageBox.Show("Signature Upload Error");
                    return;
                }
                Control.SetSignature(fileId, bytes);
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress(nameof(Submit_Clicked));
            }
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            // OnDisappearing clears this flag and restores portrait.
            Common.IsFixedHome = true;
            if (Control.IsLandscape == true)
            {
                Common.CrossCommon.Orientation(ScreenOrientation.Landscape);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Common.IsFixedHome = false;
            if (Control.IsLandscape == true)
            {
                Common.CrossCommon.Orientation(ScreenOrientation.Portrait);
            }
        }
    }
    /// <summary>
    /// The defaults show the text and the pad and hide the image, which is drawing mode.
    /// </summary>
    public class SignModel : IModel
    {
        public bool IsVisible { get; set; } = true;
        public bool IsTextVisible { get; set; } = true;
        public bool IsImageVisible { get; set; }
        public Thickness Margin { get; set; }
        public double Rotation { get; set; }
        public double FontSize { get; set; }
        public string Text { get; set; }
        public Color TextColor { get; set; }
    }
}
