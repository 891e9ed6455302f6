using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

public class DeviceJobTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>What the server holds at the path, read as admin.</summary>
    JsonNode Held(string path)
    {
        using var http = new HttpClient { BaseAddress = new Uri(host.Url) };
        http.GetAsync("auth/oauth/verifyCode?key=t").Wait();
        var reply = http.PostAsync("auth/oauth/token", JsonContent.Create(new { verifyKey = "t", verifyCode = "1234", userName = "admin", password = "admin123" })).Result;
        http.DefaultRequestHeaders.Authorization = new("Bearer", (string)JsonNode.Parse(reply.Content.ReadAsStringAsync().Result)!["result"]!["token"]!);
        return JsonNode.Parse(http.GetStringAsync(path).Result)!["result"]!;
    }

    [Fact]
    public void DeviceTokenIsRegisteredAtSignInAndRemovedAtLogout()
    {
        int Tokens() => Held("baseinfo/userDeviceToken/getList?userId=1&codeDeviceSystem=376020").AsArray().Count;
        var before = Tokens();
        host.Run(host.Url, [.. SignIn, "tap menu", "tap 帳號登出"]);
        Assert.Equal(before, Tokens());
        host.Run(host.Url, [.. SignIn, "tap 報修申請"]);
        Assert.Equal(before + 1, Tokens());
    }

    [Fact]
    public void RenderersSetTheirNativeViewsOnThePagesOpened()
    {
        var screen = host.Run(host.Url, [.. SignIn[..2], "native", .. SignIn[2..], "tap 報修申請", "tap 新增", "type 4 說明", "native"]);
        var edit = screen[screen.LastIndexOf("== 報修單 ==")..];
        const string rounded = "EditText background #FFFFFFFF corner 10 stroke 2 #FFD3D3D3";
        Assert.Contains("(native) MyEntryRenderer of MyEntry " + rounded, screen);
        Assert.Contains("(native) CustomImageRenderer of CustomImage ImageView", screen);
        Assert.Contains("(native) NavigationPageRenderer of NavigationPage", edit);
        Assert.Contains("(native) MyEntryRenderer of iTextBox " + rounded, edit);
        Assert.Contains("(native) MyEditorRenderer of MyEditor " + rounded, edit);
    }

    [Fact]
    public void TappedPushNotificationOpensTheRecordThePushMapNames()
    {
        var screen = host.Run(host.Url, [.. SignIn, """push {"notification":{"title":"報修進度","body":"電梯異音已派工"},"data":{"proId":"RepairManage","id":"2"}}""", "tap 報修進度"]);
        Assert.Contains("(notification fcm_default_channel) 報修進度: 電梯異音已派工", screen);
        Assert.Contains("== 報修單 ==", Last(screen));
        Assert.Contains("[3: ] A棟二號電梯", Last(screen));
        Assert.DoesNotContain("報修進度: 電梯異音已派工", Last(screen));
    }

    [Fact]
    public void SavedRecordIsPushedToItsBuildingsGroupAndOpensOnAMembersDevice()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 電梯異音", "type 3 A棟二號電梯機房", "tap 存檔", "tap 返回列表", "push", "tap 報修更新"]);
        Assert.Contains("(notification fcm_default_channel) 報修更新：電梯異音: A棟二號電梯機房", screen);
        Assert.Contains("== 報修單 ==", Last(screen));
        Assert.Contains("[3: ] A棟二號電梯機房", Last(screen));
    }
}
