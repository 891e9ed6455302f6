/*
 * Covers the approval flow end to end: the admin submits records, the resident acts on them as the
 * next signer, and the admin then reads the record's history and diagram. Submit, Act and Flow
 * build step lists from a record title, and SignOut with AsResident switch users inside one run.
 * Each test uses its own record titles, because the shared server keeps what earlier tests
 * submitted.
 */
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>Approval flows: a record's flow button, the flow pages laid out by APP_FLOW, and the inbox.</summary>
public class FlowJobTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>
    /// Signs in as the resident account, which receives the submitted records in its inbox.
    /// </summary>
    static readonly string[] AsResident = ["tap 登入", "type 帳號=resident", "type 2 resident123", "type 請輸入驗證碼=1234", "tap 登入LOGIN"];

    static readonly string[] SignOut = ["tap menu", "tap 帳號登出"];

    /// <summary>
    /// Opens the record's flow, chooses apply, sends the application and closes the result message.
    /// </summary>
    static string[] Submit(string record) => Flow(record, "tap 申請", "tap 送出申請", "tap 確定");

    /// <summary>
    /// Opens the record from the inbox, picks the action from the settings menu, runs any extra
    /// steps such as typing a signer, confirms the action and its result, then backs out three
    /// pages so another Act can follow.
    /// </summary>
    static string[] Act(string record, string action, params string[] then) =>
        ["tap 電子簽核", $"tap {record}", "tap app_setting", $"tap {action}", .. then, $"tap 確定{action}", "tap 確定", "back", "back", "back"];

    /// <summary>
    /// Starts from the purchase-request list, opens the record by its title and presses its flow
    /// button before the given steps.
    /// </summary>
    static string[] Flow(string record, params string[] then) => ["tap 請購單", $"tap {record}", "tap 簽核", .. then];

    /// <summary>The rows' texts, without the row icons that a tappable row shows.</summary>
    static string Rows(string screen) => screen.Replace("[ icon_list ]\n", "");

    [Fact]
    public void SubmittedRecordWaitsForTheNextSigner()
    {
        var submitted = host.Run(host.Url, [.. SignIn, .. Submit("採購清潔用品")]);
        Assert.Contains("!! 執行成功", submitted);
        var reopened = host.Run(host.Url, [.. SignIn, .. Flow("採購清潔用品", "tap 過程圖")]);
        Assert.Contains("!! 請選擇 [撤回] [簽核記錄] [過程圖]", reopened);
        // The diagram rows give each step's name, signer and state: the application done and the
        // manager review in progress.
        Assert.Contains("過程名稱\n申請\n簽核人\n系統管理員\n狀態\n已完成\n過程名稱\n主管審核\n簽核人\n王小明\n狀態\n進行中", Rows(Last(reopened)));
    }

    [Fact]
    public void NextSignerPassesFromTheInboxAndTheSubmitterSeesBothSteps()
    {
        var passed = host.Run(host.Url, [.. SignIn, .. Flow("更換大廳地毯", "tap 申請", "tap 送出申請", "tap 確定"), .. SignOut,
            .. AsResident, "tap 電子簽核", "tap 更換大廳地毯", "tap app_setting", "tap 通過", "tap 確定通過", "tap 確定"]);
        Assert.Contains("!! 執行成功", passed);
        var seen = host.Run(host.Url, [.. SignIn, "tap 電子簽核", "tap 經辦", "back", .. Flow("更換大廳地毯", "tap 簽核記錄")]);
        // The handled list must show the record with its flow and step name, and its history must
        // list the application and the pass.
        Assert.Contains("流程名稱\n請購簽核\n過程名稱\n申請\n主旨\n更換大廳地毯", Rows(seen));
        Assert.Contains("過程名稱\n申請\n簽核人\n系統管理員\n動作\n申請\n過程名稱\n主管審核\n簽核人\n王小明\n動作\n通過", Rows(Last(seen)));
    }

    [Fact]
    public void RejectedRecordReturnsToTheSubmitterWhoWithdrawsItAndAVoidedOneEnds()
    {
        host.Run(host.Url, [.. SignIn, .. Submit("更換電梯燈管"), "back", "back", .. Submit("添購滅火器"), .. SignOut,
            .. AsResident, .. Act("更換電梯燈管", "駁回"), .. Act("添購滅火器", "作廢")]);
        // The rejected record is withdrawn by its submitter, after which its flow offers only
        // apply and cancel; the voided record's history must end with the void action.
        var screen = host.Run(host.Url, [.. SignIn, "tap 電子簽核", "back", .. Flow("更換電梯燈管", "tap 撤回", "tap 確定撤回", "tap 確定"),
            "back", "tap 簽核", "tap 取消", "back", "tap 添購滅火器", "tap 簽核", "tap 簽核記錄"]);
        Assert.Contains("流程名稱\n請購簽核\n過程名稱\n申請\n主旨\n更換電梯燈管", screen);
        Assert.Contains("!! 請選擇 [通過] [駁回] [加簽] [會簽] [作廢] [撤回]", screen);
        Assert.Contains("!! 請選擇 [申請] [取消]", screen);
        Assert.Contains("過程名稱\n主管審核\n簽核人\n王小明\n動作\n作廢", Last(screen));
    }

    [Fact]
    public void SignerAddedByPlusOrCounterHasItInTheInbox()
    {
        host.Run(host.Url, [.. SignIn, .. Submit("修繕頂樓防水"), "back", "back", .. Submit("購買監視器"), .. SignOut,
            .. AsResident, .. Act("修繕頂樓防水", "會簽", "type 1 admin"), .. Act("購買監視器", "加簽", "type 1 admin")]);
        var admin = host.Run(host.Url, [.. SignIn, "tap 電子簽核"]);
        // A counter-signed record stays in the resident's inbox as well, while an added signer
        // takes the record out of it.
        Assert.Contains("過程名稱\n主管審核\n主旨\n修繕頂樓防水", Last(admin));
        Assert.Contains("過程名稱\n主管審核\n主旨\n購買監視器", Last(admin));
        var resident = host.Run(host.Url, [.. AsResident, "tap 電子簽核"]);
        Assert.Contains("修繕頂樓防水", Last(resident));
        Assert.DoesNotContain("購買監視器", Last(resident));
    }

    [Fact]
    public void DiagramFromTheHandledListShowsTheFlowsSteps()
    {
        var screen = host.Run(host.Url, [.. SignIn, .. Submit("油漆樓梯扶手"), "back", "back", "back",
            "tap 電子簽核", "tap 經辦", "tap 油漆樓梯扶手", "tap app_setting", "tap 過程圖"]);
        // Opened from the handled list, the record offers no withdraw, yet its diagram matches the
        // one its submitter sees.
        Assert.Contains("!! 請選擇 [簽核記錄] [過程圖] [取消]", screen);
        Assert.Contains("過程名稱\n申請\n簽核人\n系統管理員\n狀態\n已完成\n過程名稱\n主管審核\n簽核人\n王小明\n狀態\n進行中", Last(screen));
    }

    /// <summary>The form's own check (a required field left blank) stops the action before it is posted; the code shows no message for it.</summary>
    [Fact]
    public void PlusWithoutASignerIsNotPosted()
    {
        var screen = host.Run(host.Url, [.. SignIn, .. Submit("清洗水塔"), .. SignOut,
            .. AsResident, "tap 電子簽核", "tap 清洗水塔", "tap app_setting", "tap 加簽", "tap 確定加簽"]);
        // The signer field is still empty and no message line is shown, so the action went no
        // further than the form.
        Assert.Contains("加簽人員\n*\n[1: ] \n確定加簽", Last(screen));
        Assert.DoesNotContain("!!", Last(screen));
    }
}
