// Stand-in for Firebase.Messaging and Android.Gms.Common: no Google Play services on this device; Firebase gives the install a token
// and hands it, and the messages sent to it, to the app's messaging service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        readonly Notification _notification;
        public RemoteMessage(IDictionary<string, string> data, string title = null, string body = null)
        {
            Data = data ?? new Dictionary<string, string>();
            if (title != null || body != null) _notification = new Notification { Title = title, Body = body };
        }
        public IDictionary<string, string> Data { get; }
        public Notification GetNotification() => _notification;

        public class Notification : Java.Lang.Object
        {
            public string Title { get; internal set; }
            public string Body { get; internal set; }
        }
    }

    public class FirebaseMessagingService : Android.App.Service
    {
        /// <summary>This install's token: made on its first start and kept in the app's data folder.</summary>
        public static string Token { get; private set; }

        /// <summary>The app's service that takes messaging events, as the manifest declares it.</summary>
        static FirebaseMessagingService AppService(Assembly app) =>
            app.GetTypes().Where(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && t.GetCustomAttributes<Android.App.IntentFilterAttribute>()
                .Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT"))).Select(t => (FirebaseMessagingService)Activator.CreateInstance(t)).FirstOrDefault();

        /// <summary>At the app's start: a new install gets a token, which goes to the app's service.</summary>
        public static void Start(Assembly app)
        {
            var f = Path.Combine(Android.Content.Context.AppDataDir, "firebase_token");
            if (File.Exists(f)) { Token = File.ReadAllText(f); return; }
            Directory.CreateDirectory(Android.Content.Context.AppDataDir);
            File.WriteAllText(f, Token = Guid.NewGuid().ToString("N"));
            AppService(app)?.OnNewToken(Token);
        }

        /// <summary>A message sent to this install reaches the app's service.</summary>
        public static void Deliver(Assembly app, RemoteMessage message) => AppService(app)?.OnMessageReceived(message);

        public virtual void OnNewToken(string token) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public virtual void OnDeletedMessages() { }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        public int IsGooglePlayServicesAvailable(Android.Content.Context context) => ConnectionResult.ServiceMissing;
        public bool IsUserResolvableError(int errorCode) => errorCode == ConnectionResult.ServiceMissing;
        public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "SERVICE_MISSING";
    }
}
