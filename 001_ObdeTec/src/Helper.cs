/*
 * Compares two strings, where a target starting with "!" means "not equal to the rest". It returns
 * false only on a definite mismatch.
 */
using WelretraCommon;
using System;
using Xamarin.Forms;

namespace ObdeTec
{
    public class Helper
    {
        /// <summary>
        /// 會判斷!開頭有無包含在target陣列中，判斷是否一樣（true：一樣）
        /// </summary>
        /// <param name="org"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool Equals(string org, string target)
        {
            // If either string is null, the result is true.
            if (org != null && target != null)
            {
                // For org "A": target "!A" gives false, target "!B" gives true, and target "B"
                // gives false.
                if (target.StartsWith("!"))
                {
                    if (org == target.Substring(1))
                        return false;
                }
                else
                {
                    if (org != target)
                        return false;
                }
            }
            return true;
        }

    }
}
