/*
 * Control date choices Year, Month, YearMonth; distinct from ObdeTec.DateType.
 */
namespace ObdeTec.Controls
{
    public enum DateType
    {
        Year,
        Month,
        YearMonth
    }
}
