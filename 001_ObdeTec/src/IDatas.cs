/*
 * Several records, each a string-to-string dictionary, in a settable list.
 */
using System.Collections.Generic;

namespace ObdeTec
{
    public interface IDatas
    {
        List<Dictionary<string, string>> Datas { get; set; }
    }
}
