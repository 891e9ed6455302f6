/*
 * Fills a data-bound view's property from a map of string values, and hooks views so that value
 * refreshes when their binding context changes. SetDataValue picks one value source in a fixed
 * order: script, API list, the view's own format, then its field settings. BindingDataValue binds
 * a property to Data and, on each context change, either passes the new data to a callback or
 * calls SetDataValue. GetDataOrBindingData returns the view's own data, falling back to its
 * binding context's data.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    /// 显示绑定的数据请求模型
    /// </summary>
    public class ShowDataRequest
    {
        public string Id;

        public Dictionary<string, string> Data;
    }

    public static class DataValueExtend
    {
        /// <summary>
        /// 赋值数据
        /// </summary>
        /// <param name="view"></param>
        public static async Task SetDataValue(this IDataValue view, Action act = null, string propertyName = "Value", Dictionary<string, string> data = null)
        {
            // Waits 100 ms before doing anything, so even an early return completes
            // asynchronously, and callers that do not await it continue at once.
            await Task.Delay(100);
            try
            {
                // An explicit data argument wins; the view's own Data is used only when the
                // argument is null.
                if (data == null)
                    data = view?.Data;
                if (data.IsNull())
                    return;
                // The branches are tried in order and the first that applies sets vl; if none
                // applies the method returns without touching the property.
                object vl = null;
                //JavaScript方式
                if (!view.JavaScript.IsNull() && view as Element is Element el)
                {
                    // The script runs against this element with the data, and its result becomes
                    // the value unchanged.
                    vl = new MyJavaScript { Element = el, Data = data }.Execute(view.JavaScript);
                }
                else if (view is IApiSetting api && !api.IsApiNull())
                {
                    // Each returned row is rendered with the view's Format template and the rows
                    // are joined with commas, so two rows rendered as "A" and "B" give "A,B".
                    var ds = await api.GetListAsync(data);
                    var ms = new List<string>();
                    var f = view.Format.SignParse();
                    foreach (var m in (List<Dictionary<string, string>>)ds)
                    {
                        ms.Add(f.Format(m));
                    }
                    vl = string.Join(",", ms);
                }
                else if (!view.Format.IsNull())
                {
                    vl = view.Format.SignParse().Format(data);
                }
                else if (view.Field != null)
                {
                    // Api and JavaScript defaults compute the value asynchronously from the data;
                    // every other default type reads it from the data directly.
                    switch (view.Field.DefaultType)
                    {
                        case DefaultType.Api:
                        case DefaultType.JavaScript:
                            vl = await view.Field.GetDefaultValueAsync(data);
                            break;

                        default:
                            //格式化设置
                            string fn = view.Field.Field + "_format";
                            // A precomputed "<field>_format" entry beats the field's format
                            // template, which beats the raw field value; for field "qty" the key
                            // "qty_format" is checked first.
                            if (data.ContainsKey(fn))
                                vl = data[fn];
                            else if (!view.Field.Format.IsNull())
                                vl = view.Field.FormatParse.Format(data);
                            else
                                vl = data.Get(view.Field.Field);
                            break;
                    }
                }
                else return;
                // The property is set by name, so propertyName must name a property of the view;
                // act runs only after the value has been set.
                view.SetProperty(propertyName, vl);
                act?.Invoke();
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so callers never see a failure and act
                // does not run.
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// 绑定数据
        /// </summary>
        /// <param name="view"></param>
        public static void BindingDataValue(this IDataValue view, BindableProperty property, Action<Dictionary<string, string>> action = null)
        {
            // Views that are not BindableObjects are left unbound.
            if (view is BindableObject bindable)
            {
                bindable.SetBinding(property, "Data");
                // A new handler is added on every call, so binding one view twice runs the refresh
                // twice per context change.
                bindable.BindingContextChanged += (s, e) =>
                {
                    //不是当前数据
                    if (bindable.BindingContext is IData data && data.Data != view.Data)
                    {
                        // A callback replaces the default refresh: it receives the new data and
                        // SetDataValue is not called.
                        if (action != null)
                        {
                            action(data.Data);
                            return;
                        }
                        // The returned task is not awaited, so the handler returns before the
                        // value is set.
                        view.SetDataValue(propertyName: "Value", data: data.Data);
                    }
                };
            }
        }

        /// <summary>
        /// 获取绑定的数据
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetDataOrBindingData(this IData view)
        {
            if (view is BindableObject bindable)
            {
                // For bindable views, the binding context's Data is used only when the view's own
                // Data is null.
                var d = view.Data;
                if (d == null)
                    if (bindable.BindingContext is IData idata)
                        d = idata.Data;
                return d;
            }
            // A non-bindable view gives its own Data, and a null view gives null.
            if (view == null)
                return null;
            return view.Data;
        }
    }
}
