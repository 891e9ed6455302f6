/*
 * Two expand modes: One, the default zero value, and Multiple.
 */
using System;

namespace ObdeTec.Controls
{
    public enum ExpandMode
    {
        One,
        Multiple
    }
}
