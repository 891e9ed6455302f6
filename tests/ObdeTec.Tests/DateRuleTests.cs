/*
 * Checks the date helper's period bounds and the grid-length converter by calling them directly
 * with fixed inputs, without starting the app host.
 */
using System;
using ObdeTec;
using ObdeTec.Code.Extension;
using Xamarin.Forms;
using Xunit;

namespace ObdeTec.Tests;

public class DateRuleTests
{
    [Fact]
    public void MonthEndIsTheLastSecondOfTheMonth()
    {
        // MonthEnd keeps the input's month, moves to its last day and sets 23:59:59, so a
        // leap-year February ends on the 29th whatever the input's time.
        Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 59), DateHelper.FormatDate(DateType.MonthEnd, new DateTime(2024, 2, 10, 8, 0, 0)));
        Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 59), DateHelper.FormatDate(DateType.MonthEnd, new DateTime(2024, 12, 5)));
    }

    [Fact]
    public void WeekRunsFromMondayToSunday()
    {
        // A week starts on Monday at midnight and ends on Sunday at 23:59:59, so this Wednesday
        // maps back two days and forward four.
        var wednesday = new DateTime(2026, 12, 16, 10, 30, 0);
        Assert.Equal(new DateTime(2026, 12, 14), DateHelper.FormatDate(DateType.WeekStart, wednesday));
        Assert.Equal(new DateTime(2026, 12, 20, 23, 59, 59), DateHelper.FormatDate(DateType.WeekEnd, wednesday));
        // A Sunday ends its own week.
        var sunday = new DateTime(2026, 12, 20, 10, 30, 0);
        Assert.Equal(new DateTime(2026, 12, 14), DateHelper.FormatDate(DateType.WeekStart, sunday));
        Assert.Equal(new DateTime(2026, 12, 20, 23, 59, 59), DateHelper.FormatDate(DateType.WeekEnd, sunday));
    }

    [Fact]
    public void GridLengthConverterReadsPixelsAutoAndStars()
    {
        var converter = new GridLengthConverter();
        // A bare number gives an absolute length, "Auto" the auto length, "n*" a star weight, and
        // any other text null.
        Assert.Equal(new GridLength(120), converter.Convert("120", null, null, null));
        Assert.Equal(GridLength.Auto, converter.Convert("Auto", null, null, null));
        Assert.Equal(new GridLength(2, GridUnitType.Star), converter.Convert("2*", null, null, null));
        Assert.Null(converter.Convert("wide", null, null, null));
    }
}
