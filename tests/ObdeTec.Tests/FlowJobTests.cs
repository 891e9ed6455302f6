using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>Approval flows: a record's flow button, the flow pages laid out by APP_FLOW, and the inbox.</summary>
public class FlowJobTests(AppHost host) : IClassFixture<AppHost>
{
    static readonly string[] AsResident = ["tap 登入", "type 帳號=resident", "type 2 resident123", "type 請輸入驗證碼=1234", "tap 登入LOGIN"];

    static readonly string[] SignOut = ["tap menu", "tap 帳號登出"];

    static string[] Flow(string record, params string[] then) => ["tap 請購單", $"tap {record}", "tap 簽核", .. then];

    /// <summary>The rows' texts, without the row icons that a tappable row shows.</summary>
    static string Rows(string screen) => screen.Replace("[ icon_list ]\n", "");

    [Fact]
    public void SubmittedRecordWaitsForTheNextSigner()
    {
        var submitted = host.Run(host.Url, [.. SignIn, .. Flow("採購清潔用品", "tap 申請", "tap 送出申請", "tap 確定")]);
        Assert.Contains("!! 執行成功", submitted);
        var reopened = host.Run(host.Url, [.. SignIn, .. Flow("採購清潔用品", "tap 過程圖")]);
        Assert.Contains("!! 請選擇 [撤回] [簽核記錄] [過程圖]", reopened);
        Assert.Contains("申請\n系統管理員\n已完成\n主管審核\n王小明\n進行中", Rows(Last(reopened)));
    }

    [Fact]
    public void NextSignerPassesFromTheInboxAndTheSubmitterSeesBothSteps()
    {
        var passed = host.Run(host.Url, [.. SignIn, .. Flow("更換大廳地毯", "tap 申請", "tap 送出申請", "tap 確定"), .. SignOut,
            .. AsResident, "tap 電子簽核", "tap 更換大廳地毯", "tap app_setting", "tap 通過", "tap 確定通過", "tap 確定"]);
        Assert.Contains("!! 執行成功", passed);
        var seen = host.Run(host.Url, [.. SignIn, "tap 電子簽核", "tap 經辦", "back", .. Flow("更換大廳地毯", "tap 簽核記錄")]);
        Assert.Contains("經辦\n請購簽核\n申請\n更換大廳地毯", Rows(seen));
        Assert.Contains("申請\n系統管理員\n申請\n主管審核\n王小明\n通過", Rows(Last(seen)));
    }
}
