/*
 * Turns a size-and-quality format string into media plugin options for picking or capturing
 * photos, and falls back to app settings for any missing part.
 */
using System.Linq;
using Xamarin.Forms;
using WelretraCommon;
namespace ObdeTec
{
    public class CompressImage
    {
        public int Width;            //最大宽度
        public int Height;           //最大高度
        public int Quality = 100;    //压缩质量
        FieldSettings Field;

        /// <summary>
        /// Builds new pick options on each read from the current Width and Quality.
        /// </summary>
        public Plugin.Media.Abstractions.PickMediaOptions PickMediaOptions
        {
            get
            {
                return new Plugin.Media.Abstractions.PickMediaOptions
                {
                    MaxWidthHeight = Width,
                    PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight,
                    CompressionQuality = Quality
                };
            }
        }

        /// <summary>
        /// Writes the same limits into a camera options object supplied by the caller.
        /// </summary>
        public void SetOptions(Plugin.Media.Abstractions.StoreCameraMediaOptions option)
        {
            option.MaxWidthHeight = Width;
            option.PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight;
            option.CompressionQuality = Quality;
        }

        public CompressImage()
        {
        }

        public CompressImage(FieldSettings fs = null)
        {
            Field = fs;
            Init(Field?.Format);
        }

        public CompressImage(string format)
        {
            Init(format);
        }

        void Init(string format)
        {
            // The format is "WxH,Q", and the x may be either case. For example, "800x600,80" gives
            // Width 800, Height 600 and Quality 80. An empty size part uses the PhotoWidth and
            // PhotoHeight settings, 1280 and 720 by default, and a format with no comma takes
            // Quality from the Quality setting. A non-numeric part leaves the current value, so
            // "800" on its own leaves Height at 0.
            var items = (format ?? string.Empty).Split(',').ToList();
            var sys = Common.Xaml;
            if (items.Count < 1 || items[0].IsNull())
            {
                Width = int.Parse(sys.GetSetting("PhotoWidth", "1280"));
                Height = int.Parse(sys.GetSetting("PhotoHeight", "720"));
            }
            else
            {
                var sp = items[0].ToUpper().Split('X');

                if (int.TryParse(sp[0], out int w))
                {
                    Width = w;
                }
                if (sp.Length > 1 && int.TryParse(sp[1], out int h))
                {
                    Height = h;
                }
            }

            if (items.Count < 2)
            {
                Quality = int.Parse(sys.GetSetting("Quality", "100"));
            }
            else
            {
                if (int.TryParse(items[1], out int q))
                {
                    Quality = q;
                }
            }
        }
    }
}
