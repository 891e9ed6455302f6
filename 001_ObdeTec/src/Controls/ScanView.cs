/*
 * Makes any content view start a barcode scan when tapped. 500 ms after the view gets a parent, a
 * click handler that calls `ScanExtend.Scan` is attached to its content.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using static ObdeTec.Common;
namespace ObdeTec.Controls {
    public class ScanView : IContentView, IScan {
        public string MethodName { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        /// <summary>
        /// 條碼掃瞄
        /// </summary>
        public string JavaScript { get; set; }
        protected override async void OnParentSet() {
            base.OnParentSet();
            await Task.Delay(500);
            // Content that is not a `View` at the end of the delay gets no scan handler.
            if (Content is View view) {
                view.Clicked(() => ScanExtend.Scan(this));
            }
        }
        public List<BarcodeFormat> PossibleFormats { get; } = new List<BarcodeFormat>();
        public List<ScanItem> ScanItems { get; } = new List<ScanItem>();
    }
}
