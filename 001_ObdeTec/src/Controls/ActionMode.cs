using WelretraCommon;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 動作模式
    /// </summary>
    public enum ActionMode
    {
        /// <summary>
        /// 呼叫欄位內函式
        /// </summary>
        Method,
        /// <summary>
        /// Reads or sets a property.
        /// </summary>
        Property,
        /// <summary>
        /// 合計
        /// </summary>
        Sum,
        /// <summary>
        /// Datas選取的數量
        /// </summary>
        SelectedCount,
        /// <summary>
        /// Datas的數量
        /// </summary>
        DatasCount,
        /// <summary>
        /// Data and request actions.
        /// </summary>
        SetDatas,
        Post,
        Put,
        Delete,
        Update,
        Navigation,
        MessagingCenter,
        ChangeTitle,
        ChangeVisible,
        ChangeAllowBlank,
        /// <summary>
        /// 執行JavaScript
        /// </summary>
        JavaScript,
        /// <summary>
        /// Reads the location.
        /// </summary>
        Location,
        /// <summary>
        /// 回上一頁
        /// </summary>
        Pop,
        /// <summary>
        /// 回清單頁
        /// </summary>
        ReturnToList,
        /// <summary>
        /// 更新清單
        /// </summary>
        RefreshList,
        /// <summary>
        /// Other refresh and file actions.
        /// </summary>
        RefreshCurrent,
        OpenFile,
        Refresh,
    }
}
