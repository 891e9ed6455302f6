// Stand-in for ZXing.Net.Mobile.Forms: scanner and barcode image views, the codes read and drawn by ZXing.Net.
using System.IO;
using StbImageWriteSharp;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerView : View
    {
        public event ScanResultDelegate OnScanResult;
        public bool IsScanning { get; set; }
        public MobileBarcodeScanningOptions Options { get; set; }

        /// <summary>Host hook: decodes the encoded image the camera sees and, while scanning, raises OnScanResult.</summary>
        public Result ScanImage(byte[] image)
        {
            var result = MobileBarcodeScanner.Decode(image, Options);
            if (result != null && IsScanning) OnScanResult?.Invoke(result);
            return result;
        }
    }

    public class ZXingDefaultOverlay : Grid
    {
        /// <summary>
        /// These are plain properties that nothing displays, unlike ZXing.Net.Mobile.Forms, whose
        /// default overlay shows the top and bottom texts and a flash button.
        /// </summary>
        public string TopText { get; set; }
        public string BottomText { get; set; }
        public bool ShowFlashButton { get; set; }
    }

    public class ZXingBarcodeImageView : Image
    {
        public static readonly BindableProperty BarcodeFormatProperty = Create(nameof(BarcodeFormat), typeof(BarcodeFormat), BarcodeFormat.QR_CODE);
        public static readonly BindableProperty BarcodeValueProperty = Create(nameof(BarcodeValue), typeof(string), null);
        public static readonly BindableProperty BarcodeOptionsProperty = Create(nameof(BarcodeOptions), typeof(EncodingOptions), null);

        static BindableProperty Create(string name, System.Type type, object value) =>
            BindableProperty.Create(name, type, typeof(ZXingBarcodeImageView), value, propertyChanged: (b, o, n) => ((ZXingBarcodeImageView)b).Draw());

        public BarcodeFormat BarcodeFormat { get => (BarcodeFormat)GetValue(BarcodeFormatProperty); set => SetValue(BarcodeFormatProperty, value); }
        public string BarcodeValue { get => (string)GetValue(BarcodeValueProperty); set => SetValue(BarcodeValueProperty, value); }
        public EncodingOptions BarcodeOptions { get => (EncodingOptions)GetValue(BarcodeOptionsProperty); set => SetValue(BarcodeOptionsProperty, value); }

        void Draw()
        {
            if (string.IsNullOrEmpty(BarcodeValue)) return;
            var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat, Options = BarcodeOptions ?? new EncodingOptions() }.Write(BarcodeValue);
            var ms = new MemoryStream();
            // The pixels are BGRA; black and white read the same as RGBA.
            new ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, ColorComponents.RedGreenBlueAlpha, ms);
            var png = ms.ToArray();
            Source = ImageSource.FromStream(() => new MemoryStream(png));
        }
    }
}
