// Stand-in for Android.App: activities, services and notifications as plain objects that keep their values.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Application : Context
    {
        static Application s_context;
        public static Context Context => s_context ?? (s_context = new Application());
    }

    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Application Application => (Application)Application.Context;
        public Window Window { get; } = new Window();
        public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; } = Android.Content.PM.ScreenOrientation.Unspecified;
        public bool IsFinishing { get; private set; }

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnNewIntent(Intent intent) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual void Finish() => IsFinishing = true;

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            intent.RequestCode = requestCode;
            StartActivity(intent);
        }
    }

    /// <summary>How the host drives activities as Android would, and sees what the app asked of the device.</summary>
    public static class Instrumentation
    {
        /// <summary>Intents the app started or broadcast, oldest first.</summary>
        public static List<Intent> Started { get; } = new List<Intent>();
        /// <summary>What ending the process does.</summary>
        public static Action Exit = () => System.Environment.Exit(0);

        /// <summary>Creates the activity and calls its OnCreate; call it on the main thread.</summary>
        public static Activity Launch(Type activityType, Intent intent = null)
        {
            var a = (Activity)Activator.CreateInstance(activityType);
            a.Intent = intent ?? new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
            a.OnCreate(null);
            Firebase.Messaging.FirebaseMessagingService.Start(activityType.Assembly);
            return a;
        }

        public static void NewIntent(Activity activity, Intent intent) { activity.Intent = intent; activity.OnNewIntent(intent); }

        /// <summary>Starts the intent's activity over the current one; returns the activity now on top. A single-top activity
        /// asked for again with ClearTop takes the intent in OnNewIntent, as Android hands it on.</summary>
        public static Activity StartActivity(Activity current, Intent intent)
        {
            if (current?.GetType() == intent.Component && intent.Flags.HasFlag(ActivityFlags.ClearTop)
                && intent.Component.GetCustomAttributes(typeof(ActivityAttribute), false) is ActivityAttribute[] a && a.Length > 0 && a[0].LaunchMode == Android.Content.PM.LaunchMode.SingleTop)
            {
                NewIntent(current, intent);
                return current;
            }
            return Launch(intent.Component, intent);
        }
        public static void ActivityResult(Activity activity, int requestCode, Result resultCode, Intent data) => activity.OnActivityResult(requestCode, resultCode, data);
    }

    public class Service : Context { }

    public class AlertDialog { }

    public class Notification
    {
        public int SmallIcon, Number;
        public long When;
        public bool AutoCancel;
        public string ChannelId, Title, Text, Ticker;
        public PendingIntent ContentIntent;
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public bool ShowBadge { get; private set; }
        public void SetShowBadge(bool showBadge) => ShowBadge = showBadge;
    }

    public class NotificationManager
    {
        /// <summary>Notifications shown in the status bar by their id; the host shows them and taps them.</summary>
        public Dictionary<int, Notification> Posted { get; } = new Dictionary<int, Notification>();
        public Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();
        /// <summary>As on Android 8 and later, a notification is posted only in a channel the app created.</summary>
        public void Notify(int id, Notification notification) { if (notification.ChannelId != null && Channels.ContainsKey(notification.ChannelId)) Posted[id] = notification; }
        public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;
    }

    [Flags]
    public enum PendingIntentFlags { CancelCurrent = 0x10000000, Mutable = 0x2000000, Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public class PendingIntent
    {
        public Intent Intent { get; private set; }
        public PendingIntentFlags Flags { get; private set; }
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent, Flags = flags };
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool DirectBootAware { get; set; }
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
    }
}
