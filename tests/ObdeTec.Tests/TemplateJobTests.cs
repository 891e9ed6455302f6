/*
 * Runs screens the server defines: template pages filled from API results, record and page
 * actions, fields that react to a chosen value, triggers around saving, and settings scripts. Each
 * test runs one long scripted session and checks the screen text, and where data was written, the
 * server's rows through host.Api. The tests share the server's seeded records, such as the visitor
 * record several of them open, so changes made in one test also show in later screens.
 */
using System;
using System.IO;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>Server-defined screens: template pages, control actions, triggers and settings scripts.</summary>
public class TemplateJobTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public void TemplatePagesShowWhatTheirApisReturn()
    {
        // One session walks several template pages, using back to return to the list before
        // opening the next page.
        var screen = host.Run(host.Url, [.. SignIn, "tap 公設資訊", "back", "tap 公設一覽", "tap chevron_up", "tap 樓上", "tap 健身房 介紹", "back", "tap welretra.png", "back",
            "type 1 泳池水太冷", "tap 存檔", "back", "tap 來訪預報", "tap 新增", "type 1 林小美", "type 2 0955111222", "tap 下一步 >", "type 1 2025-04-01", "tap 存檔", "back",
            "tap 訪客登記", "tap 王小明", "tap check1", "tap 來訪須知", "tap 查看規定"]);
        Assert.Contains("游泳池\nB1 06:00-22:00", screen);
        Assert.Contains("== 公設一覽 ==\n公設一覽\n游泳池\n健身房\nB1\n[ chevron_down ]\n06:00-22:00\n二樓", screen);
        Assert.Contains("地下室\n樓上\n健身房 介紹", screen);
        Assert.Contains("== 樓上 ==\n樓上\n收費 80 元", screen);
        Assert.Contains("-\n[ welretra.png ]\n-\n[ welretra.png ]", screen);
        Assert.Contains("== 公設照片 ==\n公設照片\n游泳池 照片", screen);
        Assert.Contains("確認來訪\n來訪人\n林小美 0955111222", screen);
        Assert.Contains("== 來訪預報 ==\n來訪預報\n林小美\n2025-04-01", screen);
        var guest = host.Api("service/templateGuest/getList")[0]!;
        // The guest row keeps name and phone in separate fields; joined with a space they match
        // the confirm page's text.
        Assert.Equal("林小美 0955111222", $"{guest["name"]} {guest["phone"]}");
        Assert.Equal("泳池水太冷", (string)host.Api("service/facilityFeedback/getList")[0]!["content"]!);
        Assert.Contains("訪客資料\n王小明\nA-3F", screen);
        Assert.Contains("錯誤腳本\n-\n[x] check1\n王小明\n0912345678", screen);
        Assert.Contains("王小明 來訪須知\n[ 查看規定 ]", screen);
        Assert.Contains("== A-3F 規定 ==\nA-3F 規定\n王小明 請出示證件", Last(screen));
    }

    [Fact]
    public void RecordActionsChangeTheServersRecordsAndPageActionsMoveBetweenPages()
    {
        // The actions change the record's phone and party size, register another visit, go to the
        // companions page and back, and then delete a different visitor.
        var screen = host.Run(host.Url, [.. SignIn, "tap 訪客登記", "tap 王小明", "tap 改電話", "tap 改人數", "tap 再次來訪", "tap 同行者", "tap 返回",
            "tap 同行者", "tap 回列表", "tap 陳大華", "tap 刪除"]);
        Assert.Contains("訪客資料\n王小明\nA-3F\n0987654321", screen);
        Assert.Contains("同行者\n王小明 同行 5 人", screen);
        Assert.Contains("(toast) 已登記", screen);
        Assert.Contains("王小明\nA-3F\n2025-03-09", screen);
        Assert.Contains("(toast) 已刪除", screen);
        var list = Last(host.Run(host.Url, [.. SignIn, "tap 訪客登記"]));
        Assert.DoesNotContain("陳大華", list);
        Assert.Contains("王小明\nA-3F\n2025-03-09", list);
    }

    [Fact]
    public void SelectedRowsAreSummedCountedAndHandedOn()
    {
        var screen = Last(host.Run(host.Url, [.. SignIn, "tap 公設資訊", "tap 健身房", "tap 游泳池"]));
        // Choosing two rows shows their count, a summed value of 230, and a value from the chosen
        // rows.
        Assert.Contains("已選 2 項\n230\nB1", screen);
    }

    [Fact]
    public void ChosenValueChangesOtherFieldsTitleVisibilityAndRequirement()
    {
        // The facility is chosen three times so the field titles, visibility and requirements are
        // checked after each change; the first save is refused until the coach field, now
        // required, is filled.
        var screen = host.Run(host.Url, [.. SignIn, "tap 場地預約", "tap 新增", "tap 請選擇", "tap 健身房", "tap 請選擇", "tap 游泳池", "show", "tap 請選擇", "tap 健身房",
            "type 1 健身房", "type 2 2025-03-20", "tap 存檔", "tap 確定", "type 6 王教練", "tap 存檔"]);
        Assert.Contains("人數\n*\n[3: ] 1\n公設代碼\n[4: ] \n[ icon_scan2 ]\n場地\n[5: 請選擇] 游泳池\n[ 存檔 ]", screen);
        Assert.Contains("人數(健身房)\n*", screen);
        Assert.Contains("教練\n*\n[6: ] \n", screen);
        Assert.Contains("!! 教練不能為空", screen);
        Assert.Contains("健身房\n2025-03-20\n已確認", Last(screen));
    }

    [Fact]
    public void TriggersRunWhatTheDocumentNamesAndAFailedCheckStopsTheSave()
    {
        // The QR code holds the text 1, and scanning it must put the matching facility's name into
        // field 1.
        var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = new() { Width = 200, Height = 200 } }.Write("1");
        var png = Path.Combine(Directory.CreateTempSubdirectory().FullName, "facility.png");
        using (var f = File.Create(png))
            new StbImageWriteSharp.ImageWriter().WritePng(pixels.Pixels, pixels.Width, pixels.Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
        // The first save uses an unknown facility and is refused; after the scan the first date is
        // already booked, so only the second date saves.
        var screen = host.Run(host.Url, [.. SignIn, "tap 場地預約", "tap 游泳池", "back", "tap 新增", "type 1 網球場", "tap 存檔", "tap 確定",
            "tap icon_scan2", $"scan {png}", "type 2 2025-03-10",
            "tap 存檔", "tap 確定", "type 2 2025-03-12", "tap 存檔"]);
        Assert.Contains("(toast) 預約 游泳池 2025-03-10", screen);
        Assert.Contains("[1: ] 游泳池\n日期\n*\n[2: ] \n人數\n*\n[3: ] 1", screen);
        Assert.Contains("!! 無此公設", screen);
        Assert.Contains("!! 該時段已被預約", screen);
        Assert.Contains("游泳池\n2025-03-12\n已確認", Last(screen));
        // Exactly one booking on the taken date stays in the list.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Last(screen), "2025-03-10"));
        // Saving the booking also made the trigger write a notice row for its date.
        Assert.Contains("\"bookDate\":\"2025-03-12\"", host.Api("service/reservationNotice/getList").ToJsonString());
        Assert.Contains("(toast) 訪客 王小明 到訪 A-3F", host.Run(host.Url, [.. SignIn, "tap 訪客登記", "tap 王小明"]));
    }

    [Fact]
    public void SettingsScriptsUseTheEngineFunctionsAndAScriptErrorLeavesTheAppRunning()
    {
        // The script buttons read the signed-in user, query a facility, notify a unit and fail on
        // purpose; the last navigation must still work after that failure.
        var screen = host.Run(host.Url, [.. SignIn, "tap 訪客登記", "tap 王小明", "tap 簽到", "tap 公設查詢", "tap 確定", "tap 通知住戶", "tap 確定",
            "tap 錯誤腳本", "tap 前往報修"]);
        Assert.Contains("簽到人 系統管理員", screen);
        Assert.Contains("!! 查詢結果 游泳池 06:00-22:00", screen);
        Assert.Contains("(toast) 已通知 A-3F", screen);
        Assert.Contains("== 報修申請 ==", Last(screen));
        // A party of 12 breaks the save script's limit of 10 and is refused; the retry with 4
        // saves, and the record gets a BK number and the signed-in user.
        screen = host.Run(host.Url, [.. SignIn, "tap 場地預約", "tap 新增", "type 1 健身房", "type 2 2025-03-15", "type 3 12", "tap 存檔", "tap 確定",
            "type 3 4", "tap 存檔"]);
        Assert.Contains("!! 預約 人數不可超過 10 人", screen);
        Assert.Matches(@"健身房\n2025-03-15\n已確認\nBK\d{13}\n系統管理員", screen);
        // The revisit action left an ISO date-time on the visitor record.
        Assert.Matches(@"\n\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\n再次來訪", Last(host.Run(host.Url, [.. SignIn, "tap 訪客登記", "tap 王小明"])));
    }
}
