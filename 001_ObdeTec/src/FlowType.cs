/*
 * Flow operation kinds; None is not first, so the default zero value is Pass.
 */
namespace ObdeTec
{
    public enum FlowType
    {
        /// <summary>
        /// 轉辦
        /// </summary>
        Pass,
        Reject,
        Plus,
        Counter,
        Cancel,
        Revoke,
        History,
        ProcessDiagram,
        Submit,
        None,
        Diagram
    }
}
