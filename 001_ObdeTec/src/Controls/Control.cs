/*
 * Holds small shared helpers for controls: a thin horizontal separator, display-value conversion,
 * and parsing of short parameter strings. ConvertValue maps a raw value through a lookup taken
 * either from the convert string itself or from a named entry under the current project's XAML
 * "Convert" element.
 */
using System;
using System.Collections.Generic;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    public class Line : BoxView
    {
        public Line()
        {
            // A height of 1 with a light gray background draws the box as a horizontal divider.
            this.HeightRequest = 1;
            this.BackgroundColor = Color.LightGray;
        }
    }

    public class ControlCommon
    {
        /// <summary>
        /// 轉換顯示值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ConvertValue(string value, string convert)
        {
            // With no convert spec the value passes through unchanged; a null value is then
            // treated as empty text.
            if (convert.IsNull()) return value;
            if (value == null) value = string.Empty;

            // A leading backslash is stripped and the rest is used as given; otherwise a spec
            // containing a colon is wrapped in braces, so "a:b" becomes "{a:b}", before the JSON
            // test.
            if (convert.StartsWith("\\"))
            {
                convert = convert.Substring(1);
            }
            else if (convert.IndexOf(":") != -1)
            {
                convert = "{" + convert + "}";
            }

            var r = value;
            //可能為Json
            if (convert.IsJson())
            {
               // The value is passed as its own fallback to the lookup. If neither JSON nor
               // project XAML applies, r keeps the original value.
               r = convert.ToDictionary()?.Get(value, value);
            }
            else
            {
                //轉換機制  
                var xaml = Common.CurrentPro?.Xaml;
                if (xaml != null)
                {
                    var c = xaml.Root.Element("Convert")?.Element(convert)?.Value?.ToDictionary();
                    r = c?.Get(value, value);
                }
            }

            return r;
        }

        public static Dictionary<string, string> CreateParameter(string value)
        {
            if (value.IsNull()) return null;

            var ps = new Dictionary<string, string>();
            // Each comma-separated item becomes one entry: "a:1,b" gives a="1" and b="true".
            // Anything after a second colon is dropped, and a repeated key keeps its last value.
            value.Split(',').Each(s =>
            {
                var ss = s.Split(':');
                ps[ss[0]] = ss.Length > 1 ? ss[1] : "true";
            });

            return ps;
        }

        public static Dictionary<string, string> GetParameters(object con)
        {
            // Returns null unless the object's Parameters property holds a string-to-string
            // dictionary.
            if (!(con.GetProperty("Parameters") is Dictionary<string, string> ps)) return null;
            return ps;
        }

    }

}
