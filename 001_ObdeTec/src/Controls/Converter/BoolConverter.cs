/*
 * Turns a bound value into a boolean for Xamarin.Forms bindings, steered by the converter
 * parameter. A JSON parameter can pick a field out of a JSON value and test it with an "equal" or
 * "unequal" entry. A plain parameter is compared as text. With no parameter, a string value such
 * as "true", "1" or "y" counts as true, in any case. Every other case yields false, and
 * ConvertBack always returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

using WelretraCommon;
namespace ObdeTec.Controls.Converter
{
    public class BoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string sValue = value?.ToString();
            string sParameter = parameter?.ToString();

            if (sParameter.IsJson())
            {
                try
                {
                    Dictionary<string, string> dicParameter = sParameter.ToDictionary();
                    // When the value is JSON too, the field named by "field" is compared, or "id"
                    // without it; e.g. parameter {"field":"state","equal":"2"} with value
                    // {"state":"2"} gives true.
                    if (sValue.IsJson())
                    {
                        Dictionary<string, string> dicValue = sValue.ToDictionary();
                        string sParameterField = dicParameter.Get("field");
                        if (sParameterField != null)
                        {
                            sValue = dicValue.Get(sParameterField);
                        }
                        else
                        {
                            sValue = dicValue.Get("id");
                        }
                    }
                    // "equal" wins when both entries are given; with neither, or after a caught
                    // exception, control reaches the final false.
                    string sEqual = dicParameter.Get("equal");
                    if (sEqual != null)
                    {
                        return sValue == sEqual;
                    }
                    string sUnequal = dicParameter.Get("unequal");
                    if (sUnequal != null)
                    {
                        return sValue != sUnequal;
                    }
                }

                catch (Exception ex)
                {
                    WelretraCommon.Essentials.Common.WriteError(ex);
                }
            }
            else
            {
                if (parameter != null)
                {
                    return sValue == sParameter;
                }
                if (value is string)
                {
                    string svalue = ((string)value).ToLower();
                    return svalue == "true" || svalue == "1" || svalue == "y";
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true;
        }
    }
}
