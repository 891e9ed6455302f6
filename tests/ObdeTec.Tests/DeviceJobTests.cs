/*
 * Drives the app through AppHost's scripted steps against a test server and checks the device
 * side: push-token registration, native renderers, push notifications and the JavaScript bridge of
 * the web page. Each run is a list of step strings, most starting from the shared SignIn steps,
 * and it returns the printed screen text; Last narrows that text to the final page. Server state
 * is read back with host.Api, often before and after a run, so counts left by earlier tests in the
 * shared fixture do not matter. The bridge tests share WebPage, so every js step runs inside the
 * opened web version.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

public class DeviceJobTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public void DeviceTokenIsRegisteredAtSignInAndRemovedAtLogout()
    {
        // Counts the tokens the server lists for user 1 under the query's device system code; it
        // is called again after each run, so the count is compared to itself rather than to a
        // fixed number.
        int Tokens() => host.Api("baseinfo/userDeviceToken/getList?userId=1&codeDeviceSystem=376020").AsArray().Count;
        var before = Tokens();
        // Signing in and then logging out must leave the count unchanged, while a sign-in that
        // stays signed in must add exactly one token.
        host.Run(host.Url, [.. SignIn, "tap menu", "tap 帳號登出"]);
        Assert.Equal(before, Tokens());
        host.Run(host.Url, [.. SignIn, "tap 報修申請"]);
        Assert.Equal(before + 1, Tokens());
    }

    [Fact]
    public void RenderersSetTheirNativeViewsOnThePagesOpened()
    {
        // The native step prints the renderers behind the current page, so it is placed partway
        // through the sign-in steps, on the repair form and on the activity form; slicing from the
        // last page heading keeps each check to the page it was taken on.
        var screen = host.Run(host.Url, [.. SignIn[..2], "native", .. SignIn[2..], "tap 報修申請", "tap 新增", "type 4 說明", "native", "back", "back", "tap 活動登記", "tap 新增", "native"]);
        var edit = screen[screen.LastIndexOf("== 報修單 ==")..];
        // Every rounded text input must report the same background, corner 10 and stroke 2.
        const string rounded = "EditText background #FFFFFFFF corner 10 stroke 2 #FFD3D3D3";
        Assert.Contains("(native) MyEntryRenderer of MyEntry " + rounded, screen);
        Assert.Contains("(native) CustomImageRenderer of CustomImage ImageView", screen);
        Assert.Contains("(native) NavigationPageRenderer of NavigationPage", edit);
        Assert.Contains("(native) MyEntryRenderer of iTextBox " + rounded, edit);
        Assert.Contains("(native) MyEditorRenderer of MyEditor " + rounded, edit);
        Assert.Contains("(native) ComboBoxRenderer of ComboBox View background #FFFFFFFF corner 10 stroke 2 #FFD3D3D3", screen[screen.LastIndexOf("== 活動單 ==")..]);
    }

    [Fact]
    public void TappedPushNotificationOpensTheRecordThePushMapNames()
    {
        // Each push carries a program id and a record id in its data; tapping the shown
        // notification opens that record, so the second tap must replace the first record's form.
        var screen = host.Run(host.Url, [.. SignIn, """push {"notification":{"title":"報修進度","body":"電梯異音已派工"},"data":{"proId":"RepairManage","id":"2"}}""", "tap 報修進度",
            """push {"notification":{"title":"漏水通知","body":"水管漏水"},"data":{"proId":"Repair","id":"3"}}""", "tap 漏水通知"]);
        Assert.Contains("(notification fcm_default_channel) 報修進度: 電梯異音已派工", screen);
        Assert.Contains("== 報修單 ==", Last(screen));
        Assert.Contains("[3: ] A棟二號電梯", screen);
        Assert.Contains("[3: ] 地下停車場B1", Last(screen));
        Assert.DoesNotContain("報修進度: 電梯異音已派工", Last(screen));
    }

    [Fact]
    public void SavedRecordAndPushButtonReachTheDevicesOfTheBuildingsGroup()
    {
        // The bare push step delivers what the app has queued; here saving the repair record
        // queues a notification whose title joins a prefix with the record's subject and whose
        // body is the typed text.
        var screen = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 電梯異音", "type 3 A棟二號電梯機房", "tap 存檔", "tap 返回列表", "push", "tap 報修更新", "show"]);
        Assert.Contains("(notification fcm_default_channel) 報修更新：電梯異音: A棟二號電梯機房", screen);
        Assert.Contains("== 報修單 ==", Last(screen));
        Assert.Contains("[3: ] A棟二號電梯機房", Last(screen));
        // The server as the README's start command gives it, with no trailing slash.
        var button = host.Run(host.Url.TrimEnd('/'), [.. SignIn, "tap 報修申請", "tap 電梯異音", "tap 推播通知", "push"]);
        // The record's push button sends the subject with the record's stored description, not the
        // text typed in the earlier run.
        Assert.Contains("(notification fcm_default_channel) 電梯異音: 電梯運行時有摩擦聲。", button);
    }

    /// <summary>
    /// Signs in and opens the web version from the menu; the bridge tests append their js steps
    /// after these.
    /// </summary>
    static readonly string[] WebPage = [.. SignIn, "tap menu", "tap 開啟網頁版"];

    [Fact]
    public void PageScriptReadsTheUserAndSetsTheTokenThroughTheBridge()
    {
        // Run and Commoncs are two entry points of the bridge and both must return the user's data
        // as JSON; the two Token reads bracket SetToken, so the second must return the value the
        // page set.
        var screen = host.Run(host.Url, [.. WebPage, """js jsBridge.Run("UserData", "")""", """js jsBridge.Commoncs("UserData", "")""",
            """js jsBridge.Run("Token", "")""", """js jsBridge.Run("SetToken", "page-token")""", """js jsBridge.Run("Token", "")"""]);
        Assert.Contains("""(js) jsBridge.Run returned {"id":"1",""", screen);
        Assert.Contains("""(js) jsBridge.Commoncs returned {"id":"1",""", screen);
        Assert.Contains("\"userName\":\"admin\"", screen);
        Assert.Contains("(js) jsBridge.Run returned eyJ", screen);
        Assert.Contains("(js) jsBridge.Run returned page-token", screen);
    }

    [Fact]
    public void PageScriptNavigatesPushesAndLogsOut()
    {
        // This run starts without signing in: the tapped announcement is open when Navigation
        // opens the content page with the title passed in data.
        var shown = host.Run(host.Url, "tap 二月十日停水半日", """js jsBridge.Run("Navigation", "{\"xaml\":\"AnnounceContent\",\"node\":\"Main\",\"data\":{\"title\":\"轉頁公告\"}}")""", "show");
        Assert.Contains("== 公告 ==\n公告\n轉頁公告", Last(shown));
        // Sign-outs are counted before the run so that the Logout call must add exactly one
        // record.
        var signOuts = host.Api("baseinfo/signOut/getList").AsArray().Count;
        // Navigation takes either a xaml page with node and data or a proid that opens that
        // program; PushPage takes an assembly-qualified type name, and Logout ends on the start
        // page.
        var screen = host.Run(host.Url, [.. WebPage, """js jsBridge.Run("Navigation", "{\"xaml\":\"AnnounceContent\",\"node\":\"Main\",\"data\":{\"title\":\"登入後轉頁\"}}")""", "back",
            """js jsBridge.Run("Navigation", "{\"proid\":\"Repair\"}")""", "back", """js jsBridge.Run("PushPage", "{\"page\":\"ObdeTec.Views.LoginPage, ObdeTec\"}")""", "show", "back",
            """js jsBridge.Run("Logout", "")""", "show"]);
        Assert.Contains("[web] ", screen);
        // Slicing from the web marker checks that the pushed login page appears after the web page
        // was shown.
        Assert.Contains("登入LOGIN", screen[screen.IndexOf("[web] ")..]);
        Assert.Contains("== 公告 ==\n公告\n登入後轉頁", screen);
        Assert.Contains("== 報修申請 ==\n報修申請\nRP2025020300001", screen);
        Assert.Contains("專業物業服務", Last(screen));
        Assert.Equal(signOuts + 1, host.Api("baseinfo/signOut/getList").AsArray().Count);
    }

    [Fact]
    public void PageScriptGetsWhatTheDeviceGives()
    {
        // Each file step queues a file for the next picker or camera request, and each position
        // step sets the location the next Position call reads; the QR image is written as a PNG so
        // the scan step can decode it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "a.jpg"), "photo");
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 200, Height = 200 } }.Write("ROOM-A5");
        using (var f = File.Create(Path.Combine(dir, "qr.png")))
            new StbImageWriteSharp.ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        File.WriteAllText(Path.Combine(dir, "報價.txt"), "quote");
        var screen = host.Run(host.Url, [.. WebPage, $"file {dir}/a.jpg", """js jsBridge.Run("GetFiles", "1")""", $"file {dir}/a.jpg", """js jsBridge.Run("Camera", "")""",
            $"file {dir}/報價.txt", """js jsBridge.Run("FileUpload", "{\"max\":\"1\"}")""", "position 25.033 121.5654",
            """js jsBridge.Run("Position", "")""", "position 25.04 121.56", """js jsBridge.Run("Position", "")""", """js jsBridge.Run("QRCode", "")""", $"scan {dir}/qr.png", "show"]);
        // GetFiles and Camera answer through app_result with the file's content as Base64, while
        // FileUpload answers with the id of the file group the server stored.
        Assert.Contains("(js) app_result('GetFiles','cGhvdG8=');", screen);
        Assert.Contains("(js) app_result('Camera','cGhvdG8=');", screen);
        var uploaded = System.Text.RegularExpressions.Regex.Match(screen, @"app_result\('FileUpload','(\d+)'\)").Groups[1].Value;
        Assert.Equal("報價.txt", (string)host.Api("file/file/get?id=" + uploaded)["files"]![0]!["fileName"]!);
        Assert.Contains("(js) app_result('Position',{lat:25.033,lng:121.5654});", screen);
        Assert.Contains("(js) app_result('Position',{lat:25.04,lng:121.56});", screen);
        Assert.Contains("(js) app_result('QRCode','ROOM-A5');", screen);
    }

    [Fact]
    public void PageScriptMakesTheDeviceNotifySaveAndCall()
    {
        // SaveFile writes the Base64 content under the download folder and shows a message that
        // the confirm tap closes before Phone, called through Commoncs, raises a call intent for
        // the number.
        var screen = host.Run(host.Url, [.. WebPage, """js jsBridge.Run("Notification", "{\"title\":\"網頁通知\",\"content\":\"請確認\",\"data\":\"{}\"}")""",
            """js jsBridge.Run("SaveFile", "{\"fileName\":\"報表.txt\",\"base64\":\"aGVsbG8=\"}")""", "tap 確定", """js jsBridge.Commoncs("Phone", "0912345678")""", "show"]);
        Assert.Contains("(notification fcm_default_channel) 網頁通知: 請確認", screen);
        Assert.Contains("!! 已保存至DownLoad/報表.txt", screen);
        Assert.Contains("(intent) android.intent.action.CALL tel:0912345678", screen);
    }

    [Fact]
    public void PageScriptUploadsAnAlbumPhotoWhereTheSystemSaysPhotos()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "相片.jpg"), "photo");
        // RunOnSite edits the site document so FileUpload reads Photo and keeps the server's data
        // in dir; the wait lets the upload finish before the stored files are read.
        var (_, screen) = host.RunOnSite(x => x.Replace("<FileUpload>File</FileUpload>", "<FileUpload>Photo</FileUpload>"), dir,
            [.. WebPage, $"file {dir}/相片.jpg", """js jsBridge.Run("FileUpload", "{\"max\":\"1\"}")""", "wait 1000"]);
        var id = System.Text.RegularExpressions.Regex.Match(screen, @"app_result\('FileUpload','(\d+)'\)").Groups[1].Value;
        // The group whose id the page received holds the file, and that file's own id names its
        // content file under files.
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "file.file.json")))!.AsArray().First(g => g!["id"]!.ToString() == id)!["files"]![0]!;
        Assert.Equal("相片.jpg", file["fileName"]!.ToString());
        Assert.Equal("photo", File.ReadAllText(Path.Combine(dir, "files", file["id"]!.ToString())));
    }
}
