/*
 * Icon-button variant of the scan control that sends its click to `ScanExtend.Scan`. It has
 * `MethodName`, API, format and item settings, but no actions, maps, triggers or parent-set
 * registration.
 */
using Acr.UserDialogs;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using static ObdeTec.Common;

namespace ObdeTec.Controls
{
    public class ScanButton2 : IconButton, IScan
    {
        public string MethodName { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; } = new();
        public List<ScanItem> ScanItems { get; } = new();
        public ScanButton2()
        {
            Source = "icon_scan";
            Clicked += (s, e) => ScanExtend.Scan(this);
        }
    }
}
