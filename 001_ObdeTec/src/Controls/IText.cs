/*
 * Minimal contract for anything exposing a readable and writable Text string.
 */
namespace ObdeTec.Controls
{
    public interface IText
    {
        string Text { get; set; }
    }
}
