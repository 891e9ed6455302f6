/*
 * Mobile event kinds, with None as the default zero value.
 */
namespace ObdeTec
{
    public enum MobileEvent
    {
        None,
        Change,
        KeyDown,
        OpenProgram,
        Sum
    }
}
