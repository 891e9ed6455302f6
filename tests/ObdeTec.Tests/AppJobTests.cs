using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ObdeTec.Tests;

/// <summary>Runs the server stand-in and the app through its launcher, as a user would.</summary>
public sealed class AppHost : IDisposable
{
    /// <summary>
    /// Walks up from the test binaries until it finds the folder holding ObdeTec.sln; the stub
    /// programs' paths are built from it.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// For a base directory such as .../bin/Debug/net10.0/, the trailing slash is trimmed, the
    /// parent is .../bin/Debug, and the name Debug is used to find the stubs built in the same
    /// configuration.
    /// </summary>
    static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!);
    readonly Process _server;
    public readonly string Url;
    /// <summary>
    /// The server's work folder, where it keeps its records and writes mail; tests read these files
    /// to check what the app sent.
    /// </summary>
    public readonly string Work = Directory.CreateTempSubdirectory().FullName;

    public AppHost() => (Url, _server) = Serve($"--work {Work}");

    /// <summary>Starts a server stand-in on a free port and waits until it answers.</summary>
    static (string, Process) Serve(string args)
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so the server
        // can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        var server = Start("ObdeTecServer", $"--urls {url} --captcha 1234 {args}");
        using var http = new System.Net.Http.HttpClient();
        // The server is polled at most 100 times, 100 ms apart (about ten seconds); an exception
        // from Wait means it is not yet answering, and the loop ends at the first reply.
        for (var i = 0; i < 100; i++)
        {
            try { http.GetStringAsync(url + "support/support/getCurrentDate").Wait(); break; }
            catch { Thread.Sleep(100); }
        }
        return (url, server);
    }

    /// <summary>Types the commands into a fresh app against another site: a second server whose settings are the shipped ones
    /// with the System document as <paramref name="system"/> edits it, writing to <paramref name="work"/>; stopped afterwards.</summary>
    public (string Url, string Screen) RunOnSite(Func<string, string> system, string work, params string[] commands)
    {
        var from = Path.Combine(Root, "001_ObdeTec", "settings");
        var settings = Directory.CreateTempSubdirectory().FullName;
        foreach (var d in Directory.GetDirectories(from)) Directory.CreateDirectory(Path.Combine(settings, Path.GetFileName(d)));
        // The shipped settings are copied so that editing System.xml changes only this run's copy,
        // never the files in the repository.
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, Path.Combine(settings, Path.GetRelativePath(from, f)));
        var xml = Path.Combine(settings, "Xaml", "System.xml");
        File.WriteAllText(xml, system(File.ReadAllText(xml)));
        var (url, server) = Serve($"--work {work} --settings {settings}");
        // The second server is killed together with its child processes whether or not Run throws.
        try { return (url, Run(url, commands)); }
        finally { server.Kill(true); server.Dispose(); }
    }

    static string FindRoot()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "ObdeTec.sln"))) d = Path.GetDirectoryName(d)!;
        return d;
    }

    /// <summary>
    /// The stub's built dll is run with dotnet from stubs/&lt;name&gt;/bin/&lt;Config&gt;/net10.0;
    /// only the launcher has its streams redirected, so the server's output goes to the test's
    /// console.
    /// </summary>
    static Process Start(string stub, string args, bool input = false) => Process.Start(new ProcessStartInfo("dotnet",
        $"{Path.Combine(Root, "stubs", stub, "bin", Config, "net10.0", stub + ".dll")} {args}")
    { RedirectStandardInput = input, RedirectStandardOutput = input, RedirectStandardError = input, WorkingDirectory = Root })!;

    /// <summary>Types the commands into a fresh app and returns what its screens showed.</summary>
    public string Run(string server, params string[] commands) => RunIn(Directory.CreateTempSubdirectory().FullName, server, commands);

    /// <summary>The same with the app's files in <paramref name="data"/>, kept from one run to the next as on a phone.</summary>
    public string RunIn(string data, string server, params string[] commands)
    {
        using var app = Start("ObdeTecLauncher", $"--server {server} --data {data}", true);
        // The error output is read and thrown away so that a full error pipe cannot block the
        // launcher.
        app.ErrorDataReceived += (s, e) => { };
        app.BeginErrorReadLine();
        foreach (var c in commands) app.StandardInput.WriteLine(c);
        // Closing input is what tells the launcher that the last command has been given.
        app.StandardInput.Close();
        // The output is read while the process runs, because waiting first could stall once the
        // pipe filled; after a two-minute limit the process tree is killed and the text printed so
        // far is returned.
        var screen = app.StandardOutput.ReadToEndAsync();
        if (!app.WaitForExit(120_000)) app.Kill(true);
        return screen.Result;
    }

    /// <summary>Calls the server as admin, as the back office does: records a test gives, and what the server holds.</summary>
    public System.Text.Json.Nodes.JsonNode Api(string url, object body = null)
    {
        using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(Url) };
        // Asking for a code under key t first makes the server accept verifyKey t with the fixed
        // captcha 1234 in the token request.
        http.GetAsync("auth/oauth/verifyCode?key=t").Result.Dispose();
        var token = System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, "auth/oauth/token", new { userName = "admin", password = "admin123", verifyKey = "t", verifyCode = "1234" })
            .Result.Content.ReadAsStringAsync().Result;
        http.DefaultRequestHeaders.Authorization = new("Bearer", (string)System.Text.Json.Nodes.JsonNode.Parse(token)!["result"]!["token"]!);
        // Without a body the call is a GET; with one, the body is posted as JSON, and only the
        // reply's result node is returned.
        var res = body == null ? http.GetAsync(url).Result : System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, url, body).Result;
        return System.Text.Json.Nodes.JsonNode.Parse(res.Content.ReadAsStringAsync().Result)!["result"]!;
    }

    /// <summary>
    /// Only the server is stopped; the work folder stays on disk.
    /// </summary>
    public void Dispose() => _server.Kill(true);
}

public class AppJobTests(AppHost host) : IClassFixture<AppHost>
{
    internal static readonly string[] SignIn = ["tap 登入", "type 帳號=admin", "type 2 admin123", "type 請輸入驗證碼=1234", "tap 登入LOGIN"];

    /// <summary>
    /// The screen text after the last "----", taken to be the last screen; with no separator,
    /// LastIndexOf gives -1, so the first 3 characters are dropped.
    /// </summary>
    internal static string Last(string screen) => screen[(screen.LastIndexOf("----", StringComparison.Ordinal) + 4)..];

    [Fact]
    public void WithoutServerTheAppStartsOnTheRetryPage()
    {
        var screen = host.Run("http://127.0.0.1:9/", "tap 無法連接伺服器");
        Assert.Contains("讀取中", screen);
        Assert.Contains("無法連接伺服器", Last(screen));
    }

    [Fact]
    public void PublicInfoPageLeadsToTheLoginPage()
    {
        var screen = host.Run(host.Url, "tap 登入");
        Assert.Contains("物業管理\n", screen);
        Assert.Contains("請輸入驗證碼", Last(screen));
        Assert.Contains("登入LOGIN", Last(screen));
    }

    [Fact]
    public void AnnouncementOnThePublicPageOpensItsContent()
    {
        var screen = host.Run(host.Url, "tap 二月十日停水半日");
        Assert.Contains("== 公告 ==", Last(screen));
        Assert.Contains("水塔清洗通知\n2025-02-01", Last(screen));
        // The announcement body is shown in a web view, which prints "[web]" followed by an empty
        // address and then the text.
        Assert.Contains("[web] \n二月十日上午九時至十二時清洗水塔，屆時停水。", Last(screen));
    }

    [Fact]
    public void WrongPasswordShowsTheServersError()
    {
        var screen = host.Run(host.Url, "tap 登入", "type 帳號=admin", "type 2 wrong", "type 請輸入驗證碼=1234", "tap 登入LOGIN");
        Assert.Contains("!! 帳號或密碼錯誤", screen);
        Assert.DoesNotContain("報修申請", screen);
    }

    [Fact]
    public void SignInShowsTheServersMenuAndLogoutReturnsToInfo()
    {
        // 系統管理員 is the signed-in user's name as shown; after logging out, the last screen is the
        // public page again, with 系統公告 and 登入.
        var screen = host.Run(host.Url, [.. SignIn, "tap 報修申請", "back", "tap menu", "tap 帳號登出"]);
        Assert.Contains("報修申請", screen);
        Assert.Contains("系統管理員", screen);
        Assert.Contains("系統公告", Last(screen));
        Assert.Contains("登入", Last(screen));
        // Signed in again, the menu is built from the cache, refreshed from the server once and then stays.
        var (_, again) = host.RunOnSite(x => x.Replace("<Settings>", "<Settings><MenuLoadedRefresh>true</MenuLoadedRefresh>"), Directory.CreateTempSubdirectory().FullName,
            [.. SignIn, "tap menu", "tap 帳號登出", .. SignIn, "wait 3000", "show", "tap 報修申請"]);
        Assert.Contains("== 報修申請 ==", Last(again));
    }

    [Fact]
    public void NewRecordIsSavedAndListedWithItsAutoNumber()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 新增", "type 2 中庭噴水池故障", "type 3 中庭", "tap 存檔", "tap 電梯異音"]);
        // New records get the number RP followed by 13 digits, and the list shows that number
        // above the record's title.
        Assert.Matches(@"RP\d{13}\n中庭噴水池故障", screen);
        Assert.Contains("[3: ] A棟二號電梯", Last(screen));
        var (_, edit2) = host.RunOnSite(x => x.Replace("<Settings>", "<Settings><UseEdit2>true</UseEdit2>"), Directory.CreateTempSubdirectory().FullName,
            [.. SignIn, "tap 報修申請", "tap 新增"]);
        Assert.Contains("單號\n", Last(edit2));
        // With UseEdit2, the number field must appear exactly once on the new record's screen,
        // because the first and last positions of 單號 are the same.
        Assert.Equal(Last(edit2).IndexOf("單號\n"), Last(edit2).LastIndexOf("單號\n"));
    }

    [Fact]
    public void AnotherRecordOpensAfterGoingBackToTheList()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 水管漏水", "back", "tap 電梯異音"]);
        Assert.Contains("[3: ] 地下停車場B1", screen);
        // The record opened after going back shows its own location in field 3, not the one from
        // the record opened first.
        Assert.Contains("[3: ] A棟二號電梯", Last(screen));
    }

    [Fact]
    public void EditedRecordIsSavedOverTheOldOne()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 大廳燈具故障", "type 2 大廳燈具已換", "tap 存檔", "tap 返回列表"]);
        Assert.Contains("存檔成功", screen);
        Assert.Contains("大廳燈具已換", Last(screen));
        Assert.DoesNotContain("大廳燈具故障", Last(screen));
    }

    [Fact]
    public void ChangedPasswordIsTheOneThatSignsInNext()
    {
        string[] As(string pwd) => ["type 帳號=resident", $"type 2 {pwd}", "type 請輸入驗證碼=1234", "tap 登入LOGIN"];
        // A local As types only the account, the password and the captcha, because here each
        // sign-in runs from the login page already open; after the old password is refused, 確定
        // closes the error before the new password is tried.
        var screen = host.Run(host.Url, ["tap 登入", .. As("resident123"), "tap menu", "tap 個人設定", "tap 修改密碼",
            "type 1 resident123", "type 2 newpass456", "type 3 newpass456", "tap 儲存變更", "tap 確定", "tap menu", "tap 帳號登出",
            "tap 登入", .. As("resident123"), "tap 確定", .. As("newpass456")]);
        Assert.Contains("!! 密碼修改成功", screen);
        Assert.Contains("!! 帳號或密碼錯誤", screen);
        Assert.Contains("報修申請", Last(screen));
    }

    [Fact]
    public void ScannedQrCodeSignsIn()
    {
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 200, Height = 200 } }
            .Write("""{"userId":"1","hashCode":"7f3c9a1e5b2d4f60"}""");
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "login.png");
        using (var f = File.Create(png))
            new StbImageWriteSharp.ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        var screen = host.Run(host.Url, "tap 登入", "tap icon_scan", $"scan {png}", "tap 報修申請");
        // "[scanner]" shows the scanner page was opened before the image was fed to it.
        Assert.Contains("[scanner]", screen);
        Assert.Contains("== 報修申請 ==", Last(screen));
    }

    [Fact]
    public void AttachmentIsUploadedWithTheRecord()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "報價單.txt");
        File.WriteAllText(file, "quote");
        var saved = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 新增", "type 2 信箱損壞", "type 3 一樓", $"file {file}", "tap plus", "tap 存檔"]);
        Assert.Contains("信箱損壞", Last(saved));
        // The record is opened again in a second fresh app, so the attachment shown there must
        // have come from the server.
        var reopened = host.Run(host.Url, [.. SignIn, "tap 報修申請", "tap 信箱損壞"]);
        // The text file has no preview, so the attachment is listed with the generic file icon.
        Assert.Contains("[ icon_file_unknown ]", Last(reopened));
    }
}
