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
        var screen = host.Run(host.Url, [.. SignIn, "tap 公設資訊", "back", "tap 公設一覽", "back", "tap 訪客登記", "tap 王小明"]);
        Assert.Contains("游泳池\nB1 06:00-22:00", screen);
        Assert.Contains("== 公設一覽 ==\n公設一覽\n游泳池\n健身房", screen);
        Assert.Contains("訪客資料\n王小明\n0912345678", Last(screen));
    }
}
