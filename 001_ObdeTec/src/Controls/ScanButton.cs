/*
 * Image button that starts a barcode scan through `ScanExtend.Scan` on every click, passing itself
 * as the `IScan` source. It also exposes script, API, action, map and trigger settings. When it is
 * attached to a parent, it registers itself as a custom view through `SetCustomView`.
 */
using WelretraCommon;
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using static ObdeTec.Common;

namespace ObdeTec.Controls {
    public class ScanButton : ImageButton, IScan, ICustomView {
        public string ControlName { get; set; }
        public string JavaScript { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        public ControlActionList Actions { get; } = new ControlActionList();
        public ControlMapList Maps { get; } = new ControlMapList();
        public TriggerList MyTriggers { get; } = new TriggerList();
        /// <summary>
        /// These lists are get-only and created once, so they are filled by adding items rather
        /// than by assigning a new list.
        /// </summary>
        public List<BarcodeFormat> PossibleFormats { get; } = new List<BarcodeFormat>();
        public List<ScanItem> ScanItems { get; } = new List<ScanItem>();
        public ScanButton() {
            Source = "icon_scan";
            // A transparent background leaves only the scan icon visible.
            BackgroundColor = Color.Transparent;
            Clicked += (s, e) => ScanExtend.Scan(this);
        }
        protected override void OnParentSet() {
            base.OnParentSet();
            this.SetCustomView();
        }
    }
}
