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

    [Fact]
    public void HouseholdUserIsCreatedInModeTwoAndSignsIn()
    {
        string[] form = ["type 1 neighbor", "type 2 鄰居", "type 3 nb@example.com", "type 5 pass1234"];
        var screen = host.Run(host.Url, [.. SignIn, "tap menu", "tap 切換用戶界面", "tap 我的", "tap 同戶開通", .. form, "type 6 pass9999", "tap 提交",
            "tap 確定", "type 6 pass1234", "tap 提交", "tap 確定", "show", "tap 帳號登出", .. As("neighbor", "pass1234"), "tap 我的"]);
        Assert.Contains("!! 兩次填寫的密碼必須一致", screen);
        Assert.Contains("同戶新增使用者成功", screen);
        Assert.Contains("鄰居\n個人設定", Last(screen));
    }

    [Fact]
    public void ForgottenPasswordFormMailsTheResetLink()
    {
        var screen = host.Run(host.Url, "tap 登入", "tap 忘記帳密?", "type 2 manager@example.com", "wait 1000", "tap 送出", "tap 確定", "type 1 manager", "tap 送出");
        Assert.Contains("!! 帳號不能為空", screen);
        Assert.Contains("重設密碼的連結已寄到您的Email", screen);
        Assert.EndsWith("resetPassword?userId=3&hashCode=5c1d7e9a3f6b2e84&type=reset", File.ReadAllText(Path.Combine(host.Work, "mail", "manager@example.com.txt")));
    }
}
