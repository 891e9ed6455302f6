namespace ObdeTec.Controls
{
    /// <summary>
    /// 啟動條件
    /// </summary>
    public enum ControlMapState
    {
        None,
        /// <summary>
        /// All runs in every state.
        /// </summary>
        All,
        /// <summary>
        /// 之前
        /// </summary>
        Before,
        /// <summary>
        /// 之後
        /// </summary>
        After,
        /// <summary>
        /// Parent page set.
        /// </summary>
        ParentSet,
        /// <summary>
        /// 來源改變
        /// </summary>
        Changed,
        Ready,
        /// <summary>
        /// 載入完成
        /// </summary>
        Loaded,
        /// <summary>
        /// Result of a call.
        /// </summary>
        Success,
        Fail,
        /// <summary>
        /// 訊息
        /// </summary>
        Message,
        /// <summary>
        /// 已設定來源無內容調用方法
        /// </summary>
        Null,
        /// <summary>
        /// 顯示操作
        /// </summary>
        Appearing,
        /// <summary>
        /// 切換不同分頁時觸發
        /// </summary>
        Disappearing,
        Error,
        True,
        False,
    }

}
