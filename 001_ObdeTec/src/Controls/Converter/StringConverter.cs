/*
 * Builds display text by filling the parameter in as a StringFormat template, after SignParse,
 * with IModel.Data or a dictionary's entries. A string value passes through untouched even when a
 * parameter is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

using WelretraCommon;

namespace ObdeTec.Controls.Converter
{
    public class StringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                return value;
            }
            if (parameter is string sParameter)
            {
                Dictionary<string, string> dataKeyValue = null;
                if (value is IModel model)
                {
                    dataKeyValue = model.Data;
                }
                else if (value is Dictionary<string, string> dicValue)
                {
                    dataKeyValue = dicValue;
                }
                // For any other value type the template is formatted with a null dictionary, and
                // without a string parameter the result is empty.
                return StringFormat.Format(sParameter.SignParse(), dataKeyValue); ;
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
