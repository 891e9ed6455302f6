using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

using WelretraCommon;

namespace ObdeTec.Controls.Converter
{
    public class ColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Color mainColor = GlobalStyle.MainColor;
            string colorName = parameter?.ToString();
            string colorKey = value?.ToString();

            if (!colorName.IsNull() && !colorKey.IsNull())
            {
                if (Common.PageInfo.CurrentPage.Resources.TryGetValue(colorName + "Color", out object obj))
                {
                    if (obj is Dictionary<string, Color> dicColor)
                    {
                        mainColor = dicColor.Get2(colorKey);
                        // A key that yields Color.Default falls back to the main color, and once
                        // the table is found the hex path below is never tried.
                        if (mainColor == Color.Default)
                        {
                            mainColor = GlobalStyle.MainColor;
                        }
                        return mainColor;
                    }
                }
            }

            if (value is string)
            {
                mainColor = Color.FromHex((string)value);
            }
            return mainColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return GlobalStyle.MainColor;
        }
    }
}
