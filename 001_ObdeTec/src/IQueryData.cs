/*
 * Holds query data as a settable string-to-string dictionary.
 */
using System.Collections.Generic;

namespace ObdeTec
{
    public interface IQueryData
    {
        Dictionary<string, string> QueryData { get; set; }
    }
}
