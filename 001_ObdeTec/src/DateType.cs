/*
 * Selects which boundary DateHelper.FormatDate computes: day, week, month or year start or end.
 */
namespace ObdeTec
{
    public enum DateType
    {
        ToDayStart,
        ToDayEnd,
        WeekStart,
        WeekEnd,
        MonthStart,
        MonthEnd,
        YearStart,
        YearEnd,
    }
}
