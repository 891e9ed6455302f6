/*
 * Opens the ZXing camera scanner with its default overlay and two lines of guidance text, then
 * passes the scanned text to the callback.
 */
using ObdeTec.Interface;
using System;
using Xamarin.Forms;

namespace ObdeTec.Droid.Code
{
    public class Qrcode : QrcodeInterface
    {
        public async void OpenQrcode(Action<string> result)
        {
            ZXing.Mobile.MobileBarcodeScanner.Initialize(MainActivity.ThisActivity.Application);
            var scanner = new ZXing.Mobile.MobileBarcodeScanner();
            scanner.UseCustomOverlay = false;
            scanner.TopText = "Hold the camera up to the barcode\nAbout 6 inches away";
            scanner.BottomText = "Wait for the barcode to automatically scan!";
            var scanResult = await scanner.Scan();
            // Passes null when the scan returns no result.
            result.Invoke(scanResult?.Text);
        }
    }
}
