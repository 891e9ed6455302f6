/*
 * Turns a bound value into a Xamarin.Forms GridLength. A number becomes an absolute length, "auto"
 * in any letter case becomes Auto, and a number ending in "*" becomes a star size. Anything else,
 * including null, yields null, and conversion back always returns null.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec
{
    public class GridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return null;
            if (double.TryParse(value.ToString(), out double wpx))
            {
                return new GridLength(wpx);
            }
            string wstr = value.ToString().Trim();
            if (wstr.ToLower() == "auto") return GridLength.Auto;
            // For "2*" the trailing star is removed and 2 is parsed, giving a star length of 2; a
            // lone "*" leaves an empty string that fails parsing, so the result is null.
            if (wstr.EndsWith("*") && double.TryParse(wstr.Remove(wstr.Length - 1), out double wd2))
            {
                return new GridLength(wd2, GridUnitType.Star);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
