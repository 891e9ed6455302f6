/*
 * Shows a toast near the bottom of the screen, 120 units up, whose content is a large blue
 * TextView instead of the default toast look.
 */
using Android.Graphics;
using Android.Widget;
using ObdeTec.Interface;
namespace ObdeTec.Droid.Code
{
    public class MessageBoxDroid : IToast
    {
        [System.Obsolete]
        public void Toast(string message, ToastLength tl)
        {
            Toast toast = new Toast(Android.App.Application.Context);
            toast.SetGravity(Android.Views.GravityFlags.Bottom, 0, 120);
            // Any value other than Short maps to the long duration.
            toast.Duration = tl == ToastLength.Short ? Android.Widget.ToastLength.Short : Android.Widget.ToastLength.Long;
            TextView tv = new TextView(Android.App.Application.Context);
            tv.Text = message;
            tv.TextSize = 30;
            tv.SetTextColor(Color.Blue);
            toast.View = tv;
            toast.Show();
        }
    }
}
