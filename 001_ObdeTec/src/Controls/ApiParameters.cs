/*
 * Turns a list of configured parameters into a name-to-value dictionary for an API call. GetData
 * walks the parameters in order. It defaults Field and Name from each other and skips a parameter
 * whose Filter halves format to different strings. It then takes the value from JavaScript when
 * one is set, otherwise from the ValueType branch; the plain branch is GetValue, which applies a
 * fixed order of sources. An exception stops the walk, is logged, and the entries gathered so far
 * are returned. GetDataAsync runs the same work on a pool thread.
 */
using Newtonsoft.Json;
using ObdeTec;
using ObdeTec.Views;
using WelretraCommon;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// As an Element it can have a Parent and take bindings, which GetData relies on for the
    /// JavaScript and page lookups.
    /// </summary>
    public class ApiParameter : Element, IDataValue
    {
        public string Field { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public string Sign { get; set; }

        /// <summary>
        /// Chooses the branch GetData takes when JavaScript is empty; Noraml and any unlisted value
        /// fall through to GetValue.
        /// </summary>
        public enum ApiValueType
        {
            Noraml,
            Key,
            Sum,
            PageData
        }

        /// <summary>
        /// Index into the parent command's KeyResults, read only when ValueType is Key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Two comma-separated templates; the parameter is kept only when both format to equal
        /// strings against the merged data.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// A view name and a property name separated by a comma, read from the containing page by
        /// GetValue.
        /// </summary>
        public string ControlProperty { get; set; }

        public ApiValueType ValueType { get; set; }

        /// <summary>
        /// When set, it replaces every ValueType branch: the script's result becomes the value.
        /// </summary>
        public string JavaScript { get; set; }

        public string Format { get; set; }

        public Dictionary<string, string> Data { get; set; }

        FieldSettings IDataValue.Field { get; set; }

        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(ApiParameter), false, default, BindingMode.TwoWay);

        /// <summary>
        /// The delegate passed here calls SetDataValue(null, "Value") when the bindable object is
        /// an IDataValue.
        /// </summary>
        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(ApiParameter), false, d => { if (!(d is IDataValue b)) { return; } b.SetDataValue(null, nameof(Value)); },BindingMode.TwoWay);

        /// <summary>
        /// Write-only switch: assigning true binds Data through DataProperty; assigning false does
        /// nothing.
        /// </summary>
        public bool IsBindData { set { if (value) { this.BindingDataValue(DataProperty); } } }

        /// <summary>
        /// Any value other than None makes GetValue ignore ControlProperty, Sign and Format.
        /// </summary>
        public DefaultType DefaultType { get; set; }
    }

    public class ApiParameterList : MyList<ApiParameter>
    {
        public Task<Dictionary<string, string>> GetDataAsync(Dictionary<string, string> data = null, ApiCommand command = null, bool isParseSign = true)
        {
            return Task.Run(() => GetData(data, command, isParseSign));
        }

        public Dictionary<string, string> GetData(Dictionary<string, string> bindData = null, ApiCommand command = null, bool isParseSign = true)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            try
            {
                foreach (ApiParameter p in this)
                {
                    // Each falls back to the other, so either can be given alone; when both are
                    // null, Field stays null and nothing is emitted.
                    p.Field ??= p.Name;
                    p.Name ??= p.Field;
                    if (!p.Field.IsNull())
                    {
                        if (!p.Filter.IsNull())
                        {
                            var data = bindData.Blend(p.GetDataOrBindingData());
                            string[] fs = p.Filter.Split(',');
                            string v1 = fs[0].Format(data);
                            // A filter with no comma compares the first half against an empty
                            // string.
                            string v2 = fs.Get(1, string.Empty).Format(data);
                            if (!Helper.Equals(v1, v2))
                            {
                                continue;
                            }
                        }
                    }
                    // Per-parameter Data is merged over the caller's data for the value branches
                    // and the script.
                    var bd = bindData.Blend(p.Data);
                    if (!p.Field.IsNull())
                    {
                        string value = null;
                        if (p.JavaScript.IsNull())
                        {
                            switch (p.ValueType)
                            {
                                case ApiParameter.ApiValueType.Sum:
                                    if (command != null)
                                    {
                                        // A command without rows sums its parent's rows instead.
                                        if (command.Datas.IsNull())
                                        {
                                            command.Datas = command.ParentCommand.Datas;
                                        }
                                        double sum = 0;
                                        foreach (var item in command.Datas)
                                        {
                                            // Non-numeric cells are skipped, e.g. rows "1", "x",
                                            // "2.5" give 3.5, written as "3.5".
                                            if (double.TryParse(item.Get(p.Field), out double sub))
                                            {
                                                sum += sub;
                                            }
                                        }
                                        // Without a command, the value stays null but the name is
                                        // still added to the result.
                                        value = sum.ToString();
                                    }
                                    break;

                                case ApiParameter.ApiValueType.Key:
                                    if (command != null)
                                    {
                                        value = command.ParentCommand.KeyResults[p.Key].One().Get(p.Field);
                                    }
                                    break;
                                case ApiParameter.ApiValueType.PageData:
                                    // Field is used as a template formatted against the containing
                                    // page's Data, which is null when no page is found.
                                    value = p.Field.Format(this.ParentIContentPage()?.Data);
                                    break;
                                default:
                                    value = GetValue(isParseSign, p, bd);
                                    break;
                            }
                        }
                        else
                        {
                            MyJavaScript js = new MyJavaScript() { Element = Parent, Data = bd };
                            value = js.Execute(p.JavaScript);
                        }
                        // The indexer lets a later parameter with the same Name overwrite an
                        // earlier one.
                        ret[p.Name] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged only; parameters after the failing one are missing from the returned
                // dictionary.
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            return ret;
        }

        private string GetValue(bool isParseSign, ApiParameter p, Dictionary<string, string> data)
        {
            string value;
            if (p.DefaultType != DefaultType.None)
            {
                if (p.DefaultType == DefaultType.AutoID)
                {
                    // Value is passed as the template for the generated ID.
                    value = A.Request.GetAutoID(p.Value, data, true);
                }
                else
                {
                    // Other default types go through a temporary FieldSettings so the field's own
                    // default logic computes the value from Value.
                    FieldSettings field = A.Common.CreateField(null);
                    field.Field = p.Field;
                    field.DefaultType = p.DefaultType;
                    field.OriginalDefaultValue = p.Value;
                    value = field.GetDefaultValue(data);
                }
            }
            else
            {
                // The page is looked up only when ControlProperty is set; without a page, the Sign
                // and Format branches apply.
                Page page = p.ControlProperty.IsNull() ? null : this.Parent?.ParentContentPage();
                if (page != null)
                {
                    var ps = p.ControlProperty.Split(',');
                    // A single name without a property part yields null.
                    if (ps.Length > 1)
                    {
                        var c = page.FindView(ps[0]);
                        var v = c?.GetProperty(ps[1]);
                        // Collections are serialized because their ToString would give only the
                        // type name; a missing view or property yields null.
                        if (v is IList || v is IDictionary)
                        {
                            value = v.Serialize();
                        }
                        else
                        {
                            value = v?.ToString();
                        }
                    }
                    else
                    {
                        value = null;
                    }
                }
                else if (p.Sign.IsNull())
                {
                    if (!p.Format.IsNull())
                    {
                        if (!data.IsNull())
                        {
                            value = p.Format.PackJson().Format(data);
                        }
                        else
                        {
                            // Passes a delegate reading Field from the data as the fallback for
                            // Value.
                            value = p.Value.Default(() => data.Get(p.Field));
                        }
                    }
                    else
                    {
                        value = p.Value.Default(() => data.Get(p.Field));
                    }
                }
                else
                {
                    // E.g. Field "Date" and Sign "d" build "@@Date#d@@".
                    string v = "@@" + p.Field + "#" + p.Sign + "@@";
                    if (isParseSign)
                    {
                        value = v.Format(data);
                    }
                    else
                    {
                        // With isParseSign false, the unformatted placeholder itself becomes the
                        // value.
                        value = v;
                    }
                }
            }
            return value;
        }
    }

    [Obsolete("過時的重複創建")]
    public class ApiParameters : ApiParameter
    {
    }
}
