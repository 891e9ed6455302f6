/*
 * Provides an attached "Propertys" property that holds name/value pairs for any element.
 * SetObjectPropertys writes each pair onto the object by property name. Propertys can be built
 * from a JSON string, directly or through implicit conversion, and the TypeConverter lets XAML set
 * it from text.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using WelretraCommon;
using SignaturePad.Forms;
using System.ComponentModel;
using Syncfusion.SfPdfViewer.XForms;
using ZXing.Net.Mobile.Forms;
using Syncfusion.SfDataGrid.XForms;
using ObdeTec.Code.Extension;

namespace ObdeTec.Controls
{
    public static class Extend
    {
        public static readonly BindableProperty PropertysProperty =
       BindableProperty.CreateAttached("Propertys", typeof(Propertys), typeof(Element), new Propertys(), BindingMode.OneWay);

        public static Propertys GetPropertys(BindableObject bindable)
        {
            return bindable.GetValue(PropertysProperty) as Propertys;
        }
        public static void SetPropertys(BindableObject bindable, Propertys value)
        {
            bindable.SetValue(PropertysProperty, value);
        }

        public static void SetObjectPropertys(BindableObject o)
        {
            if (o == null) return;
            var ps = GetPropertys(o);
            // An object without pairs is left unchanged.
            if (ps.IsNull()) return;
            foreach (var p in ps)
            {
                // Any wins over the string Value when set, so a non-string object can be assigned.
                o.SetProperty(p.Name, p.Any ?? p.Value);
            }
        }


    }
   
	[Xamarin.Forms.TypeConverter(typeof(PropertysTypeConverter))]
    public class Propertys:List<Property>
    {
        public Propertys()
        {
        }

        public Propertys(string json)
        {
            if (!json.IsNull())
            {
                // The JSON is packed and turned into a dictionary; each key becomes a Property
                // name with its value, in the dictionary's order. Empty or unparsable JSON gives
                // an empty list.
                var dic = json.PackJson().ToDictionary();
                if (dic!=null)
                {
                    foreach (var key in dic.Keys)
                    {
                        Add(new Property() { Name = key, Value = dic[key] });
                    }
                }
            }
        }

        public static implicit operator Propertys(string json)
        {
            return new Propertys(json);
        }
    }
    public class Property
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public object Any { get; set; }
    }
}
