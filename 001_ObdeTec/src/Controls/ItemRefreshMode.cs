namespace ObdeTec.Controls
{
    public enum ItemRefreshMode
    {
        /// <summary>
        /// 刷新本項
        /// </summary>
        Refresh,
        /// <summary>
        /// 移除本項
        /// </summary>
        Remove
    }
}
