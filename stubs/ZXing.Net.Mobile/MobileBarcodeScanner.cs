// Stand-in for ZXing.Net.Mobile: the camera is an image that the host gives; ZXing.Net decodes it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using StbImageSharp;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class MobileBarcodeScanner
    {
        /// <summary>Host hook: the image (PNG, JPEG, BMP...) the camera sees when Scan is called; null cancels.</summary>
        public static Func<Task<byte[]>> HostImage;

        public static void Initialize(object application) { }

        public bool UseCustomOverlay { get; set; }
        public string TopText { get; set; }
        public string BottomText { get; set; }

        public async Task<Result> Scan(MobileBarcodeScanningOptions options = null)
        {
            var image = HostImage == null ? null : await HostImage();
            return image == null ? null : Decode(image, options);
        }

        /// <summary>Decodes the first barcode in an encoded image; null when none is found.</summary>
        public static Result Decode(byte[] image, MobileBarcodeScanningOptions options = null)
        {
            var img = ImageResult.FromMemory(image, ColorComponents.RedGreenBlueAlpha);
            var reader = new BarcodeReaderGeneric();
            if (options?.PossibleFormats?.Count > 0) reader.Options.PossibleFormats = options.PossibleFormats;
            return reader.Decode(new RGBLuminanceSource(img.Data, img.Width, img.Height, RGBLuminanceSource.BitmapFormat.RGBA32));
        }
    }
}
