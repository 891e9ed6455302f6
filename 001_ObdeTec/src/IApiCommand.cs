/*
 * Exposes a read-only ApiCommandList for types that carry API commands.
 */
using ObdeTec.Controls;

namespace ObdeTec
{
    public interface IApiCommand
    {
        ApiCommandList ApiCommands { get; }
    }
}
