/*
 * One record as a settable string-to-string dictionary named Data.
 */
using System.Collections.Generic;

namespace ObdeTec
{
    public interface IData
    {
        Dictionary<string, string> Data { get; set; }  
    }
}
