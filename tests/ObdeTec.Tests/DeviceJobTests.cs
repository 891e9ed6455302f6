using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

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
        host.Run(host.Url, [.. AppJobTests.SignIn, "tap menu", "tap 帳號登出"]);
        Assert.Equal(before, Tokens());
        host.Run(host.Url, [.. AppJobTests.SignIn, "tap 報修申請"]);
        Assert.Equal(before + 1, Tokens());
    }
}
