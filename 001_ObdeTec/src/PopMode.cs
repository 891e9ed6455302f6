namespace ObdeTec
{
    /// <summary>
    /// How a page is opened.
    /// </summary>
    public enum PopMode
    {
        None,
        /// <summary>
        /// 子頁
        /// </summary>
        Normal,
        /// <summary>
        /// 跳出頁
        /// </summary>
        Modal
    }
}
