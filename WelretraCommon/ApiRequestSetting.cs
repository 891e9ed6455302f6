/*
 * ApiRequestSetting describes one request as handed to ApiRequest.RequestDelegate;
 * SettingInfo.Parse reads a reply and keeps the first row's "setting" value, which is null when
 * absent.
 */
using System.Collections.Generic;

namespace WelretraCommon
{
    public class ApiRequestSetting
    {
        public string Api { get; set; }
        public Dictionary<string, string> Data { get; set; }
        public ApiMethod Method { get; set; }
    }

    public class SettingInfo
    {
        public string Setting { get; set; }

        public static SettingInfo Parse(string json) =>
            new SettingInfo { Setting = ApiDatas.Parse(json).Data?.Get("setting") };
    }
}
