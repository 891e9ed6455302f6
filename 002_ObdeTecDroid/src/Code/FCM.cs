/*
 * Receives Firebase Cloud Messaging events and turns them into local notifications.
 * MyFirebaseMessagingService stores each new push token and shows a notification for every
 * incoming message. Fcm.SendNotification builds a notification whose tap reopens MainActivity,
 * with the message data serialized into an intent extra. Fcm.NotificationClicked later reads that
 * extra back and passes it to Common.PushNotification. The static msgText holds the last Play
 * Services check result.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.OS;
using AndroidX.Core.App;
using Firebase.Messaging;
using ObdeTec.Droid;
using ObdeTec.Droid.Code;
using ObdeTec.Models;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
namespace ObdeTec.Droid.Code
{
    [Service(DirectBootAware = true, Exported = true, Enabled = true)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]

    public class MyFirebaseMessagingService : FirebaseMessagingService
    {

        public override void OnNewToken(string FcmToken)
        {
            base.OnNewToken(FcmToken);
            // Stores the refreshed token so it can be sent with later requests. It replaces any
            // earlier token.
            UserDatas.SavePustToken(FcmToken);
        }
        public override void OnMessageReceived(RemoteMessage message)
        {
            try
            {
                //读取系统通知
                var notify = message?.GetNotification();
                // A message without a notification part, or with a null body, is still shown,
                // using fixed fallback text. Its data payload travels on either way.
                if (notify != null && !notify.Body.IsNull())
                {
                    Fcm.SendNotification(this, notify.Title, notify.Body, message.Data);
                }
                else
                {
                    try
                    {
                        Fcm.SendNotification(this, "Null Title", "Null Content", message.Data);
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {
            }
        }

        public override void OnDeletedMessages()
        {
            base.OnDeletedMessages();
        }
    }
    public class Fcm
    {
        public readonly static int NOTIFICATION_ID = 100;
        public static string msgText;
        public static NotificationManager _notificationManager;

        /// <summary>
        /// Besides the result, this sets msgText. It holds the resolvable error string, a fixed
        /// unsupported message, or an available message.
        /// </summary>
        public static bool IsPlayServicesAvailable(Activity a)
        {
            var resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(a);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    msgText = GoogleApiAvailability.Instance.GetErrorString(resultCode);
                else
                {
                    msgText = "This device is not supported";
                }
                return false;
            }
            else
            {
                msgText = "Google Play Services is available.";
                return true;
            }
        }
        public static void SendNotification(Context cxt, string title, string content, IDictionary<string, string> data = null, int? badge = null)
        {
            try
            {
                Intent intent = new Intent(cxt, typeof(MainActivity));
                // ClearTop brings an existing MainActivity to the front instead of stacking a new
                // one over it.
                intent.AddFlags(ActivityFlags.ClearTop);
                if (!data.IsNull())
                {
                    intent.SetAction("My_Remote_Notification");
                    // Keys and values are converted to strings and serialized into one extra.
                    // NotificationClicked reads it back by the same action and key names.
                    intent.PutExtra("My_Remote_Notification_Data", data.ToDictionary(k => k.Key.ToString(), v => v.Value.ToString()).Serialize());
                }

                // From Android 12 a PendingIntent must declare its mutability, so Mutable is added
                // there. CancelCurrent replaces any earlier intent with this request code.
                PendingIntentFlags flag = Build.VERSION.SdkInt >= BuildVersionCodes.S ?
                PendingIntentFlags.Mutable | PendingIntentFlags.CancelCurrent :
                    PendingIntentFlags.CancelCurrent;
                // Request code 0 is used every time. Together with CancelCurrent, only the newest
                // notification's data is delivered when tapped.
                PendingIntent pendingIntent = PendingIntent.GetActivity(Android.App.Application.Context, 0, intent, flag);

                string channelId = cxt.GetString(Resource.String.channel_notification_id);

                NotificationCompat.Builder notifyBuilder =
                        new NotificationCompat.Builder(cxt, channelId)
                        .SetSmallIcon(Resource.Drawable.welretra)
                        .SetContentTitle(title)
                        .SetContentText(content)
                        .SetAutoCancel(true)
                        .SetContentIntent(pendingIntent);
                if (badge.HasValue)
                {
                    // The count goes on the notification itself; launchers that read it can show
                    // it as a badge.
                    notifyBuilder.SetNumber(badge.Value);
                }
                NotificationManager notificationManager = (NotificationManager)cxt.GetSystemService(Context.NotificationService);

                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // From Android O, notifications need a channel. Creating an existing channel
                    // again is allowed and keeps its settings.
                    NotificationChannel notificationChannel = new NotificationChannel(channelId, "FCM Notifications", NotificationImportance.Default);
                    notificationChannel.SetShowBadge(true);
                    notificationManager.CreateNotificationChannel(notificationChannel);
                }
                // ID 0 is fixed, so each notification replaces the one before it.
                notificationManager.Notify(0, notifyBuilder.Build());
            }
            catch (Exception e)
            {
                e.WriteError();
            }
        }
        public static void NotificationClicked(Intent intent)
        {
            try
            {
                // Intents from other sources are ignored. Only intents built by SendNotification
                // carry this action.
                if (intent.Action != "My_Remote_Notification")
                {
                    return;
                }

                string data = intent.Extras.GetString("My_Remote_Notification_Data");
                // A missing extra yields null, which is passed through. A null Extras bundle
                // throws and is logged.
                Common.PushNotification(data?.ToDictionary());
            }
            catch (Exception e)
            {
                e.WriteError();
            }
        }
    }
}
