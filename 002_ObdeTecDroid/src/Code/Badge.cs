/*
 * Shows an app-launcher badge count next to a notification. Each public entry point ends in
 * ExecuteBadge. It first posts the notification, if one is given, through the system
 * NotificationManager. It then looks up this package's launcher activity and sends the
 * BADGE_COUNT_UPDATE broadcast with the count, package name and that class name. Counts are
 * clamped to 0–99 first. Nothing is stored between calls; each call builds its own notification
 * and broadcast.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.Core.App;
using ObdeTec.Droid;
using WelretraCommon;
namespace ObdeTec.Droid.Code
{
    public class Badge
    {
        /// <summary>
        /// Builds a fixed-text auto-cancelling notification and posts it under ID 10086. The same
        /// num is passed as both counts, so the badge shows num after clamping.
        /// </summary>
        public static void SetSamSungBadgeNum(Context context, int num)
        {
            NotificationCompat.Builder builder = new NotificationCompat.Builder(context)
                .SetSmallIcon(Resource.Drawable.welretra)
                .SetWhen(1000)
                .SetAutoCancel(true)
                ;

            builder.SetContentTitle("test");
            builder.SetTicker("test");
            builder.SetContentText("test");
            Android.App.Notification notification = builder.Build();
            SendBadgeNotification(notification, 10086, context, num, num);
        }

        public static void ResetBadgeCount(Context context)
        {
            // A null notification makes SetNotification post nothing. Only the broadcast with
            // count 0 goes out, which clears the badge.
            SendBadgeNotification(null, 0, context, 0, 0);
        }
        /// <summary>
        /// 发送通知栏Notification的同时设置右上角Badge数字。
        /// </summary>
        public static void SendBadgeNotification(Notification notification, int notifyID, Context context, int thisNotifyCount, int count)
        {
            // Clamps the badge count: zero or negative becomes 0, and anything above 99 becomes
            // 99. For example, 150 gives 99 and -3 gives 0.
            if (count <= 0)
            {
                count = 0;
            }
            else
            {
                count = Math.Max(0, Math.Min(count, 99));
            }

            ExecuteBadge(context, notification, notifyID, thisNotifyCount, count);
        }
        /// <summary>
        /// 执行操作，这个函数做两件事，1.发送通知栏notification通知，2 设置右上角Badge数字。
        /// </summary>
        public static void ExecuteBadge(Context context, Notification notification, int notificationId, int thisNotificationCount, int count)
        {
            // The notification is posted before the launcher lookup. It still appears even when
            // the broadcast is skipped because no launcher class was found.
            SetNotification(notification, notificationId, context);
            String launcherClassName = GetLauncherClassName(context);
            if (launcherClassName == null)
            {
                return;
            }
            // The receiver of this broadcast identifies the badge by the package name and the
            // fully qualified launcher activity class.
            Intent intent = new Intent("android.intent.action.BADGE_COUNT_UPDATE");
            intent.PutExtra("badge_count", count);
            intent.PutExtra("badge_count_package_name", context.PackageName);
            intent.PutExtra("badge_count_class_name", launcherClassName);
            context.SendBroadcast(intent);
        }

        /// <summary>
        /// 设置通知栏显示Notification
        /// </summary>
        protected static void SetNotification(Notification notification, int notificationId, Context context)
        {
            // A null notification is allowed and means badge-only. ResetBadgeCount relies on this.
            if (notification != null)
            {
                //绑定的通知栏图标和通知栏点击跳转action在调用方都已经设置，这里不再重复了。
                NotificationManager notificationManager = (NotificationManager)context.GetSystemService("notification");
                notificationManager.Notify(notificationId, notification);
            }
        }
        /// <summary>
        /// 获取包名+类名 eg:com.example.android.badgenotify.HomeActivity
        /// </summary>
        protected static String GetLauncherClassName(Context context)
        {
            Android.Content.PM.PackageManager packageManager = context.PackageManager;
            Intent mainIntent = new Intent(Intent.ActionMain);
            mainIntent.SetPackage(context.PackageName);
            mainIntent.AddCategory(Intent.CategoryLauncher);
            // Finds the activity in this package that answers ACTION_MAIN with CATEGORY_LAUNCHER,
            // using MatchDefaultOnly first.
            Android.Content.PM.ResolveInfo launcherResolveInfo = packageManager.ResolveActivity(mainIntent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);
            if (launcherResolveInfo == null)
            {
                // Retries without flags, so a launcher activity without the DEFAULT category is
                // also found.
                launcherResolveInfo = packageManager.ResolveActivity(mainIntent, 0);
            }
            return launcherResolveInfo.ActivityInfo.Name;
        }
    }
}
