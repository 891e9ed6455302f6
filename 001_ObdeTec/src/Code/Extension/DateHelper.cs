/*
 * Turns a date into a day, week, month or year boundary chosen by DateType, with starts at
 * midnight and ends at 23:59:59.
 */
using ObdeTec;
using System;

namespace ObdeTec.Code.Extension
{
    public static class DateHelper
    {
        /// <summary>
        /// Every branch builds a new DateTime from parts, so the input's time of day and Kind are
        /// dropped; an undefined DateType value returns the input unchanged.
        /// </summary>
        public static DateTime FormatDate(DateType t, DateTime date)
        {
            DateTime result;
            switch (t)
            {
                case DateType.ToDayStart:
                    result = new DateTime(date.Year, date.Month, date.Day);
                    break;
                case DateType.ToDayEnd:
                    result = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);
                    break;
                case DateType.WeekStart:
                    result = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    // Treats Monday as day one: for a Wednesday (3) it goes back 2 days to Monday;
                    // for a Sunday (0) it goes back 6 days.
                    result = result.AddDays(-(((int)date.DayOfWeek + 6) % 7));
                    break;
                case DateType.WeekEnd:
                    result = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);
                    // Moves forward to Sunday: a Wednesday has offset 2, so it adds 4 days, while
                    // a Sunday has offset 6 and adds none.
                    result = result.AddDays(6 - ((int)date.DayOfWeek + 6) % 7);
                    break;
                case DateType.MonthStart:
                    result = new DateTime(date.Year, date.Month, 1);
                    break;
                // Taking the first of the month, adding one month and subtracting one second gives
                // the month's last day at 23:59:59, so a 30-day month ends on day 30.
                case DateType.MonthEnd:
                    result = new DateTime(date.Year, date.Month, 1);
                    result = result.AddMonths(1);
                    result = result.AddSeconds(-1);
                    break;
                case DateType.YearStart:
                    result = new DateTime(date.Year, 1, 1);
                    break;
                case DateType.YearEnd:
                    result = new DateTime(date.Year, 12, 31, 23, 59, 59);
                    break;
                default:
                    result = date;
                    break;
            }
            return result;
        }
    }
}
