/*
 * Scan kinds: All, the default, then Number, Json, Url and Guid.
 */
using System;
using WelretraCommon;

namespace ObdeTec
{
    public enum ScanType
    {
        All,
        Number,
        Json,
        Url,
        Guid
    }
}
