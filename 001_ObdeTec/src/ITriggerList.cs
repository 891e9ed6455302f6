/*
 * Exposes the read-only TriggerList named MyTriggers.
 */
namespace ObdeTec
{
    public interface ITriggerList
    {
        TriggerList MyTriggers { get; }
    }
}
