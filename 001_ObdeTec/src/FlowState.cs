/*
 * Seven flow states, from Submit and Approve through Plus and History.
 */
namespace ObdeTec
{
    /// <summary>
    /// 流程狀態
    /// </summary>
    public enum FlowState
    {
        Submit,
        Approve,
        Return,
        Reject,
        Notify,
        Plus,
        History
    }
}
