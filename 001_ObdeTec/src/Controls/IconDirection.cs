/*
 * Which side an icon sits on: Left, the default, or Right.
 */
namespace ObdeTec.Controls
{
    public enum IconDirection
    {
        Left,
        Right
    }
}
