// Stand-in for Android.OS: bundles, the build version, the process and messages.
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();
        public string GetString(string key) => Values.TryGetValue(key, out var v) ? v as string : null;
    }

    public enum BuildVersionCodes { O = 26, S = 31, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public static class Process
    {
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;
        /// <summary>
        /// The pid is ignored and Instrumentation.Exit is called whatever pid is given, while
        /// Android kills only the process with that pid.
        /// </summary>
        public static void KillProcess(int pid) => Android.App.Instrumentation.Exit();
    }

    public class Message : Java.Lang.Object
    {
        public object Obj { get; set; }
        public bool Sent { get; private set; }
        public void SendToTarget() => Sent = true;
    }

    public static class Environment { }
}
