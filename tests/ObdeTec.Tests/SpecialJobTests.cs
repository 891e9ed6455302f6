/*
 * Exercises the pages that Special programs open: pre-scheduling a guard post's day, counting the
 * chosen day's attendance, the guard calendar, and paying fees. Each test seeds rows on the server
 * through host.Api, runs a scripted session, and then checks both the final screen and the rows
 * the server holds afterwards.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ObdeTec.Tests;

/// <summary>The pages that Special programs open: attendance pre-scheduling, today's attendance, the guard calendar, paying fees.</summary>
public class SpecialJobTests(AppHost host) : IClassFixture<AppHost>
{
    [Fact]
    public void ChosenDayIsPreScheduledAndAPunchedDayIsNotUnchosen()
    {
        // Creates this month's attendance sheet for building 1 and puts a 08:00-20:00 post on it,
        // so the pre-schedule page has a day for today to tap.
        var sheet = host.Api("hr/attendanceSheet/create", new { yearMonth = DateTime.Today.ToString("yyyy/MM"), buildingId = 1 });
        host.Api("hr/attendanceSheetSentry/create", new { attendanceSheetId = new { id = sheet["id"]!.GetValue<long>() }, guardSettingSentryId = new { id = 1, name = "大門哨" },
            startTime = "08:00", endTime = "20:00", isOvernight = false });
        var today = DateTime.Today.Day.ToString();
        var screen = host.Run(host.Url, [.. AppJobTests.SignIn, "tap 預排班", $"tap {today}"]);
        Assert.Contains("大門哨\n08:00-20:00", Last(screen));
        Assert.Contains("已排班:1日", Last(screen));
        var pre = host.Api("hr/attendanceSheetPre/getList?guardSettingSentryId=1").AsArray().Single()!;
        // Tapping today books one pre-schedule that starts on today's date at the post's 08:00
        // start time.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd") + "T08:00:00", pre["startDate"]!.ToString());

        // Linking the pre-schedule to a punch record makes it a punched day, which the server then
        // refuses to delete.
        host.Api("hr/attendanceSheetPre/update", new { id = pre["id"]!.GetValue<long>(), attendanceRawDataId = 7 });
        // The refused day stays chosen, so a second tap asks to remove it again and books nothing.
        screen = host.Run(host.Url, [.. AppJobTests.SignIn, "tap 預排班", $"tap {today}", "tap 確定", $"tap {today}", "tap 確定"]);
        Assert.Contains("!! 已有打卡記錄，不可刪除", screen);
        Assert.DoesNotContain("已排班:0日", screen);
        Assert.Single(host.Api("hr/attendanceSheetPre/getList?guardSettingSentryId=1").AsArray());
    }

    [Fact]
    public void AttendanceOfTheChosenDayCountsWhoHasPunched()
    {
        // The date step moves the picker to another day before confirming, so the counts and
        // shifts shown belong to that chosen day.
        var screen = Last(host.Run(host.Url, [.. AppJobTests.SignIn, "tap 今日考勤", $"tap {DateTime.Today:yyyy/MM/dd}", "date 2026/03/02", "tap 確定"]));
        Assert.Contains("2026/03/02\n已到人數\n1\n未到人數\n1\n早班\n班哨\n東門哨\n晚班\n班哨\n西門哨", screen);
        Assert.DoesNotContain("南門哨", screen);
    }

    [Fact]
    public void GuardCalendarCountsTheChosenSentrysDays()
    {
        // month is midnight on the first of this month; on the 17th, AddDays(1 - 17) goes back 16
        // days.
        var month = DateTime.Today.AddDays(1 - DateTime.Today.Day);
        // Offsets are hours from that midnight: 20 and 8 fall on day one, 44 on day two at 20:00,
        // and 56 on day three at 08:00 for the other post, so the chosen post's three rows cover
        // two days.
        foreach (var (id, name, at) in new[] { (3, "西門哨", 20), (3, "西門哨", 8), (3, "西門哨", 24 + 20), (2, "東門哨", 48 + 8) })
            host.Api("hr/attendanceSheetPre/create", new { guardSettingSentryId = new { id, name }, startDate = month.AddHours(at).ToString("s") });
        var screen = Last(host.Run(host.Url, [.. AppJobTests.SignIn, "tap 班哨行事曆", "tap 更多", "tap 西門哨"]));
        Assert.Contains("示範大樓-西門哨\n20:00-08:00", screen);
        Assert.Contains("已排班2日", screen);
    }

    [Fact]
    public void ChosenFeesMakeASlipWithTheServersBarcodesAndNoChoiceIsRefused()
    {
        // All items start chosen; the sheet opened and cancelled waits for that.
        string[] open = [.. AppJobTests.SignIn, "tap 我要繳費", "tap 已選2筆，前往付款", "tap 取消"];
        // Select-all here switches every item off, so the button reads zero chosen and no payment
        // choice appears.
        var refused = Last(host.Run(host.Url, [.. open, "tap 全選", "tap 已選0筆，前往付款"]));
        Assert.Contains("小計:\n$\n0\n[ ] check2\n管理費\n$\n1500", refused);
        Assert.DoesNotContain("水費", refused);
        Assert.DoesNotContain("清潔費", refused);
        Assert.DoesNotContain("請選擇付款方式", refused);

        // Tapping one of the two chosen items leaves one, and paying at a convenience store
        // creates a single slip for it.
        var screen = Last(host.Run(host.Url, [.. open, "tap 停車費", "tap 已選1筆，前往付款", "tap 超商代收"]));
        var slip = host.Api("charge/paymentSlip/getList").AsArray().Single()!;
        Assert.Equal(1500, slip["amount"]!.GetValue<double>());
        Assert.Contains($"應繳金額:\n1500\n{slip["barCode1"]}\n{slip["barCode2"]}\n{slip["barCode3"]}", screen);
        // The third barcode ends with the 1500 amount padded with leading zeros.
        Assert.EndsWith("00000001500", slip["barCode3"]!.ToString());
        // The slip links only to fee item 1.
        Assert.Equal("1", host.Api("charge/paymentSlipSalesChargeItem/getList").AsArray().Single()!["salesChargeItemId"]!.ToString());
    }

    /// <summary>
    /// Forwards to AppJobTests.Last, because this file does not import AppJobTests statically.
    /// </summary>
    static string Last(string screen) => AppJobTests.Last(screen);
}
