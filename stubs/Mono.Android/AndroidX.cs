// Stand-in for AndroidX.Core: the notification builder, FileProvider and ContextCompat.
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new Notification();
            public Builder(Context context) { }
            public Builder(Context context, string channelId) { _n.ChannelId = channelId; }
            public Builder SetSmallIcon(int icon) { _n.SmallIcon = icon; return this; }
            public Builder SetWhen(long when) { _n.When = when; return this; }
            public Builder SetAutoCancel(bool autoCancel) { _n.AutoCancel = autoCancel; return this; }
            public Builder SetContentTitle(string title) { _n.Title = title; return this; }
            public Builder SetTicker(string tickerText) { _n.Ticker = tickerText; return this; }
            public Builder SetContentText(string text) { _n.Text = text; return this; }
            public Builder SetContentIntent(PendingIntent intent) { _n.ContentIntent = intent; return this; }
            public Builder SetNumber(int number) { _n.Number = number; return this; }
            public Notification Build() => _n;
        }
    }
}

namespace AndroidX.Core.Content
{
    /// <summary>
    /// GetUriForFile puts the absolute path straight after the authority with no check, while
    /// Android maps it through the provider's configured paths and throws for a file outside them.
    /// </summary>
    public static class FileProvider
    {
        /// <summary>content://authority/path of the file.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + file.AbsolutePath.Replace('\\', '/'));
    }

    public static class ContextCompat
    {
        public static Drawable GetDrawable(Context context, int id) => new Drawable { ResourceId = id };
    }
}
