using System.Web;

namespace ObdeTec
{
    /// <summary>
    /// 查詢條件語法類型
    /// </summary>
    public enum QueryType
    {
        /// <summary>
        /// None adds no condition.
        /// </summary>
        None,
        /// <summary>
        /// =
        /// </summary>
        Equal,
        /// <summary>
        /// between
        /// </summary>
        Between,
        /// <summary>
        /// 不等於
        /// </summary>
        UnEqual,
        /// <summary>
        /// like
        /// </summary>
        Like,
        /// <summary>
        /// Negated like and a value list.
        /// </summary>
        NotLike,
        In
    }
}
