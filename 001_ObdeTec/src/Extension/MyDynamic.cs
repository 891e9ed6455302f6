/*
 * Extends WelretraCommon.MyDynamic so that dynamic access works over System.Text.Json JsonElement
 * content. Conversions first flatten the element to a string and then parse that string into the
 * requested type. Member access walks the object's properties and wraps each value it finds in a
 * new instance, so nested access keeps the same JSON handling. Content of any other type goes to
 * the base class.
 */
using System.Dynamic;
using System;
using System.Text.Json;
using System.Collections.Generic;
using WelretraCommon;
using WelretraCommon.Essentials;

namespace ObdeTec.Extension
{
    public class MyDynamic : WelretraCommon.MyDynamic
    {
        public MyDynamic(object content, bool isNullString = false) : base(content, isNullString)
        {

        }

        /// <summary>
        /// For JsonElement content this always returns true, so the base conversion is never
        /// reached; undefined and null elements become an empty string.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            var t = binder.ReturnType;
            switch (Content)
            {
                case JsonElement e:
                    string str = string.Empty;
                    switch (e.ValueKind)
                    {
                        case JsonValueKind.Undefined:
                            break;
                        case JsonValueKind.Object:
                        case JsonValueKind.Array:
                            str = e.ToString();
                            break;
                        case JsonValueKind.String:
                            str = (e.GetString());
                            break;
                        // GetDecimal throws when the number does not fit a decimal, and the
                        // resulting text follows the current culture's number format.
                        case JsonValueKind.Number:
                            var n = e.GetDecimal();
                            str = (n.ToString());
                            break;
                        case JsonValueKind.True:
                        case JsonValueKind.False:
                            var b = e.GetBoolean();
                            str = (b.ToString());
                            break;
                        case JsonValueKind.Null:
                            break;
                        default:
                            break;
                    }
                    // Fallbacks for text that does not parse: int gives -1 and double gives 0, so
                    // a JSON 3.5 read as int yields -1.
                    if (t == typeof(string))
                        result = str;
                    else if (t == typeof(int))
                        result = (int.TryParse(str, out var vi) ? vi : -1);
                    else if (t == typeof(double))
                        result = double.TryParse(str, out var vd) ? vd : 0;
                    else if (t == typeof(bool))
                        result = str.IsTrue();
                    else if (t == typeof(Dictionary<string, string>))
                    {
                        if (str.IsJson())
                            result = str.ToDictionary();
                        else
                            result = new Dictionary<string, string>();
                    }
                    else if (t.IsEnum)
                    {
                        // Matches the enum by exact, case-sensitive name; an empty or unmatched
                        // string, including a number such as "2", yields the first value from
                        // Enum.GetValues.
                        var arr = Enum.GetValues(t);
                        if (str?.Length > 0)
                        {
                            foreach (var item in arr)
                            {
                                if (item.ToString() == str)
                                {
                                    result = item;
                                    return true;
                                }
                            }
                        }
                        result = arr.GetValue(0);
                    }
                    else
                        result = Common.ChangeType(str, t);
                    return true;
            }
            return base.TryConvert(binder, out result);
        }

        /// <summary>
        /// EnumerateObject requires an Object element and throws otherwise; names compare
        /// case-sensitively, the first match wins, and no match falls through to the base lookup.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {

            switch (this.Content)
            {
                case JsonElement e:
                    var ens = e.EnumerateObject();
                    foreach (var item in ens)
                    {
                        if (item.Name == binder.Name)
                        {
                            result = new MyDynamic(item.Value);
                            return true;
                        }
                    }
                    break;
            }
            return base.TryGetMember(binder, out result);
        }
    }


}
