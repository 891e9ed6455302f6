/*
 * Models an image layout as a tagged list of item models. Each item takes its size and background
 * from the owning ImageLayout, loads its picture when Path is set, and on click asks that layout
 * to open its ApiFile. Changes are announced through OnPropertyChanged so bound views refresh.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using System;
using Image = Xamarin.Forms.Image;

namespace ObdeTec.Controls
{
    public class ImageLayoutModel : IModel
    {
        public ObservableCollection<ImageLayoutItemModel> ItemsSource { set; get; } = new ObservableCollection<ImageLayoutItemModel>();
        private string _Tag = null;
        public string Tag
        {
            get => _Tag; set
            {
                _Tag = value;
                // IsTagVisible is derived from Tag, so both changes are raised together.
                OnPropertyChanged(nameof(Tag), nameof(IsTagVisible));
            }
        }

        public bool IsTagVisible => !Tag.IsNull();
    }

    public class ImageLayoutItemModel : IModel
    {
        ImageLayout Parent;
        private string _Path;
        public Command Click
        {
            get
            {
                return new Command(Clicked);
            }
        }

        public double Width { get; set; }
        public double Height { get; set; }
        public Color BackgroundColor { get; set; }
        public ApiFile  ApiFile { set; get; }
        public string FilePath { set; get; }
        public string FileName { set; get; }
        public string  Path
        {
            get
            {
                return _Path;
            }
            set
            {
                _Path = value;
                // The load is not awaited, so the setter returns before Image is replaced and the
                // Image notification follows once parsing completes.
                Init();
                async void Init()
                {
                    Image = await FileManage.ParseImageSourceAsync(value);
                    OnPropertyChanged(nameof(Image));
                }
            }
        }
        /// <summary>
        /// Size and background are copied once here, so later changes on the layout do not reach
        /// existing items.
        /// </summary>
        public ImageLayoutItemModel(ImageLayout l)
        {
            Parent = l;
            Width = Parent.ImageWidth;
            Height = Parent.ImageHeight;
            BackgroundColor = Parent.ImageBackgroundColor;
        }
        void Clicked()
        {
            
            try
            {
                Parent.OpenFile(ApiFile);
            }
            catch(Exception ex)
            {
                // Errors from opening the file are logged here instead of leaving the command.
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
    }
}
