/*
 * Shows a message as a toast for a given ToastLength.
 */
namespace ObdeTec.Interface
{
    public interface IToast
    {
        void Toast(string message, ToastLength tl);
    }

}
