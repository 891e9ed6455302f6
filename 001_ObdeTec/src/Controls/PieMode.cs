namespace ObdeTec.Controls
{
    /// <summary>
    /// 顯示類型
    /// </summary>
    public enum PieMode
    {
        /// <summary>
        /// What a pie slice shows.
        /// </summary>
        All,
        Value,
        Percentage
    }
}
