/*
 * Holds a control's value both as a DateTime and as a string.
 */
using System;

namespace ObdeTec
{
    public interface IDateValue
    {
        DateTime Date { get; set; }
        string Value { get; set; }
    }
}
