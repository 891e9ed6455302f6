/*
 * Type converter that builds a Propertys from a string through its constructor and turns one back
 * into text through Serialize.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using ObdeTec.Controls;
using WelretraCommon;

namespace ObdeTec.Code.Extension
{
    public class PropertysTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
           return sourceType == typeof(string);
        }

        /// <summary>
        /// A null value is not a string, so it reaches the base converter along with every other
        /// non-string type.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s)
                return new Propertys(s);
            return base.ConvertFrom(context, culture, value); 
        }

        /// <summary>
        /// Other destination types, or a value that is not a Propertys, fall to the base converter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value is Propertys v)
                {
                    return v.Serialize();
                }
            }
            return base.ConvertTo(context, culture, value, destinationType); 
        }

    }
}
