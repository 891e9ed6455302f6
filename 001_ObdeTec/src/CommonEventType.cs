/*
 * Two common event kinds: OpenProgram and HomeAppearing, with OpenProgram as zero.
 */
namespace ObdeTec
{
    public enum CommonEventType
    {
        OpenProgram,
        HomeAppearing,
    }
}
