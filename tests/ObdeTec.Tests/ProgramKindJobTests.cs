/*
 * These tests drive the app through `host.Run` with scripted taps, types, waits and scrolls, each
 * run prefixed by the sign-in commands from `AppJobTests.SignIn`. They assert on the rendered
 * text, which comes back with screens separated by "----", and `AppJobTests.Last` picks the final
 * screen. Where a save must reach the server, `host.Api` reads or seeds the service's data
 * directly. The `AppHost` class fixture is shared by every test in the class, so data saved by one
 * test is still there for the others.
 */
using Xunit;

namespace ObdeTec.Tests;

/// <summary>Program kinds beyond list and edit, each opened from the menu as a user reaches it.</summary>
public class ProgramKindJobTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>
    /// Prepends the shared sign-in commands so every run starts logged in, keeping the caller's
    /// commands in order after them.
    /// </summary>
    static string[] Signed(params string[] commands) => [.. AppJobTests.SignIn, .. commands];

    [Fact]
    public void CheckedRowsOfASelectorArePostedAndApplied()
    {
        // Tapping A棟 again after 提交 reopens the selector, so the last screen shows the rows as the
        // server now returns them.
        var screen = host.Run(host.Url, Signed("tap 巡檢派工", "tap A棟", "tap check2", "tap check4", "tap 提交", "tap A棟"));
        Assert.Contains("[x] check2\n消防栓檢查\n待辦", screen);
        // The rows for check2 and check4 now read 已完成, while check3 between them stays 待辦.
        Assert.Contains("消防栓檢查\n已完成\n[ ] check3\n緊急照明測試\n待辦\n[ ] check4\n水塔水位\n已完成", AppJobTests.Last(screen));
    }

    [Fact]
    public void CheckedRowsOfASelectorPageAreSavedThroughItsExecutePageAndNoneCheckedIsRefused()
    {
        // Splitting on "----" gives one entry per screen, so indexes counted from the end pick
        // screens after specific commands.
        var screens = host.Run(host.Url, Signed("tap 巡檢指派", "tap A棟", "tap 巡檢勤務", "tap 選擇", "tap 處理此單", "tap check2", "tap check4",
            "tap 處理此單", "type 1 陳志明", "tap 存檔", "tap 返回列表", "tap A棟", "tap 巡檢勤務")).Split("----");
        // With nothing checked the page stays: the next screen is the first check.
        var none = System.Array.FindIndex(screens, s => s.Contains("[ ] check4\n頂樓巡查\n王大明\n[ (已選0件)處理此單 ]"));
        Assert.Contains("[x] check2\n夜間巡邏", screens[none + 1]);
        // Counting back, ^1 follows 巡檢勤務, ^2 follows A棟, ^3 follows 返回列表, and ^4 follows 存檔.
        Assert.Contains("存檔成功", screens[^4]);
        // The reopened list shows check2 and check4 assigned to 陳志明, while the middle row keeps
        // 王大明.
        Assert.Contains("夜間巡邏\n陳志明\n停車場巡查\n王大明\n頂樓巡查\n陳志明", screens[^1]);
        // Select all (check1) keeps the rows already checked.
        var all = host.Run(host.Url, Signed("tap 巡檢指派", "tap A棟", "tap 巡檢勤務", "tap 選擇", "tap check3", "tap check1"));
        // Only check3 was tapped before check1, yet the counter reads 3.
        Assert.Contains("[ (已選3件)處理此單 ]", AppJobTests.Last(all));
    }

    [Fact]
    public void CheckedRowsOfAListSelectorArePostedByItsNextExecutePage()
    {
        var screens = host.Run(host.Url, Signed("tap 巡檢簽核", "tap 處理", "tap check1", "tap check3", "tap 處理", "type 簽核人=林主任", "tap 簽核",
            "wait 1000", "tap 確定", "back", "back", "tap 巡檢簽核")).Split("----");
        // With nothing checked the page stays: the next screen is the first check.
        var none = System.Array.FindIndex(screens, s => s.Contains("== 巡檢簽核 =="));
        Assert.Contains("[x] check1\n一月巡檢", screens[none + 1]);
        Assert.Contains("[x] check3\n三月巡檢\n未簽\n[ (已選2件)處理 ]", screens[none + 2]);
        Assert.Contains(screens, s => s.Contains("批次簽核\n[1: 簽核人] 林主任\n[ 簽核 ]\n!! 簽核完成"));
        // After reopening, check1 and check3 carry the signer 林主任, while check2 is still 未簽.
        Assert.Contains("一月巡檢\n林主任\n[ ] check2\n二月巡檢\n未簽\n[ ] check3\n三月巡檢\n林主任", screens[^1]);
    }

    [Fact]
    public void ChangedRowOfAListEditIsSaved()
    {
        // Field 2 of B棟's row is overwritten before the save.
        var saved = host.Run(host.Url, Signed("tap 巡檢備註", "tap B棟", "type 2 油位偏低", "tap 存檔"));
        Assert.Contains("[1: ] 發電機試車\n備註\n[2: ] 油位偏低", AppJobTests.Last(saved));
        // A separate run reopens the row, so the value must have come back from the server, not
        // from the screen state.
        var reopened = host.Run(host.Url, Signed("tap 巡檢備註", "tap B棟"));
        Assert.Contains("[2: ] 油位偏低", AppJobTests.Last(reopened));
    }

    [Fact]
    public void ChangedScoresAreSavedOnlyWithTheUpdPermission()
    {
        // The score buttons take the row's value a second after they are built; the user taps after that.
        string[] score = ["tap 二月消防點檢", "wait 2000", "tap 不合格", "tap 下一步", "tap 存檔"];
        // This run goes through 點檢查閱, and its output is not asserted.
        host.Run(host.Url, Signed(["tap 點檢查閱", .. score]));
        var saved = host.Run(host.Url, Signed(["tap 設備點檢", .. score]));
        // 不合格 shows 滅火器壓力 as 1 in the 設備點檢 run.
        Assert.Contains("滅火器壓力：1\n[ right ]\n合格\n不合格\n逃生門閉鎖：1", saved);
        Assert.Contains("存檔成功", AppJobTests.Last(saved));
        var reopened = host.Run(host.Url, Signed("tap 設備點檢", "tap 二月消防點檢", "wait 2000", "tap 全部合格", "tap 下一步", "tap 存檔"));
        // After 全部合格 the same item reads 0.
        Assert.Contains("滅火器壓力：0\n[ right ]\n合格\n不合格\n逃生門閉鎖：1", reopened);
        // Every row the server lists must have result "1".
        Assert.All(host.Api("service/inspectionItem/getList").AsArray(), row => Assert.Equal("1", (string)row!["result"]!));
    }

    [Theory]
    [InlineData("設施分布", "A棟", "A棟\n2\n緊急發電機\n總配電盤\nB棟\n1", "總配電盤", "A棟一樓電氣室")]
    [InlineData("設施樹狀", "B棟", "A棟\n2\nB棟\n1\n消防泵浦", "消防泵浦", "B棟地下二樓")]
    public void TreeGroupsTheServersRowsExpandsAndOpensANode(string menu, string group, string expanded, string node, string location)
    {
        // "show" is placed between the taps so the output includes the screens before and after
        // the group is expanded.
        var screen = host.Run(host.Url, Signed($"tap {menu}", "show", $"tap {group}", "show", $"tap {node}"));
        // Before expanding, each group shows its row count: A棟 has 2 and B棟 has 1.
        Assert.Contains("A棟\n2\nB棟\n1\n", screen);
        Assert.Contains(expanded, screen);
        // Opening the node shows its location in field 2 of the last screen.
        Assert.Contains($"[2: ] {location}", AppJobTests.Last(screen));
    }

    [Theory]
    [InlineData("tap 抄表紀錄")]
    [InlineData("tap 樓棟抄表", "tap A棟")]
    public void TableShowsAPageOfRowsAndTheNextOnScrolling(params string[] open)
    {
        // Each swipe (the page takes one every 3 seconds) loads the next page of ten: the first ends at A5-2, the second at A9-4.
        // One subtotal row follows the rows loaded so far.
        var screen = host.Run(host.Url, Signed([.. open, "show", "scroll", "wait 3100", "scroll"]));
        Assert.Contains("戶別\n度數\nA1-1\n1204\nA1-2\n987\nA2-1\n1530\n", screen);
        // The first page of ten closes with a subtotal of 11452.
        Assert.Contains("A5-2\n1085\n小計\n11452\n[", screen);
        Assert.Contains("A9-4\n1007\n小計\n21327\n[", screen);
        // The final subtotal includes A9-5: 21327 + 991 = 22318.
        Assert.Contains("A9-4\n1007\nA9-5\n991\n小計\n22318\n[", AppJobTests.Last(screen));
    }

    [Fact]
    public void TableFieldOfAFormShowsTheRowsOfItsRecord()
    {
        var screens = host.Run(host.Url, Signed("tap 樓棟度數", "tap B棟", "back", "tap A棟")).Split("----");
        // ^3 is the screen after tap B棟, whose table has headers but no rows before the next
        // element.
        Assert.Contains("B棟\n戶別\n度數\n[ icon_home_off ]", screens[^3]);
        Assert.Contains("A棟\n戶別\n度數\nA1-1\n1204\nA1-2\n987\nA2-1\n1530\n", screens[^1]);
    }

    [Fact]
    public void DataGridOfAXamlProgramShowsAPageOfRowsAndTheNextOnScrolling()
    {
        var screen = host.Run(host.Url, Signed("tap 度數一覽", "show", "scroll", "wait 1000", "scroll"));
        Assert.Contains("度數一覽\nA1-1\n1204\nA1-2\n987\nA2-1\n1530\n", screen);
        Assert.Contains("A5-2\n1085\n----", screen);
        Assert.Contains("A9-4\n1007\n----", screen);
        // After both scrolls, the grid's text ends with A9-5.
        Assert.EndsWith("A9-4\n1007\nA9-5\n991\n", screen);
    }

    [Fact]
    public void RowsPickedInATablePageFillTheirSumAndAreMarkedAfterTheSave()
    {
        var screen = host.Run(host.Url, Signed("tap 抄表請款", "tap 新增", "type 1 一月請款", "tap 選取度數", "wait 1000", "tap C1-1", "tap C1-3",
            "tap 確定", "tap 存檔", "wait 1000"));
        Assert.Contains("戶別\n度數\nC1-1\n120\nC1-2\n80\nC1-3\n50\n[ 全選 ]\n[ 確定 ]", screen);
        // Picking C1-1 (120) and C1-3 (50) fills the sum field with 170.
        Assert.Contains("總度數\n*\n[2: ] 170", screen);
        Assert.Contains("抄表請款\n一月請款\n170", AppJobTests.Last(screen));
        // On the server only the two picked rows carry the bill title, and the unpicked C1-2 stays
        // null.
        Assert.Equal(["一月請款", null, "一月請款"], System.Linq.Enumerable.Select(host.Api("service/billMeter/getList").AsArray(), r => (string?)r!["billTitle"]));
    }

    [Fact]
    public void ChartShowsTheSeriesAndTheNextPageAndChangesType()
    {
        var screen = host.Run(host.Url, Signed("tap 用電統計", "show", "tap [1:", "tap 餅圖"));
        Assert.Contains("[1: 請選擇] 直條圖\n度數\nA1-1\n1204\nA1-2\n987", screen);
        Assert.Contains("戶別\n度數\nA1-1\n1204\nA1-2\n987\nA2-1\n1530\n", screen);
        Assert.Contains("[1: 請選擇] 餅圖", AppJobTests.Last(screen));
        // In the pie view the single row A1-1 accounts for 100.00% of its series.
        Assert.Contains("A1-1\nA1-1\n度數\n度數\n100.00%\n1204", AppJobTests.Last(screen));
    }

    [Fact]
    public void ScheduleCountsEachDaysRecordsAndListsTheChosenDay()
    {
        // The back office plans this month's rounds: two on the 1st, one on the 20th.
        var month = System.DateTime.Today.ToString("yyyy-MM");
        foreach (var (item, at) in new[] { ("發電機巡檢", "01T09:00:00"), ("泵浦巡檢", "01T13:00:00"), ("水塔巡檢", "20T09:00:00") })
            host.Api("service/patrolPlan/create", new { item, planDate = $"{month}-{at}" });
        // The 1st's count (2) comes before the 2nd's day number and is tapped.
        var screen = host.Run(host.Url, Signed("tap 巡檢排程", "wait 3000", "tap 2", "wait 2000"));
        // Day 1 is followed by its count of 2 before day 2 appears.
        Assert.Contains("六\n1\n2\n2\n3\n", screen);
        // Day 20 shows a count of 1.
        Assert.Contains("\n20\n1\n21\n", screen);
        // After the calendar, the last screen lists the two plans of the chosen day.
        Assert.EndsWith("31\n發電機巡檢\n泵浦巡檢\n", AppJobTests.Last(screen));
    }

    [Fact]
    public void ReportPostsTheQueryAndShowsTheServersPage()
    {
        var screen = host.Run(host.Url, Signed("tap 抄表報表", "type 1 A2", "tap 查詢"));
        // The report screen shows the server URL it posts to, the service path, and the query text
        // typed into field 1, followed by the two matching A2 rows.
        Assert.Contains("== 抄表報表 ==\n抄表報表\n[web] " + host.Url + "report/report\nservice/meter\nqueryText=A2\n1\nA2-1\n1530\n1\nA2-2\n760\n", AppJobTests.Last(screen));
    }
}
