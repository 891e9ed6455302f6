/*
 * Expands template text and resolves date tokens. Format hands a string, with its optional values,
 * page id and program settings, to a formatter object. Format2 finds each ${...} block, expands
 * its inner text through Format using only the values, and splices the result back in. TrySignDate
 * turns a comma-separated token list into date text by applying the tokens in order to one running
 * date.
 */
using ObdeTec.Code.Extension;
using ObdeTec.Controls;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObdeTec
{
    public static class StringFormat
    {
        /// <summary>
        /// Strings that IsNull flags come back unchanged, and no formatter object is created for
        /// them.
        /// </summary>
        public static string Format(this string str, Dictionary<string, string> values = null, string pageid = null, ProgramSettings pro = null)
        {
            if (WelretraCommon.Extend.IsNull(str)) return str;
            return new MyFormat { str = str, values = values, pageid = pageid, pro = pro }.Format();                
        }        
        /// <summary>
        /// Tokens run left to right on one running date, so range keywords and offsets compose, and
        /// value holds the text from the last token. For "today,h8" the date moves to the day start
        /// that DateHelper gives, then 8 hours later. Empty tokens are skipped.
        /// </summary>
        public static bool TrySignDate(string signs, DateTime date, out string value)
        {
            string result = null;
            if (!WelretraCommon.Extend.IsNull(signs))
            {
                string[] signList = signs.Split(new char[] { ',' });
                foreach (string str in signList)
                {
                    if (WelretraCommon.Extend.IsNull(str)) continue;
                    double v;
                    switch (str.ToLower())
                    {
                        // t and t2 only format the date as it stands and do not move it for later
                        // tokens.
                        case "t": result = date.ToString("yyyy/MM/dd"); continue;
                        case "t2": result = date.ToString("yyyy/MM/dd HH:mm"); continue;

                        case "today":
                            {
                                date = DateHelper.FormatDate(DateType.ToDayStart, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "todayend":
                            {
                                date = DateHelper.FormatDate(DateType.ToDayEnd, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "thisweek":
                            {
                                date = DateHelper.FormatDate(DateType.WeekStart, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "thisweekend":
                            {
                                date = DateHelper.FormatDate(DateType.WeekEnd, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "thismonth":
                            {
                                date = DateHelper.FormatDate(DateType.MonthStart, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "thismonthend":
                            {
                                date = DateHelper.FormatDate(DateType.MonthEnd, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "thisyear":
                            {
                                date = DateHelper.FormatDate(DateType.YearStart, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "thisyearend":
                            {
                                date = DateHelper.FormatDate(DateType.YearEnd, date);
                                result = date.ToUtcString();
                            }
                            continue;
                        case "now":
                            result = date.ToUtcString();
                            continue;
                        default:
                            {
                                // An offset needs a one-letter unit followed by at least two
                                // characters that parse as a number. "d-1" goes back one day,
                                // while "d1" is too short and is used as a format string.
                                if (str.Length >= 3 && double.TryParse(str.Substring(1), out v))
                                {
                                    // The unit letter keeps its original case, unlike the
                                    // keywords, so "D-1" matches no unit.
                                    switch (str.Substring(0, 1))
                                    {
                                        case "d": date = date.AddDays(v); break;
                                        case "h": date = date.AddHours(v); break;
                                        case "s": date = date.AddSeconds(v); break;
                                        // Months and years take whole numbers: Convert.ToInt32
                                        // rounds ties to the even neighbour, so "m2.5" adds 2
                                        // months.
                                        case "m": date = date.AddMonths(Convert.ToInt32(v)); break;
                                        case "y": date = date.AddYears(Convert.ToInt32(v)); break;
                                        // A numeric token with an unknown unit fails the whole
                                        // call with a null value and drops earlier results.
                                        default: value = null; return false;
                                    }
                                    result = date.ToUtcString();
                                    continue;
                                }
                                // Any other token is passed to DateTime.ToString as a format
                                // pattern.
                                result = date.ToString(str); continue;
                            }
                    }
                }
            }
            else if (date != DateTime.MinValue)
                result = date.ToUtcString();
            // With no tokens, a MinValue date leaves value null, yet the call still reports
            // success.
            value = result;
            return true;
        }
        /// <summary>
        /// Blocks are found in the original string but replaced in the running result, and Replace
        /// swaps every copy of a matched block at once.
        /// </summary>
        public static string Format2(string str, Dictionary<string, string> values = null)
        {
            if (WelretraCommon.Extend.IsNull(str)) return str;
            var result = str;
            // Each match ends at the "}" that closes its "${", past any "{...}" placeholders
            // inside, so every placeholder on a line forms its own match.
            var regG = Regex.Matches(str, @"[$][{]([^{}]|[{][^{}]*[}])*[}]");
            foreach (var p in regG)
            {
                var key = p.ToString();
                // Strips "${" and the closing "}": for "${abc}", length 6, Substring(2, 3) gives
                // "abc". No page id or settings are passed on.
                var v = Format(key.Substring(2, key.Length - 3), values);
                result = result.Replace(key, v);
            }
            return result;
        }

    }
}
