/*
 * Navigation kinds with explicit values 0 to 17, so each name keeps a fixed number when stored or
 * compared as an integer.
 */
namespace ObdeTec
{
    /// <summary>
    /// 導覽類型
    /// </summary>
    public enum NavigationMode
    {
        Normal = 0,
        Pro = 1,
        ProData = 2,
        /// <summary>
        /// 開啟編輯表單自動新增模式
        /// </summary>
        New = 3,
        /// <summary>
        /// 開啟清單表單自動編輯模式
        /// </summary>
        Edit = 4,
        /// <summary>
        /// 回開列表式
        /// </summary>
        ReturnToList = 5,
        ReturnToRoot = 6,
        Template = 7,
        Query = 8,
        Pop = 9,
        Modal = 10,
        GridModal = 11,
        Popup = 12,
        PopupTemplate = 13,
        Url = 14,
        HtmlPage = 15,
        OpenFile = 16,
        /// <summary>
        /// Xaml is 17, the highest value.
        /// </summary>
        Xaml = 17
    }
}
