/*
 * Drives the app through host.Run, which takes the shared SignIn steps followed by scripted taps,
 * typing, waits and scrolls, and returns text whose screens are separated by "----". Some tests
 * first create records through host.Api, and some read stored records back through it. The AppHost
 * is an xUnit class fixture, so every test in the class shares one instance and the records each
 * test makes. Expected dates come from DateTime.Today or DateTime.Now, so they follow the day the
 * tests run.
 */
using System;
using System.Linq;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>Programs built from their Pro settings: the query page, the edit page's field types, value pickers, head and detail.</summary>
public class ProgramFormJobTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public void QueryPageAndTabBarFilterTheSortedList()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 公設預約", "tap search", "type 1 健身房",
            "tap icon_check_date", "type 1 2025/01/10", "tap 確定", $"tap {DateTime.Now:yyyy/MM/dd}", "type 1 2025/02/12", "tap 確定", "tap 查詢", "tap 待審"]);
        // The regex checks the order of the sorted list: 新年團練, dated 2025-01-03, comes first and
        // 週末飛輪 last. After 待審 is tapped, only 夜間瑜珈 is left.
        Assert.Matches("新年團練[^-]*2025-01-03[\\s\\S]*住戶聚餐[\\s\\S]*晨間重訓[\\s\\S]*夜間瑜珈[\\s\\S]*週末飛輪", screen);
        Assert.Contains("夜間瑜珈", Last(screen));
        foreach (var other in new[] { "晨間重訓", "住戶聚餐", "週末飛輪", "新年團練" })
            Assert.DoesNotContain(other, Last(screen));
    }

    [Fact]
    public void DateSlideAndMonthBarsRequeryTheList()
    {
        // Seeds three courses at 09:00, one each for today, tomorrow and last month, so each view
        // has one course to show and others to leave out.
        foreach (var (title, date) in new[] { ("今日課程", DateTime.Today), ("明日課程", DateTime.Today.AddDays(1)), ("上月課程", DateTime.Today.AddMonths(-1)) })
            host.Api("service/formCourse/create", new { title, month = date.ToString("yyyy-MM"), startTime = date.ToString("yyyy-MM-dd'T'09:00:00") });
        var screen = host.Run(host.Url, [.. SignIn, "tap 課程時段", "tap right", "wait 1000", "back", "tap 課程月曆", "tap left", "wait 1000"]);
        var screens = screen.Split("----");
        // Picks the last 課程時段 screen whose date bar still reads yesterday then today. After "tap
        // right" the bar reads tomorrow then the day after, and only 明日課程 is listed.
        var day = Array.FindLast(screens, s => s.Contains("== 課程時段 ==") && s.Contains($"{DateTime.Today.AddDays(-1):MM/dd}\n{DateTime.Today:MM/dd}\n"))!;
        Assert.Contains("今日課程", day);
        Assert.DoesNotContain("明日課程", day);
        Assert.Contains($"{DateTime.Today.AddDays(1):MM/dd}\n{DateTime.Today.AddDays(2):MM/dd}\n[ right ]\n明日課程\n", screen);
        // The month view holds this month's course and not last month's. After "tap left" its
        // header shows last month's number and only 上月課程.
        var month = Array.FindLast(screens, s => s.Contains("== 課程月曆 ==") && s.Contains("今日課程"))!;
        Assert.DoesNotContain("上月課程", month);
        Assert.Contains($"{DateTime.Today.AddMonths(-1).Month}月\n[ right ]\n上月課程\n", Last(screen));
        Assert.DoesNotContain("今日課程", Last(screen));
    }

    [Fact]
    public void DateTabRequeriesTheListOnTheTappedDay()
    {
        foreach (var (title, date) in new[] { ("今日晨跑", DateTime.Today), ("明日茶會", DateTime.Today.AddDays(1)) })
            host.Api("service/formDateTab/create", new { title, startTime = date.ToString("yyyy-MM-dd'T'09:00:00") });
        var screen = host.Run(host.Url, [.. SignIn, "tap 每日課程", "wait 1500", $"tap {DateTime.Today.AddDays(1):MM/dd}", "wait 1500"]);
        // Before the tap, the bar runs yesterday, today, tomorrow and lists only 今日晨跑. Tapping
        // tomorrow moves the bar one day on and lists only 明日茶會.
        Assert.Contains($"每日課程\n{DateTime.Today.AddDays(-1):MM/dd}\n{DateTime.Today:MM/dd}\n{DateTime.Today.AddDays(1):MM/dd}\n今日晨跑\n----", screen);
        Assert.Contains($"每日課程\n{DateTime.Today:MM/dd}\n{DateTime.Today.AddDays(1):MM/dd}\n{DateTime.Today.AddDays(2):MM/dd}\n明日茶會", Last(screen));
        Assert.DoesNotContain("今日晨跑", Last(screen));
    }

    [Fact]
    public void EditPageFieldTypesAreCheckedAndSaved()
    {
        // Saves three times. The empty form fails the required checks. The 2025/03/01 save shows
        // that the venue is taken that day. The last save comes after the date is moved to
        // 2025/03/08.
        var saved = host.Run(host.Url, [.. SignIn, "tap 活動登記", "tap 新增", "tap 存檔", "tap 確定", "type 2 週末親子烘焙", "type 5 12人",
            "tap 請選擇", "tap 多功能教室", "tap icon_check_date", "type 1 2025/02/25", "type 2 18:00", "tap 確定",
            $"tap {DateTime.Now:yyyy/MM/dd}", "type 1 2025/03/01", "tap 確定", "tap time", "type 1 14:30", "tap 確定",
            "tap 麥克風", "tap 管理費扣抵", "tap switch", "tap ★", "tap 存檔", "tap 確定", "tap 2025/03/01", "type 1 2025/03/08", "tap 確定", "tap 存檔"]);
        Assert.Matches("!! 活動名稱不能為空\r?\n場地不能為空", saved);
        Assert.Contains("!! 該場地當日已有活動", saved);
        // The list shows the stored record as the server returns it.
        Assert.Contains("AC2025030800001\n週末親子烘焙\n系統管理員\n多功能教室\n2025-02-25T18:00:00\n2025-03-08T00:00:00\n14:30\n12\n1212\n2\ntrue\n1", Last(saved));
        // The phone field is never filled, so the stored record has no phone value.
        Assert.Null(host.Api("service/activity/getList?title=週末親子烘焙").AsArray().Single()!["phone"]);
        var reopened = Last(host.Run(host.Url, [.. SignIn, "tap 活動登記", "tap 週末親子烘焙"]));
        Assert.Contains("[4: 請選擇] 多功能教室", reopened);
        Assert.Contains("2025/03/08", reopened);
        Assert.Contains("[ icon_checkbox_status_correct ]\n麥克風", reopened);
        Assert.Contains("[switch on]", reopened);
    }

    [Fact]
    public void PickedSelectorRowFillsTheFieldAndIsSaved()
    {
        // The field typed as 1.5 shows that the decimal is kept. search2 opens the vendor picker,
        // which is scrolled twice and then searched for 音響 before a row is picked.
        var screen = host.Run(host.Url, [.. SignIn, "tap 活動登記", "tap 新增", "type 2 樂團練習", "type 5 1.5", "wait 1100", "tap 請選擇", "tap 頂樓花園", "tap search2", "scroll", "wait 1000", "scroll",
            "wait 1000", "type 1 音響", "wait 4000", "tap 信義音響租賃", "tap 存檔"]);
        Assert.Contains("中山餐飲外燴\n-\n[ icon_list ]\n信義音響租賃\n-\n[ icon_list ]\n大安烘焙材料行", screen);
        // Each swipe loads the next twenty: the third page holds the last vendor.
        Assert.Contains("萬華油漆行\n-\n[ icon_list ]\n萬華清潔公司\n", screen);
        // The search keeps the rows whose name holds the typed text.
        Assert.Contains("[1: 查詢] 音響\n[ search2 ]\n[ 清空 ]\n-\n[ icon_list ]\n信義音響租賃\n----", screen);
        Assert.Contains("廠商\n信義音響租賃\n[ search2 ]", screen);
        // The number field keeps its decimal point.
        Assert.Matches("樂團練習\n系統管理員\n頂樓花園\n[^\n]*\n1\\.5\nfalse\n2\n信義音響租賃\n", Last(screen));
    }

    [Fact]
    public void OnlyNewProgramOpensOnANewHeadAndSavesItsStepsAsOneRecord()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 訪客預約", "type 1 王小明", "tap 下一步", "type 1 拜訪親友", "tap 存檔"]);
        // The first screen is an empty head form with its required name field blank.
        Assert.Contains("== 訪客資料 ==\n訪客資料\n訪客姓名\n*\n[1: ] \n", screen);
        Assert.Contains("== 來訪時段 ==", screen);
        Assert.Contains("存檔成功\n[ 返回列表 ]", Last(screen));
    }

    [Fact]
    public void HeadIsSavedWithEachRepeatedBodyRowAndReopensWithIt()
    {
        var screen = host.Run(host.Url, [.. SignIn, "tap 來訪登記", "tap 新增", "type 1 張志明", "tap 下一步", "type 1 送花", "tap + 新增一筆", "type 2 修水電",
            "tap 存檔", "wait 1000", "show", "tap 修水電", "tap 下一步"]);
        Assert.Contains("事由2\n[ x_circle ]\n事由\n*\n[2: ] 修水電", screen);
        // The list shows one entry per body row, each repeating the head's name.
        Assert.Contains("== 來訪登記 ==\n來訪登記\n張志明\n送花\n張志明\n修水電\n", screen);
        Assert.Contains("== 來訪者 ==\n來訪者\n姓名\n*\n[1: ] 張志明", screen);
        Assert.Contains("== 事由 ==", Last(screen));
        Assert.Contains("[1: ] 修水電", Last(screen));
        // Each row is stored with the head's values.
        Assert.Equal(["送花", "修水電"], host.Api("service/formVisit/getList?name=張志明").AsArray().Select(r => (string)r!["purpose"]!));
        // A row added after an earlier copy is removed takes a number no row holds.
        var added = host.Run(host.Url, [.. SignIn, "tap 來訪登記", "tap 新增", "type 1 張志明", "tap 下一步", "tap + 新增一筆", "tap + 新增一筆",
            "tap x_circle", "tap 確定", "tap + 新增一筆"]);
        // Rows 事由2 and 事由3 are added and one is removed, so the next row added is numbered 4.
        Assert.Contains("事由4\n[ x_circle ]", Last(added));
    }

    [Fact]
    public void ConfirmDefaultAsksBeforeTheButtonRuns()
    {
        // The call button dials the record's number: a new record's empty phone dials nothing.
        var screen = host.Run(host.Url, [.. SignIn, "tap 活動登記", "tap 新增", "tap 撥打聯絡人", "tap 返回列表", "tap 取消", "show", "tap 返回列表", "tap 確定", "tap 確定",
            "tap 社區讀書會", "tap 撥打聯絡人"]);
        // declined keeps the text before the last 返回列表 prompt: the empty-phone dial and the prompt
        // answered with 取消. No device call may appear there.
        var declined = screen[..screen.LastIndexOf("!! 確定返回列表？")];
        Assert.Contains("!! 確定返回列表？ [確定] [取消]", declined);
        Assert.DoesNotContain("(device)", declined);
        Assert.DoesNotContain("確定撥打聯絡人電話", screen);
        // Once the prompt is confirmed, the app is back on the 活動登記 list.
        Assert.Contains("== 活動登記 ==", screen[screen.LastIndexOf("!! 確定返回列表？")..]);
        Assert.Contains("(device) PhoneDialer.Open 0223456789", screen);
    }
}
