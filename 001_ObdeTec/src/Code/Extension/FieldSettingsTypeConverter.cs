/*
 * Type converter between a string and a FieldSettings, letting a bare field name stand for the
 * whole settings object.
 */
using System;
using System.ComponentModel;
using System.Globalization;


namespace ObdeTec.Code.Extension
{
    public class FieldSettingsTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string));
        }

        /// <summary>
        /// A string is placed in the Field of the object returned by A.Common.CreateField(), and
        /// nothing else is set; any other value goes to the base converter.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string item = value as string;
            if (item != null)
            {
                var f = A.Common.CreateField();
                f.Field = item;
                return f;
            }
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Handles only a FieldSettings going to string, returning its Field; other values and
        /// destination types are passed to the base converter.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                var v1 = value as FieldSettings;
                if (v1 != null)
                {
                    return v1.Field;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

}
