using System;
using System.Globalization;
using Xamarin.Forms;

namespace ObdeTec.Controls.Converter
{
    /// <summary>
    /// Turns true into false and back; anything that is not true counts as false.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }
}
