using System;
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
        Assert.Matches("新年團練[^-]*2025-01-03[\\s\\S]*住戶聚餐[\\s\\S]*晨間重訓[\\s\\S]*夜間瑜珈[\\s\\S]*週末飛輪", screen);
        Assert.Contains("夜間瑜珈", Last(screen));
        foreach (var other in new[] { "晨間重訓", "住戶聚餐", "週末飛輪", "新年團練" })
            Assert.DoesNotContain(other, Last(screen));
    }
}
