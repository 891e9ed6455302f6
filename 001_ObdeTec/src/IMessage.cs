/*
 * Contract for anything that carries a settable message name.
 */
namespace ObdeTec
{
    public interface IMessage
    {
        string MessageName { get; set; }
    }
}
