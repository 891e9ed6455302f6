/*
 * EP and WelretraApi both alias Api.Request, so an assignment through either one changes it for
 * all three.
 */
using WelretraCommon.Essentials;

namespace WelretraCommon
{
    public static class EP
    {
        public static ApiRequest Request { get => Api.Request; set => Api.Request = value; }
    }

    public static class WelretraApi
    {
        public static ApiRequest Request { get => Api.Request; set => Api.Request = value; }
    }
}
