namespace ObdeTec.Controls
{
    /// <summary>
    /// How a label shows its text.
    /// </summary>
    public enum LabelMode
    {
        Normal,
        Url,
        LocationMap,
        /// <summary>
        /// 取消標籤
        /// </summary>
        NoTag,
        /// <summary>
        /// 只保留標籤
        /// </summary>
        OnlyTag,
        Number
    }

}
