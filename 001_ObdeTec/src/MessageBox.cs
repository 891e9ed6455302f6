/*
 * Shows alerts, confirmation prompts, toasts, action sheets and loading indicators through static
 * methods, most of which hand their UI work to Common.MainInvoke. Alerts are raised on the last
 * page of the current page's navigation stack, falling back to the application's main page when no
 * current page is set. Loading indicators live in one shared dictionary keyed by the calling
 * member's name, so OpenProgress and CloseProgress called from the same method pair up. A second
 * OpenProgress while one indicator is showing takes over that indicator instead of opening
 * another.
 */
using Acr.UserDialogs;
using WelretraCommon;
using WelretraCommon.Essentials;
using ObdeTec.Interface;
using ObdeTec.Resources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    public class MessageBox
    {
        /// <summary>
        /// Text of the last alert that was dismissed; it is set only after the user closes the
        /// alert.
        /// </summary>
        private static string _PreMessage;
        /// <summary>
        /// True from the moment Show schedules an alert until that alert is dismissed.
        /// </summary>
        static bool IsRunning;

        /// <summary>
        /// Open loading indicators keyed by caller member name, filled by OpenProgress and emptied
        /// by CloseProgress, ClearProgress or the OpenProgress timeout.
        /// </summary>
        static Dictionary<string, IProgressDialog> Progresss = new Dictionary<string, IProgressDialog>();
        public static void Show(object obj, string title = null, Action act = null)
        {
            // A null object is passed on as a null message.
            Show(obj == null ? null : obj.ToString(), title, act);
        }
        public static void Show(string msg, string title = null, Action act = null)
        {
            if (msg.IsNull()) { return; }
            // A call is dropped only while an alert is open and its text equals the last dismissed
            // message. Show("A") finishing sets _PreMessage to "A", so a later Show("A") during an
            // open "B" alert is dropped. Two Show("B") calls in a row both go through because
            // _PreMessage is still "A".
            if (IsRunning && msg == _PreMessage) { return; }

            IsRunning = true;
            Common.MainInvoke(async () =>
            {
                // The top of the navigation stack is used so the alert appears over any pushed
                // page rather than the stack's root.
                Page p = (Common.PageInfo.CurrentPage ?? Application.Current.MainPage);
                IReadOnlyList<Page> nav = p?.Navigation.NavigationStack;
                if (nav != null && nav.Count > 0)
                {
                    p = nav.Last();
                }
                await p.DisplayAlert(title, msg, AppResources.confirm);
                // The flag is cleared before the callback runs, so the callback may itself call
                // Show.
                IsRunning = false;
                act?.Invoke();
                _PreMessage = msg;
            }, nameof(Show));
        }
        /// <summary>
        /// Same page choice as Show, but awaitable and without the repeated-message check.
        /// </summary>
        public async static Task ShowAsync(string msg, string title = null)
        {
            if (msg.IsNull()) { return; }
            await Common.MainInvokeAsync(async () =>
            {
                Page p = (Common.PageInfo.CurrentPage ?? Application.Current.MainPage);
                IReadOnlyList<Page> nav = p?.Navigation.NavigationStack;
                if (nav != null && nav.Count > 0)
                {
                    p = nav.Last();
                }
                await p.DisplayAlert(title, msg, AppResources.confirm);
            }, nameof(ShowAsync));
        }
        public static void Confirm(string title, string msg, Action act)
        {
            Common.MainInvoke(async () =>
            {
                // The action runs only when the confirm button is chosen, because DisplayAlert
                // then returns true.
                if (await (Common.PageInfo.CurrentPage ?? Application.Current.MainPage).DisplayAlert(title, msg, AppResources.confirm, AppResources.cancel))
                {
                    act();
                }
            }, nameof(Confirm));
        }
        /// <summary>
        /// Not marshalled to the main thread. An exception thrown while getting the page or
        /// starting the alert yields false, while a task that fails later is returned to the caller
        /// as it is. A null title is replaced by an empty string.
        /// </summary>
        public static Task<bool> ConfirmAsync(string title, string msg)
        {
            try
            {
                return (Common.PageInfo.CurrentPage ?? Application.Current.MainPage).DisplayAlert(title ?? string.Empty, msg, AppResources.confirm, AppResources.cancel);
            }
            catch
            {
                return Task.FromResult(false);
            }
        }
        public static void Toast(string msg, ToastLength tl = ToastLength.Short)
        {
            if (msg.IsNull()) { return; }
            Common.MainInvoke(() =>
            {
                try
                {
                    // A failure to resolve or call the platform toast service is logged and not
                    // rethrown.
                    DependencyService.Get<IToast>().Toast(msg, tl);
                }
                catch (Exception ex)
                {
                    ex.WriteError();
                }
            }, "Toast");
        }

        /// <summary>
        /// This is async void, so callers cannot await it and every exception is caught and logged
        /// here.
        /// </summary>
        public async static void OpenProgress(string title = null, [CallerMemberName] string memberName = null)
        {
            try
            {
                if (Common.IsLowAndroid) { return; }
                // The keys are copied with ToArray because the dictionary is changed inside the
                // loop. If any tracked indicator is showing, it is moved under this caller's name
                // and no new one opens, so this caller's CloseProgress hides it.
                foreach (string f in Progresss.Keys.ToArray())
                {
                    IProgressDialog p = Progresss[f];
                    if (p != null && p.IsShowing)
                    {
                        Progresss.Remove(f);
                        Progresss[memberName] = p;
                        return;
                    }
                }
                IProgressDialog progress = UserDialogs.Instance.Loading();
                progress.Title = title ?? string.Empty;
                progress.Show();
                Progresss[memberName] = progress;
                // Safety timeout: after ApiRequest.Timeout, an indicator still showing is hidden
                // and its entry removed, so a missing CloseProgress cannot leave it on screen.
                await Task.Delay(ApiRequest.Timeout);
                if (progress?.IsShowing ?? false)
                {
                    progress.Hide();
                    Progresss.Remove(memberName);
                    WelretraCommon.Essentials.Common.WriteLine("ProgressDialog Run TimeOut " + memberName);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteLine(ex.ToString());
            }
        }

        public static void CloseProgress([CallerMemberName] string memberName = null)
        {
            // An explicit null member name closes every indicator.
            if (memberName == null) { ClearProgress(); return; }
            Progresss.Get2(memberName)?.Hide();
            // Removing a name that has no entry leaves the dictionary unchanged.
            Progresss.Remove(memberName);
        }
        public static void ClearProgress()
        {
            foreach (IProgressDialog p in Progresss.Values)
            {
                p?.Hide();
            }
            Progresss.Clear();
        }
        /// <summary>
        /// True when at least one tracked indicator is currently showing, and false when none are
        /// tracked.
        /// </summary>
        public static bool IsProgressing
        {
            get
            {
                foreach (IProgressDialog p in Progresss.Values)
                {
                    if (p?.IsShowing ?? false) { return true; }
                }
                return false;
            }
        }
        public static void ActionSheet(string title, Action<int, string> action, params string[] buttons)
        {
            Common.MainInvoke(async () =>
            {
                try
                {
                    // Unlike the other dialogs, this uses CurrentPage with no fallback to
                    // MainPage. A failure is caught and logged below.
                    string str = await Common.PageInfo.CurrentPage.DisplayActionSheet(title, AppResources.cancel, null, buttons);
                    List<string> lis = new List<string>(buttons);
                    // The index is found in buttons, so cancel or dismissal gives -1 and a
                    // repeated button text gives its first index.
                    action(lis.IndexOf(str), str);
                }
                catch (Exception ex)
                {
                    ex.WriteError();
                }
            }, "ActionSheet");
        }
    }
}
