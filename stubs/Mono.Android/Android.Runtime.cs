// Stand-in for Android.Runtime.ResourceIdManager, which the resource designer calls.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
