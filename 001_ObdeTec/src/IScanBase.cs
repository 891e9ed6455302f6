/*
 * Scan settings: JavaScript text, control actions and a list of ZXing BarcodeFormat values, plus
 * triggers, maps and API settings.
 */
using System.Collections.Generic;
using ZXing;
using ObdeTec.Controls;

namespace ObdeTec
{
    public interface IScanBase : ITriggerList, IControlMap, IApiSetting
    {
        string JavaScript { get; }
        ControlActionList Actions { get; }
        List<BarcodeFormat> PossibleFormats { get; }
    }
}
