/*
 * Scan contract that adds a list of ScanItem entries to IScanBase.
 */
using System.Collections.Generic;

namespace ObdeTec
{
    public interface IScan : IScanBase, ITriggerList, IControlMap, IApiSetting
    {
        List<ScanItem> ScanItems { get; }
    }
}
