/*
 * Passes message boxes, with an optional title and callback, and short toasts straight on to
 * D.Delegate.
 */
using System;

namespace WelretraCommon.Essentials
{
    /// <summary>Messages through the app's hooks (D.Delegate).</summary>
    public class MessageBox
    {
        public static void Show(string msg, string title = null, Action callback = null) => D.Delegate.Show(msg, title, callback);

        public static void Toast(string msg) => D.Delegate.Toask(msg);
    }
}
