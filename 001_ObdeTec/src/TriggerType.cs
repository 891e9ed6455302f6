namespace ObdeTec
{
    /// <summary>
    /// 觸發點
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// None never fires.
        /// </summary>
        None,
        /// <summary>
        /// 單筆儲存前執行
        /// </summary>
        BeforeSave,
        /// <summary>
        /// 單筆儲存後執行
        /// </summary>
        AfterSave,
        /// <summary>
        /// 多筆儲存前執行
        /// </summary>
        BeforeAllSave,
        /// <summary>
        /// 多筆儲存後執行
        /// </summary>
        AfterAllSave,
        /// <summary>
        /// 顯示前
        /// </summary>
        Appearing,
        /// <summary>
        /// 點擊
        /// </summary>
        Click,
        /// <summary>
        /// 變更後
        /// </summary>
        Changed,
        /// <summary>
        /// Load stages for page, API and items.
        /// </summary>
        BeforeReady,
        Ready,
        AfterApiLoad,
        ItemReady,
        ParentSet
    }
}
