/*
 * Date value compared against another value, named by ContrastName, under a ContrastMode, with a
 * message for a failed comparison.
 */
namespace ObdeTec
{
    /// <summary>
    /// 日期大小比對
    /// </summary>
    public interface IDateContrast: IDateValue
    {
        /// <summary>
        /// 比對對像名稱
        /// </summary>
        string ContrastName { get; set; }
        DateContrastMode ContrastMode { get; set; }
        string ContrastFailMessage { get; set; }
    }
}
