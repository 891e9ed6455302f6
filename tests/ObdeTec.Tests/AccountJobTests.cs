using System;
using System.IO;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>The account jobs: companies, household users, passwords, personal settings and the personal page's items.</summary>
public class AccountJobTests(AppHost host) : IClassFixture<AppHost>
{
    static string[] As(string user, string pwd) => ["tap 登入", $"type 帳號={user}", $"type 2 {pwd}", "type 請輸入驗證碼=1234", "tap 登入LOGIN"];

    [Fact]
    public void UserOfTwoCompaniesChoosesOneAndSwitchesLater()
    {
        var screen = host.Run(host.Url, [.. As("manager", "manager123"), "tap 第二物業管理公司", "tap menu", "tap 切換帳號", "tap manager - 示範物業管理公司"]);
        Assert.Contains("選擇公司\n", screen);
        Assert.Contains("第二物業管理公司\n常用功能", screen);
        Assert.Contains("第二大樓/管理室", screen);
        Assert.Contains("示範物業管理公司\n常用功能", Last(screen));
    }
}
