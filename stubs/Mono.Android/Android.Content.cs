// Stand-in for Android.Content (.PM, .Res): contexts and intents that keep their values; started intents go to Instrumentation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        /// <summary>The package name and the folder that holds the app's files; the host may change them.</summary>
        public static string AppPackageName = (Assembly.GetEntryAssembly()?.GetName().Name ?? "app").ToLowerInvariant();
        public static string AppDataDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), AppPackageName);
        static readonly NotificationManager s_notifications = new NotificationManager();

        public virtual string PackageName => AppPackageName;
        public virtual PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        public virtual Res.Resources Resources { get; } = new Res.Resources();

        /// <summary>
        /// Only "notification" gives a service here, one manager shared by every context; any other
        /// name gives null, where Android returns its system services.
        /// </summary>
        public virtual object GetSystemService(string name) => name == NotificationService ? s_notifications : null;
        /// <summary>The string resource named in the app's Resource.String with that id, from the values/strings.xml packed in the app.</summary>
        public string GetString(int resId)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetManifestResourceNames().Contains("values/strings.xml")))
                if (a.GetTypes().Where(t => t.Name == "String" && t.DeclaringType?.Name == "Resource").SelectMany(t => t.GetFields())
                    .FirstOrDefault(f => f.IsLiteral && f.GetRawConstantValue() is int v && v == resId) is FieldInfo f)
                    return System.Xml.Linq.XDocument.Load(a.GetManifestResourceStream("values/strings.xml")).Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == f.Name)?.Value;
            // An id not found in the packed strings gives its own number as text, where Android
            // throws Resources.NotFoundException.
            return resId.ToString();
        }
        /// <summary>
        /// Broadcasts and started activities are only recorded in Instrumentation.Started; nothing
        /// receives or launches them here, unlike Android.
        /// </summary>
        public virtual void SendBroadcast(Intent intent) => Instrumentation.Started.Add(intent);
        public virtual void StartActivity(Intent intent) => Instrumentation.Started.Add(intent);

        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var dir = type == null ? Path.Combine(AppDataDir, "files") : Path.Combine(AppDataDir, "files", type);
            Directory.CreateDirectory(dir);
            return new Java.IO.File(dir);
        }
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, ClearWhenTaskReset = 0x80000, ClearTop = 0x4000000, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionCall = "android.intent.action.CALL";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public string Package { get; set; }
        public Type Component { get; set; }
        public ActivityFlags Flags { get; set; }
        public List<string> Categories { get; } = new List<string>();
        public Bundle Extras { get; private set; }
        /// <summary>The request code given to StartActivityForResult.</summary>
        public int RequestCode { get; set; } = -1;

        Intent Put(string name, object value) { (Extras ?? (Extras = new Bundle())).Values[name] = value; return this; }
        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public string GetStringExtra(string name) => Extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => Extras != null && Extras.Values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public Intent SetPackage(string packageName) { Package = packageName; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser).Put(ExtraIntent, target).Put(ExtraTitle, title);
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum PackageInfoFlags { MatchDefaultOnly = 0x10000 }

    public class ActivityInfo { public string Name { get; set; } }
    public class ResolveInfo { public ActivityInfo ActivityInfo { get; set; } }

    public class PackageManager
    {
        /// <summary>Finds the app's launcher activity (the class marked [Activity(MainLauncher = true)]) for a MAIN/LAUNCHER intent.</summary>
        public ResolveInfo ResolveActivity(Intent intent, PackageInfoFlags flags)
        {
            // Only a MAIN/LAUNCHER intent resolves here; Android also resolves other intents to
            // matching activities.
            if (intent.Action != Intent.ActionMain || !intent.Categories.Contains(Intent.CategoryLauncher)) return null;
            var type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return type == null ? null : new ResolveInfo { ActivityInfo = new ActivityInfo { Name = type.FullName } };
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>The stand-in ships no resources, so nothing is found.</summary>
        public int GetIdentifier(string name, string defType, string defPackage) => 0;
    }
}
