/*
 * Checks offline work by running the app against the host under the name localhost. A building's
 * offline data is downloaded, later starts work with the network off, and records are saved and
 * edited locally. Once the network is back they are uploaded, together with an attached file, and
 * a booking the server refuses ends up in the offline temp table. Tests that hand RunIn a data
 * folder keep the app's local store there, so a later run with the same folder sees what the
 * earlier one saved.
 */
using System.IO;
using Xunit;
using static ObdeTec.Tests.AppJobTests;

namespace ObdeTec.Tests;

/// <summary>Offline work (the OffLine settings document): the server is reached as localhost, whose host setting turns offline work on.</summary>
public class OfflineJobTests(AppHost host) : IClassFixture<AppHost>
{
    /// <summary>
    /// Only the host name changes; the port and path of host.Url stay as they are.
    /// </summary>
    string Server => host.Url.Replace("127.0.0.1", "localhost");

    /// <summary>Signs in, downloads the offline data of the building, and switches the network off, taking offline mode.</summary>
    static readonly string[] Offline = [.. SignIn, "tap menu", "tap 更新離線數據", "tap 示範大樓", "tap 確定", "wait 3000", "network off", "tap 確定"];

    [Fact]
    public void DownloadStoresTheOfflineProgramsAndTheBuildingsRows()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var screen = host.RunIn(data, Server, [.. SignIn, "tap menu", "tap 更新離線數據", "tap 示範大樓", "tap 確定", "wait 3000"]);
        Assert.Contains("請選擇需要離線的大樓", screen);
        // The whole local store is one JSON file; it must hold the offline program settings
        // request and the chosen building's record, and must leave out a record that belongs
        // elsewhere.
        var store = File.ReadAllText(Path.Combine(data, "files", "properties.json"));
        Assert.Contains("OffLine_pro/appSetting/getAll?type=Pro&proId=Repair", store);
        Assert.Contains("電梯異音", store);
        Assert.DoesNotContain("水管漏水", store);
    }

    [Fact]
    public void WithTheNetworkOffTheNextStartWorksWithoutTheServer()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var screen = host.RunIn(data, Server, Offline);
        Assert.Contains("!! 網路已斷開,是否返回並刷新列表？", screen);
        // The second start points at a port where no server is expected, so reaching the repair
        // list shows it worked from the stored data alone.
        var next = host.RunIn(data, "http://localhost:9/", "tap 報修申請");
        Assert.DoesNotContain("無法連接伺服器", next);
        Assert.Contains("== 報修申請 ==", Last(next));
    }

    [Fact]
    public void OfflineRecordIsSavedLocallyAndEdited()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var screen = host.RunIn(data, Server, [.. Offline, "tap 報修申請", "tap 新增", "type 2 離線報修", "type 3 頂樓", "tap 存檔", "wait 3000",
            "tap 離線報修", "type 2 離線報修已改", "tap 存檔", "wait 3000"]);
        Assert.Contains("離線報修已改", Last(screen));
        Assert.Contains("電梯異音", Last(screen));
        Assert.Contains("離線報修已改", File.ReadAllText(Path.Combine(data, "files", "properties.json")));
        // While offline, the edit exists only in the local store; the server has no such row until
        // the network comes back.
        Assert.Empty(host.Api("service/repair/getList?title=離線報修已改").AsArray());
        // The same data folder is reused, so reconnecting finds the pending record; Single then
        // checks it was uploaded once and not duplicated.
        var back = host.RunIn(data, Server, "network on", "tap 確定", "wait 3000");
        Assert.Contains("(toast) 離線數據上傳完成", back);
        Assert.Single(host.Api("service/repair/getList?title=離線報修已改").AsArray());
    }

    [Fact]
    public void BackOnlineTheSavedRecordAndItsFileReachTheServer()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "漏水照片.txt");
        File.WriteAllText(file, "photo");
        var screen = host.Run(Server, [.. Offline, "tap 報修申請", "tap 新增", "type 2 離線補傳", "type 3 地下室", $"file {file}", "tap plus",
            "tap 存檔", "wait 3000", "back", "network on", "tap 確定", "wait 3000"]);
        Assert.Contains("!! 網路已連接，是否返回並刷新列表？", screen);
        Assert.Contains("(toast) 離線數據上傳完成", screen);
        var saved = host.Api("service/repair/getList?title=離線補傳")[0]!;
        // The record number is made by the server on upload: RP followed by 13 digits.
        Assert.Matches(@"^RP\d{13}$", (string)saved["no"]!);
        Assert.Equal("漏水照片.txt", (string)host.Api("file/file/get?id=" + saved["fileId"])["files"]![0]!["fileName"]!);
    }

    [Fact]
    public void BackOnlineABookingTheServerRefusesGoesToTheOfflineTemp()
    {
        var screen = host.Run(Server, [.. Offline, "tap 場地預約", "tap 新增", "type 1 游泳池", "type 2 2025-03-10", "type 3 2", "tap 存檔", "wait 3000", "back",
            "network on", "tap 確定", "wait 3000"]);
        // The upload is refused because the slot is taken, so the day keeps its single earlier
        // booking, and the refused call's API path and JSON are kept as an offline temp row.
        Assert.Contains("!! 離線數據上傳部分失敗：該時段已被預約", screen);
        Assert.Single(host.Api("service/reservation/getList?bookDate=2025-03-10").AsArray());
        var temp = host.Api("baseinfo/offlineTemp/getList?proId=Reservation")[0]!;
        Assert.Equal("service/reservation/create", (string)temp["Api"]!);
        Assert.Contains("游泳池", (string)temp["Json"]!);
    }
}
