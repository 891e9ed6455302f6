/*
 * Extracts text from dictionary or JSON data for a binding. A parameter starting with "{", "@" or
 * ":" is filled in as a template by StringFormat.Format, and any other parameter is taken as a key
 * whose entry is returned. A missing parameter, or a value that is neither a dictionary nor JSON,
 * passes the value through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

using WelretraCommon;

namespace ObdeTec.Controls.Converter
{
    public class JsonConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string sParameter = parameter?.ToString().Trim();
            if (sParameter.IsNull())
            {
                return value;
            }
            Dictionary<string, string> dataKeyValue;
            if (value is Dictionary<string, string> dicValue)
            {
                dataKeyValue = dicValue;
            }
            else
            {
                string svalue = value?.ToString();

                if (!svalue.IsJson())
                {
                    return value;
                }

                dataKeyValue = svalue.ToDictionary();
            }

            // These checks see the trimmed parameter, so leading spaces don't change which path is
            // taken.
            if (sParameter.StartsWith("{") || sParameter.StartsWith("@") || sParameter.StartsWith(":"))
            {
                return StringFormat.Format(sParameter, dataKeyValue);
            }
            else
            {
                return dataKeyValue.Get(sParameter);
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true;
        }
    }
}
