/*
 * Checks the home pages of both layouts: mode one is shown after sign-in, and mode two is reached
 * through the menu switch that Mode2 performs. The tests cover search, announcements with their
 * read history, the household QR code, favourites, scanned codes and their rules, notices and the
 * menu badge. Qr writes a PNG that the scan step decodes. Some tests first change server data
 * through host.Api or a direct HTTP client, then run the app and read the result back from the
 * server.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

public class HomeJobTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>
    /// Signs in, switches the user interface from the menu and prints the screen, leaving mode two
    /// open.
    /// </summary>
    static readonly string[] Mode2 = [.. SignIn, "tap menu", "tap 切換用戶界面", "show"];

    /// <summary>A QR code image of the text, as a file the scanner can be given.</summary>
    static string Qr(string text)
    {
        // The code is drawn 300 pixels square and written as a four-channel PNG into a new
        // temporary folder, so repeated calls never share a file.
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 300, Height = 300 } }.Write(text);
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "code.png");
        using (var f = File.Create(png))
            new StbImageWriteSharp.ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        return png;
    }

    [Fact]
    public void SearchBoxFiltersTheMenuInBothModes()
    {
        // The typed text narrows the menu: the first printed screen still lists every item, and
        // only the last one is filtered.
        var screen = host.Run(host.Url, [.. SignIn, "type 1 包裹", "show"]);
        Assert.Contains("報修申請", screen);
        Assert.Contains("包裹領取", Last(screen));
        Assert.DoesNotContain("報修申請", Last(screen));
        // In mode two the search box sits on the function tab, which must stay selected while
        // filtering.
        screen = host.Run(host.Url, [.. Mode2, "tap 功能", "type 1 包裹", "show"]);
        Assert.Contains("[tab: 功能]*", Last(screen));
        Assert.Contains("包裹領取", Last(screen));
        Assert.DoesNotContain("報修申請", Last(screen));
    }

    [Fact]
    public void AnnouncementOnTheHomePageOpensAndIsMarkedRead()
    {
        var screen = host.Run(host.Url, [.. Mode2, "tap 三月中庭市集"]);
        Assert.Contains("== 系統公告 ==", Last(screen));
        Assert.Contains("社區聯誼活動\n2025-03-01", Last(screen));
        Assert.Contains("[web] \n三月十五日於中庭舉辦社區市集，歡迎參加。", Last(screen));
        // Opening the announcement must leave one read record for user 1 against announcement 3,
        // with times equal to 1.
        var read = host.Api("baseinfo/readHistory/getList?sourceId=3&userId=1").AsArray();
        Assert.True((bool)read[0]!["read"]!);
        Assert.Equal(1, (int)read[0]!["times"]!);
    }

    [Fact]
    public void CarouselAnnouncementOnTheModeOneHomeOpensAndIsMarkedRead()
    {
        // The back office uploads a picture and gives it to announcement 1 (type 208040, the carousel's).
        using var http = new HttpClient { BaseAddress = new System.Uri(host.Url) };
        // The verify-code call registers key c before the token request sends the same key with
        // its code; the returned token then authorises the upload and the update.
        http.GetAsync("auth/oauth/verifyCode?key=c").Result.Dispose();
        var login = http.PostAsJsonAsync("auth/oauth/token", new { userName = "admin", password = "admin123", verifyKey = "c", verifyCode = "1234" }).Result;
        http.DefaultRequestHeaders.Authorization = new("Bearer", (string)JsonNode.Parse(login.Content.ReadAsStringAsync().Result)!["result"]!["token"]!);
        var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(Qr("春節"))), "files", "spring.png" } };
        // The upload answers with a file group id, which becomes the announcement's carousel file.
        var group = JsonNode.Parse(http.PostAsync("file/file/upload", form).Result.Content.ReadAsStringAsync().Result)!["result"]!["id"]!.ToString();
        host.Api("crm/announce/update", new { id = 1, carouselFileId = group });
        // The wait gives the carousel time to load its image before the screen is printed and the
        // image tapped.
        var screen = host.Run(host.Url, [.. SignIn, "wait 2000", "show", "tap image"]);
        Assert.Contains("[ image ]", screen);
        // Announcement 2 has no picture, so it leaves no empty slide behind the first.
        Assert.Contains("-\n[ image ]\n示範物業管理公司", screen);
        Assert.Contains("== 物業快訊 ==", Last(screen));
        Assert.Contains("春節期間管理室服務時間\n2025-01-20", Last(screen));
        Assert.True((bool)host.Api("baseinfo/readHistory/getList?sourceId=1&userId=1")[0]!["read"]!);
    }

    [Fact]
    public void CodeTabShowsTheQrOfTheHouseholdFromTheServer()
    {
        // The barcode holds the household's building, house and customer ids as JSON, with archId
        // null.
        var screen = host.Run(host.Url, [.. Mode2, "tap 條碼", "show"]);
        Assert.Contains("示範大樓/A棟5樓之1/陳大同", Last(screen));
        Assert.Contains("""[barcode] {"buildingId":"1","archId":null,"houseId":"1","customerId":"11"}""", Last(screen));
        // The company row of tenant names no customer: the household's is looked up (baseinfo/houseCustomer).
        screen = host.Run(host.Url, ["tap 登入", "type 帳號=tenant", "type 2 tenant123", "type 請輸入驗證碼=1234", "tap 登入LOGIN", "tap menu", "tap 切換用戶界面", "tap 條碼", "wait 1000", "show"]);
        // The wait step above lets the household lookup finish before the tenant's code is
        // printed.
        Assert.Contains("示範大樓/A棟7樓之2/王小明", Last(screen));
        Assert.Contains("""[barcode] {"buildingId":"1","archId":null,"houseId":"2","customerId":"12"}""", Last(screen));
    }

    [Fact]
    public void FavouriteChosenInModeOneIsListedFirstOnHome()
    {
        // The favourite is listed under its own heading ahead of the grouped menu, which still
        // lists the same item.
        var screen = host.Run(host.Url, [.. SignIn, "tap menu", "tap 設定我的最愛", "tap 報修申請", "tap 存檔", "show"]);
        Assert.Contains("我的最愛\n報修申請\n社區服務\n報修申請\n2\n包裹領取", Last(screen));
    }

    [Fact]
    public void FavouriteSavedInModeTwoIsKeptByTheServerAndOpensFromHome()
    {
        // In mode two the favourite is saved to the server, read back as user 1's first favourite
        // with the Repair url, and tapping it on home opens the repair list.
        var screen = host.Run(host.Url, [.. Mode2, "tap 功能", "tap 新增最愛", "tap 報修申請", "tap 存檔", "tap 首頁", "show", "tap 報修申請"]);
        Assert.Contains("我的最愛\n報修申請\n----", screen);
        Assert.Contains("== 報修申請 ==", Last(screen));
        Assert.Contains("電梯異音", Last(screen));
        Assert.Equal("Repair", (string)host.Api("baseinfo/userFavorite/getList?userId=1")[0]!["menuId"]!["url"]!);
    }

    [Fact]
    public void ScannedCodeOpensTheRecordItsRuleFindsOrShowsTheRulesFailMessage()
    {
        // The code names program, page, state and record number, and the found record opens in its
        // form; a number no record has makes the rule show its failure message instead.
        var screen = host.Run(host.Url, [.. SignIn, "tap icon_scan2", $"scan {Qr("""{"proid":"Repair","pageid":"Head","state":"Edit","no":"RP2025011300001"}""")}", "show"]);
        Assert.Contains("[scanner]", screen);
        Assert.Contains("[3: ] A棟二號電梯", Last(screen));
        screen = host.Run(host.Url, [.. SignIn, "tap icon_scan2", $"scan {Qr("""{"proid":"Repair","pageid":"Head","no":"RP0000000000000"}""")}", "tap 確定"]);
        Assert.Contains("!! 查無此報修單 [確定]", screen);
        // A code no rule names opens its program.
        screen = host.Run(host.Url, [.. SignIn, "tap icon_scan2", $"scan {Qr("""{"proid":"Facility"}""")}", "show"]);
        Assert.Contains("公設資訊\n游泳池", Last(screen));
    }

    [Fact]
    public void ScanRuleChecksTheRecordAndScriptsItIntoAFilledQueryPage()
    {
        // Booking 1 is approved: its title, mapped by Format, is put into the query by the rule's script.
        var screen = host.Run(host.Url, [.. SignIn, "tap icon_scan2", $"scan {Qr("""{"proid":"Booking","bid":"1"}""")}", "tap search"]);
        Assert.Contains("== 查詢預約 ==", Last(screen));
        Assert.Contains("] 晨間重訓", Last(screen));
        // Booking 2 fails the rule's check, so its message appears and no query page opens.
        screen = host.Run(host.Url, [.. SignIn, "tap icon_scan2", $"scan {Qr("""{"proid":"Booking","bid":"2"}""")}", "tap 確定"]);
        Assert.Contains("!! 預約尚未核准 [確定]", screen);
    }

    [Fact]
    public void BellOpensTheUsersNoticesFromTheServer()
    {
        // The bell opens the notice list, which must include the completion and parcel notices in
        // order and leave out the fee reminder.
        var screen = host.Run(host.Url, [.. SignIn, "show", "tap notice"]);
        Assert.Contains("[ notice ]", screen);
        Assert.Contains("== 通知中心 ==", Last(screen));
        Assert.Contains("報修完工\n您的報修單 RP2025011300001 已完工。\n包裹到件", Last(screen));
        Assert.DoesNotContain("管理費繳費提醒", Last(screen));
    }

    [Fact]
    public void MenuItemBadgeShowsItsCountCappedByBadgeMaxAndReachesTheAppIcon()
    {
        // Three parcels wait (status 0); the System document sets BadgeMax to 2.
        var screen = host.Run(host.Url, [.. SignIn, "show"]);
        // The item and the app icon both show the cap rather than the waiting count, and no
        // notification titled test with an empty channel may be posted.
        Assert.Contains("報修申請\n2\n包裹領取", Last(screen));
        Assert.Contains("(badge) 2", screen);
        Assert.DoesNotContain("(notification ) test", screen);
    }

    [Fact]
    public void ModeTwoHomeIsLaidOutByTheUserHomeDocument()
    {
        // Mode two opens on the home tab, with its sections in the order the user home document
        // gives.
        var screen = host.Run(host.Url, [.. Mode2, "show"]);
        Assert.Contains("[tab: 首頁]*", Last(screen));
        Assert.Contains("社區生活\n系統公告\n三月中庭市集\n我的最愛", Last(screen));
    }
}
