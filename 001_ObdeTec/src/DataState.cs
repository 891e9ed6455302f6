/*
 * Form data states with explicit values, View at 0 through Modal at 4.
 */
using WelretraCommon;

namespace ObdeTec
{
    /// <summary>
    /// 表單資料狀態
    /// </summary>
    public enum DataState
    {
        View = 0,
        New = 1,
        Edit = 2,
        Query = 3,
        Modal = 4,
    }
}
