namespace ObdeTec
{
    /// <summary>
    /// Points in a form's life where events fire.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// 存檔前
        /// </summary>
        BeforeSave,
        /// <summary>
        /// 存檔後
        /// </summary>
        AfterSave,
        /// <summary>
        /// 取得表單資料後
        /// </summary>
        AfterQuery,
        /// <summary>
        /// 畫面顯示
        /// </summary>
        Appearing,
        /// <summary>
        /// 登入成功後
        /// </summary>
        Logined,
        /// <summary>
        /// 登出
        /// </summary>
        Logout,
        /// <summary>
        /// 主頁設置後
        /// </summary>
        ParentSet,
        /// <summary>
        /// Raised when the page is ready.
        /// </summary>
        Ready,
    }
}
