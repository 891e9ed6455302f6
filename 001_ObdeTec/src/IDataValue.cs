/*
 * Describes a data-backed view whose value comes from a format, a script or field settings.
 */
using ObdeTec.Controls;

namespace ObdeTec
{
    public interface IDataValue : IData
    {
        string Format { get; set; }
        string JavaScript { get; set; }
        FieldSettings Field { get; set; }
        bool IsBindData { set; }
    }
}
