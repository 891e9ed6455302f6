/*
 * Each test drives the app the way a user would, through the shared AppHost: it builds a list of
 * scripted commands, runs them in a fresh launcher and checks the text the screens printed, often
 * only the last screen through Last. Tests that must carry state from one run to the next pass the
 * same data folder to RunIn. They read or edit files/properties.json in that folder directly, and
 * they check server records as JSON files under host.Work. As and Word build reusable command
 * runs, while SignIn and Last come from AppJobTests through the static using. Being a class
 * fixture, one server serves every test here, so records one test adds stay on it for the others.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>The account jobs: companies, household users, passwords, personal settings and the personal page's items.</summary>
public class AccountJobTests(AppHost host) : IClassFixture<AppHost>
{
    // The 11th tap on the version row opens the prompt for a hidden word.
    static string[] Word(string word) => [.. Enumerable.Repeat("tap 版本", 11), $"type 1 {word}", "tap 確定"];

    /// <summary>
    /// Signs in as any account: the account is typed by its label, the password into field 2, and
    /// the code 1234 is the fixed captcha AppHost starts the server with.
    /// </summary>
    static string[] As(string user, string pwd) => ["tap 登入", $"type 帳號={user}", $"type 2 {pwd}", "type 請輸入驗證碼=1234", "tap 登入LOGIN"];

    [Fact]
    public void UserOfTwoCompaniesChoosesOneAndSwitchesLater()
    {
        // manager belongs to two companies, so the app first asks which one to use; 切換帳號 then
        // lists the other company as "manager - 示範物業管理公司", and picking it switches the home page
        // to that company.
        var screen = host.Run(host.Url, [.. As("manager", "manager123"), "tap 第二物業管理公司", "tap menu", "tap 切換帳號", "tap manager - 示範物業管理公司"]);
        Assert.Contains("選擇公司\n", screen);
        Assert.Contains("第二物業管理公司\n常用功能", screen);
        Assert.Contains("第二大樓/管理室", screen);
        // Last gives only the final screen, so this proves the switch back took effect and is not
        // matched by an earlier screen.
        Assert.Contains("示範物業管理公司\n常用功能", Last(screen));
    }

    [Fact]
    public void HouseholdUserIsCreatedInModeTwoAndSignsIn()
    {
        string[] form = ["type 1 neighbor", "type 2 鄰居", "type 3 nb@example.com", "type 5 pass1234"];
        // The first submit has field 6 set to pass9999, which differs from field 5, and is
        // refused; field 6 is then retyped to match and the form is submitted again, after which
        // the new user signs out and back in as neighbor.
        var screen = host.Run(host.Url, [.. SignIn, "tap menu", "tap 切換用戶界面", "tap 我的", "tap 同戶開通", .. form, "type 6 pass9999", "tap 提交",
            "tap 確定", "type 6 pass1234", "tap 提交", "tap 確定", "show", "tap 帳號登出", .. As("neighbor", "pass1234"), "tap 我的"]);
        Assert.Contains("!! 兩次填寫的密碼必須一致", screen);
        Assert.Contains("同戶新增使用者成功", screen);
        // The optional bracketed line lets the name be followed by one extra "[ ... ]" line before
        // 個人設定 without failing the match.
        Assert.Matches(@"鄰居\n(\[ \w+ \]\n)?個人設定", Last(screen));
    }

    [Fact]
    public void ForgottenPasswordFormMailsTheResetLink()
    {
        // The first submit has no account typed and is refused; back returns to the login page,
        // where the account typed there is carried into the reopened form.
        var screen = host.Run(host.Url, "tap 登入", "tap 忘記帳密?", "type 2 manager@example.com", "wait 1000", "tap 送出", "tap 確定", "back",
            "type 帳號=manager", "tap 忘記帳密?", "wait 1000", "type 2 manager@example.com", "tap 送出");
        Assert.Contains("!! 帳號不能為空", screen);
        // The account typed on the login page is in the form.
        Assert.Contains("帳號\n[1: ] manager\nEmail", screen);
        Assert.Contains("重設密碼的連結已寄到您的Email", screen);
        Assert.EndsWith("resetPassword?userId=3&userName=manager&hashCode=5c1d7e9a3f6b2e84&type=reset", File.ReadAllText(Path.Combine(host.Work, "mail", "manager@example.com.txt")));
    }

    [Fact]
    public void ScannedResetCodeSetsThePasswordThatSignsInNext()
    {
        // The reset link is drawn as a QR code and saved as a PNG, which the scan command then
        // feeds to the app's scanner.
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 300, Height = 300 } }
            .Write("http://127.0.0.1/resetPassword?userId=2&userName=resident&hashCode=2b8e6d0c4a9f1e37&type=reset");
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "reset.png");
        using (var f = File.Create(png))
            new StbImageWriteSharp.ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        var screen = host.Run(host.Url, "tap 登入", "tap icon_scan", $"scan {png}", "type 1 reset789", "type 2 reset789", "tap 儲存變更", "tap 確定",
            "type 2 reset789", "type 請輸入驗證碼=1234", "tap 登入LOGIN", "tap 報修申請");
        Assert.Contains("!! 重置密碼成功，請使用新密碼登入", screen);
        Assert.Contains("[1: 帳號] resident", screen);
        Assert.Contains("== 報修申請 ==", Last(screen));
    }

    [Fact]
    public void FontScaleIsKeptAndClearCacheClearsTheCachedDocuments()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var properties = Path.Combine(data, "files", "properties.json");
        // Picking 特大 saves FontScale 1.6; the page is reopened so that the size command measures
        // the button with the saved scale applied.
        var screen = host.RunIn(data, host.Url, [.. SignIn, "tap menu", "tap 個人設定", "wait 1000", "tap 特大", "back", "tap menu", "tap 個人設定", "wait 1000", "size 修改密碼"]);
        Assert.Contains("(size) 修改密碼 25.6", screen);
        Assert.Contains("\"FontScale\":[\"1.6\"", File.ReadAllText(properties));
        Assert.Contains("XamlCache", File.ReadAllText(properties));
        // This second run uses the same data folder, so it starts from the saved properties: the
        // size is already 25.6 before clearing and stays so after, because clearing removes only
        // the XamlCache entry and leaves FontScale.
        screen = host.RunIn(data, host.Url, "tap menu", "tap 個人設定", "wait 1000", "size 修改密碼", "tap 清除暫存資料");
        Assert.Contains("(size) 修改密碼 25.6", screen);
        Assert.Contains("(toast) 清理成功", screen);
        Assert.DoesNotContain("XamlCache", File.ReadAllText(properties));
        Assert.Contains("\"FontScale\":[\"1.6\"", File.ReadAllText(properties));
    }

    [Fact]
    public void EditedProfileIsSavedToTheUsersOwnRecord()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap menu", "tap 個人設定", "tap 修改我的資料", "type 2 admin@example.com", "wait 1000", "type 3 0911222333", "tap 儲存"]);
        Assert.Contains("(toast) 資料已更新", screen);
        Assert.Contains("\"mobile\": \"0911222333\"", File.ReadAllText(Path.Combine(host.Work, "baseinfo.user.json")));
    }

    [Fact]
    public void TokenOlderThanItsLimitIsRefreshedAtTheStart()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var properties = Path.Combine(data, "files", "properties.json");
        host.RunIn(data, host.Url, SignIn);
        // The saved sign-in is made a day old, as if the phone had lain unused since.
        var props = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(properties))!.AsObject();
        var old = DateTime.Now.AddDays(-1).ToString("yyyy/MM/dd HH:mm:ss");
        // Each saved token is an array whose first element is a JSON string; only its date field
        // is rewritten, in the yyyy/MM/dd HH:mm:ss form the app writes.
        foreach (var p in props.Where(p => p.Key.StartsWith("Token_")).ToList())
        {
            var token = System.Text.Json.Nodes.JsonNode.Parse((string)p.Value![0]!)!;
            token["date"] = old;
            p.Value[0] = token.ToJsonString();
        }
        File.WriteAllText(properties, props.ToJsonString());
        // No sign-in commands are given: the app must start signed in from the edited file and
        // still reach 報修申請, which needs a token the server accepts.
        var screen = host.RunIn(data, host.Url, "tap 報修申請");
        Assert.Contains("== 報修申請 ==", Last(screen));
        // The start reads the host's token saved without a user id; the refreshed one replaces it.
        var saved = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(properties))!["Token__x0031_27.0.0.1_"]![0]!.ToString();
        Assert.DoesNotContain(old, saved);
    }

    [Fact]
    public void HomeRefreshesTheTokenOfASignInOlderThanSixteenHours()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        // The device's clock moves on 26 hours (its time zone is set from UTC-12 to UTC+14) before Home appears again.
        var screen = host.RunIn(data, host.Url, ["zone Etc/GMT+12", .. SignIn, "tap 報修申請", "back", "zone Etc/GMT-14", "tap 報修申請", "back", "wait 2000", "tap 報修申請"]);
        Assert.Contains("== 報修申請 ==", Last(screen));
        var saved = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(data, "files", "properties.json")))!["Token__x0031_27.0.0.1_1"]![0]!.ToString();
        // After the zone change the device's date is the UTC date plus 14 hours, so a token
        // refreshed on the second visit to Home carries that date.
        Assert.Contains($"\"date\":\"{DateTime.UtcNow.AddHours(14):yyyy/MM/dd}", saved);
    }

    [Fact]
    public void DebugWordShowsTheSpecialGroupAndUndebugHidesIt()
    {
        // Word opens the hidden prompt; 重新整理 rebuilds the menu so the special group appears, and
        // after undebug it is rebuilt again so the group is gone.
        var screen = host.Run(host.Url, [.. SignIn, "tap menu", .. Word("debug"), "tap 重新整理", "tap 特殊作業", "show", "back",
            "tap 包裹領取", "back", "tap 前次程式", "show", "tap menu", .. Word("undebug"), "tap 重新整理", "tap 報修申請", "back"]);
        Assert.Contains("(toast) 進入Debug模式", screen);
        Assert.Contains("特殊組\n特殊作業\n前次程式", screen);
        Assert.Contains("== 測試頁面 ==", screen);
        // The slice runs from the last listing of 前次程式 up to the leaving toast, so it holds only
        // what that tap opened: the parcel page visited just before.
        Assert.Contains("== 包裹領取 ==\n包裹領取\nPK001", screen[screen.LastIndexOf("前次程式")..screen.IndexOf("(toast) 退出Debug模式")]);
        Assert.Contains("(toast) 退出Debug模式", screen);
        Assert.DoesNotContain("特殊組", Last(screen));
    }

    [Fact]
    public void TokenVersionAndApiWordsShowAndSaveTheirSettings()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var properties = Path.Combine(data, "files", "properties.json");
        Directory.CreateDirectory(Path.GetDirectoryName(properties)!);
        // The stored push token and the firebase_token file hold the same value, so the token word
        // has a token to show.
        File.WriteAllText(properties, """{"PushToken":["fcm-token-1","PushToken"]}""");
        File.WriteAllText(Path.Combine(data, "firebase_token"), "fcm-token-1");
        // The version word saves ShowVersionBuild, and the api word offers the servers, of which
        // 備用伺服器 saves the address checked at the end.
        var screen = host.RunIn(data, host.Url, [.. SignIn, "tap menu", .. Word("token"), "tap 確定", .. Word("version"), .. Word("api"), "tap 備用伺服器"]);
        Assert.Contains("!! fcm-token-1 [確定]", screen);
        Assert.Contains("\"ShowVersionBuild\":[\"true\"", File.ReadAllText(properties));
        Assert.Contains("\"ApiServerUrl\":[\"http://127.0.0.1:9/\"", File.ReadAllText(properties));
    }

    [Fact]
    public void RefreshShowsTheMenuTheServerChangedSinceTheLastStart()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        host.RunIn(data, host.Url, [.. SignIn, "wait 1000"]);
        // The menu item is added on the server only after the first run has ended, so the saved
        // menu from that run cannot contain it.
        host.Api("baseinfo/menu/create", new { pid = 2, menuId = "1", title = "社區公約", url = "Bylaws", proType = "List", ord = 9 });
        // The start shows the menu kept from the last run; 重新整理 builds the home page again from what the server now gives.
        var screen = host.RunIn(data, host.Url, "wait 2000", "tap menu", "tap 重新整理", "wait 2000", "show");
        // The ordinal index cuts the screen at the first 重新整理, so the item must be missing from
        // everything shown before the refresh.
        Assert.DoesNotContain("社區公約", screen[..screen.IndexOf("重新整理", StringComparison.Ordinal)]);
        Assert.Contains("社區公約", Last(screen));
    }

    [Fact]
    public void OpenWebShowsTheServersSiteInTheApp()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap menu", "tap 開啟網頁版"]);
        // The in-app web view prints its address as a "[web]" line, which must be the server the
        // app was started against.
        Assert.Contains("[web] " + host.Url, Last(screen));
    }

    [Fact]
    public void AdminSeesTheLocalErrorLog()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(data, "files", "error"));
        // An error log is placed in the app's files/error folder before the start, so the admin's
        // 顯示錯誤 page has a file to list and open.
        File.WriteAllText(Path.Combine(data, "files", "error", "20250101.txt"), "[08:00:00] 測試用的錯誤紀錄");
        var screen = host.RunIn(data, host.Url, [.. SignIn, "tap menu", "tap 顯示錯誤", "tap 20250101.txt"]);
        Assert.Contains("!! Errors", screen);
        Assert.Contains("測試用的錯誤紀錄", Last(screen));
        Assert.Contains("[tool: 刪除]", Last(screen));
        // A fresh app signed in as manager shows the normal menu, with 帳號登出, but not 顯示錯誤.
        screen = host.Run(host.Url, [.. As("manager", "manager123"), "tap 第二物業管理公司", "tap menu"]);
        Assert.Contains("帳號登出", Last(screen));
        Assert.DoesNotContain("顯示錯誤", Last(screen));
    }

    [Fact]
    public void LogoutThroughTheLogoutApiStopsTheDevicesPushes()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(data, "files"));
        File.WriteAllText(Path.Combine(data, "files", "properties.json"), """{"PushToken":["fcm-token-2","PushToken"]}""");
        File.WriteAllText(Path.Combine(data, "firebase_token"), "fcm-token-2");
        var tokens = Path.Combine(host.Work, "baseinfo.userDeviceToken.json");
        host.RunIn(data, host.Url, SignIn);
        // Signing in sends the device's push token to the server, which keeps it in
        // baseinfo.userDeviceToken.json; logging out must remove it and record a sign-out for user
        // 1.
        Assert.Contains("fcm-token-2", File.ReadAllText(tokens));
        var screen = host.RunIn(data, host.Url, "tap menu", "tap 帳號登出");
        Assert.Contains("專業物業服務", Last(screen));
        Assert.DoesNotContain("fcm-token-2", File.ReadAllText(tokens));
        Assert.Contains("\"userId\": \"1\"", File.ReadAllText(Path.Combine(host.Work, "baseinfo.signOut.json")));
    }

    [Fact]
    public void UserWithHisOwnServerIsMovedToIt()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        // visitor's server address is the unreachable one also used in AppJobTests, so after the
        // switch the app stays on its loading text and never reaches the menu.
        var screen = host.RunIn(data, host.Url, [.. As("visitor", "visitor123"), "wait 3000"]);
        Assert.Contains("讀取中，請等待。。。", screen[screen.IndexOf("登入LOGIN", StringComparison.Ordinal)..]);
        Assert.Contains("\"ApiServerUrl\":[\"http://127.0.0.1:9/\"", File.ReadAllText(Path.Combine(data, "files", "properties.json")));
        Assert.DoesNotContain("報修申請", Last(screen));
    }
}
