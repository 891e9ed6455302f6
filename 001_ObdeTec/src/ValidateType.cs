namespace ObdeTec
{
    /// <summary>
    /// 驗證類型
    /// </summary>
    public enum ValidateType
    {
        /// <summary>
        /// 無
        /// </summary>
        None,
        /// <summary>
        /// Enabled turns checks on.
        /// </summary>
        Enabled
    }

}
