/*
 * Date comparison modes: after or before, each with an inclusive variant.
 */
namespace ObdeTec
{
    public enum DateContrastMode
    {
        After,
        AfterOrEqual,
        Before,
        BeforeOrEqual
    }
}
