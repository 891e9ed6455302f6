/*
 * Toast duration: Long, the default zero value, or Short.
 */
namespace ObdeTec
{
    public enum ToastLength
    {
        Long,
        Short
    }
}
