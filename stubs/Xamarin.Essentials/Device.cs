// Stand-in for Xamarin.Essentials (device facts): main thread, network state, device and app information, app folders.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (Device.IsInvokeRequired) Device.BeginInvokeOnMainThread(action);
            else action();
        }

        public static Task InvokeOnMainThreadAsync(Action action) => Device.InvokeOnMainThreadAsync(action);
        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Device.InvokeOnMainThreadAsync(funcTask);
    }

    public enum NetworkAccess { Unknown, None, ConstrainedInternet, Internet }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access) => NetworkAccess = access;
        public NetworkAccess NetworkAccess { get; }
    }

    /// <summary>This machine's network: Internet while any interface other than loopback is up and the host has not switched it off.</summary>
    public static class Connectivity
    {
        static Connectivity() => NetworkChange.NetworkAvailabilityChanged += (s, e) => Tell();

        /// <summary>The app hears of the network's state as Android tells it, on the main thread.</summary>
        static void Tell() => MainThread.BeginInvokeOnMainThread(() => ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess)));

        public static NetworkAccess NetworkAccess => !HostOff && NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;
        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        static bool HostOff;

        /// <summary>Host hook: the device's network switched off or on (as airplane mode does); the app hears of it as Android tells it.</summary>
        public static void HostSwitch(bool on)
        {
            HostOff = !on;
            if (ConnectivityChanged != null) Tell();
        }
    }

    public enum DevicePlatform { Unknown, Android, iOS }
    public enum DeviceIdiom { Unknown, Phone, Tablet }
    public enum DeviceType { Unknown, Physical, Virtual }

    /// <summary>The device the host plays: the Forms platform and idiom, Android 13, on this machine.</summary>
    public static class DeviceInfo
    {
        public static string Manufacturer => "unknown";
        public static string Model => RuntimeInformation.OSDescription;
        public static string Name => Environment.MachineName;
        public static string VersionString => "13";
        public static Version Version => new Version(13, 0);
        public static DevicePlatform Platform => Enum.TryParse(Device.RuntimePlatform, out DevicePlatform p) ? p : DevicePlatform.Unknown;
        public static DeviceIdiom Idiom => Enum.TryParse(Device.Idiom.ToString(), out DeviceIdiom i) ? i : DeviceIdiom.Unknown;
        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>The app is the assembly of the Forms Application.</summary>
    public static class AppInfo
    {
        internal static AssemblyName App => (Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly()).GetName();
        public static string PackageName => App.Name;
        public static string VersionString => App.Version.ToString(3);
    }

    public static class VersionTracking
    {
        public static string CurrentBuild => AppInfo.App.Version.Build.ToString();
    }

    public static class FileSystem
    {
        public static string CacheDirectory => Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppInfo.PackageName, "cache")).FullName;
    }
}
