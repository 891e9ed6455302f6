/*
 * Adds a confirm dialog and a busy indicator; both reach the main page through OnMain, which runs
 * the action inline when no D.Delegate is set.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace WelretraCommon
{
    /// <summary>Essentials.MessageBox plus a confirm dialog and a busy indicator (Page.IsBusy while any tag is open).</summary>
    public class MessageBox : Essentials.MessageBox
    {
        static readonly HashSet<string> Tags = new HashSet<string>();

        static void OnMain(Action a) => (D.Delegate?.InvokeOnMainThread ?? (x => x()))(a);

        public static void Confirm(string title, string msg, Action ok) => OnMain(async () =>
        {
            var page = Application.Current?.MainPage;
            if (page != null && await page.DisplayAlert(title, msg, "確定", "取消")) ok?.Invoke();
        });

        public static void OpenProgress(string title = null, string tag = null)
        {
            lock (Tags) Tags.Add(tag ?? "");
            OnMain(() => { if (Application.Current?.MainPage is Page p) p.IsBusy = true; });
        }

        public static void CloseProgress(string tag = null)
        {
            bool busy;
            // Counting under the lock and posting only the result keeps the page busy until every
            // tag is closed. A null tag is the shared "" tag, and a tag opened twice needs one
            // close.
            lock (Tags) { Tags.Remove(tag ?? ""); busy = Tags.Count > 0; }
            OnMain(() => { if (Application.Current?.MainPage is Page p) p.IsBusy = busy; });
        }
    }
}
