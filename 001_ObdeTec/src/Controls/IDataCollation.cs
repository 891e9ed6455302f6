/*
 * Exposes a settable DataCollationList for types that carry data collations.
 */
using ObdeTec.Controls;
using WelretraCommon;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 資料彙整
    /// </summary>
    public interface IDataCollation
    {
       DataCollationList DataCollations { get; set; }
    }
}
