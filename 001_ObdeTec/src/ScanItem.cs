/*
 * Holds the settings of a scan entry as a non-visual element: API endpoint and builder, accepted
 * barcode formats, scan type, script, triggers, maps and actions. It contains only properties and
 * has no logic of its own. PossibleFormats starts as an empty list rather than null, and assigning
 * it replaces the list.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System.Collections.Generic;
using ZXing;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    /// 扫描基础
    /// </summary>
    public class ScanItem : Element, IScanBase, ITriggerList, IControlMap, IApiSetting
    {
        #region 实现接口

        public string Api { get; set; }

        /// <summary>
        /// API生成器
        /// </summary>
        public ApiBuilder ApiBuilder { get; set; }

        /// <summary>
        /// 可读写的二维码的格式。
        /// </summary>
        private List<BarcodeFormat> _possibleFormats = new List<BarcodeFormat>();

        /// <summary>
        /// 可读写的二维码的格式
        /// </summary>
        public List<BarcodeFormat> PossibleFormats
        {
            get
            {
                return this._possibleFormats;
            }
            set
            {
                this._possibleFormats = value;
            }
        }

        public ScanType ScanType { get; set; }

        /// <summary>
        /// 脚本执行
        /// </summary>
        public string JavaScript { get; set; }

        /// <summary>
        /// 事件
        /// </summary>
        public TriggerList MyTriggers { get; } = new TriggerList();

        /// <summary>
        /// Maps and Actions are created with the item and cannot be replaced.
        /// </summary>
        public ControlMapList Maps { get; } = new ControlMapList();
        public ControlActionList Actions { get; } = new ControlActionList();

        #endregion 实现接口
    }
}
