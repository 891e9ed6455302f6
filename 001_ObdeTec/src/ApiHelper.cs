/*
 * Looks up field settings in the current program settings and adjusts list data and API addresses.
 * GetField and GetFieldFromProperty first try the given or current page, then search the other
 * pages for an entry with the same field name. GetFieldFromProperty also requires the named
 * FieldSettings property to hold a value that passes the IsNull check. ChangeApiPaging rewrites a
 * "getList" endpoint to "getAll", and FilterDatas removes rows in place by checking each row's
 * value-field code against a comma-separated filter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using WelretraCommon;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;

namespace ObdeTec
{
    public class ApiHelper
    {
        /// <summary>
        /// 從該字串取值（如：\"id\":\"abc\" 取出 abc ）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetID(string value)
        {
            string v = null;
            // Input that fails the IsJson check gives null instead of being parsed.
            if (value.IsJson())
            {
                v = value.Deserialize().Get<string, string>("id");
            }
            return v;
        }


        /// <summary>
        /// 取得目前pageid底下的某欄位設定，如果目前頁面沒有，就在從其他頁面找
        /// </summary>
        /// <param name="field"></param>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public static FieldSettings GetField(string field, string pageid = null, bool findLike = false, ProgramSettings pro = null)
        {
            // Falls back to Common.CurrentPro when no settings are passed. Null is returned if
            // there are still no settings or the field name is empty.
            if (pro == null)
                pro = Common.CurrentPro;
            if (pro == null || field.IsNull())
                return null;
            if (pageid.IsNull())
            {
                pageid = pro.PageID;
            }
            if (pageid.IsNull())
                return null;

            // When findLike is true, the page's own entry is skipped and only the other pages are
            // searched.
            if (!findLike)
            {
                //1.先找有沒有這個頁面的這個field
                var fs = pro.Fields.Get2(pageid).Get2<string, FieldSettings>(field);
                if (fs != null)
                    return fs;
            }

            //2.沒有的話再找其他頁面的某個field
            foreach (string key in pro.Fields.Keys)
            {
                if (key == pageid)
                    continue;
                //找到就傳回
                foreach (var fs in pro.Fields[key].Values)
                {
                    if (fs.Field == field)
                    {
                        return fs;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// 取得目前pageid底下的某欄位設定，如果目前頁面沒有，就在從其他頁面找，
        /// 也會檢查propertyName是不是都有設定
        /// </summary>
        /// <param name="field"></param>
        /// <param name="propertyName"></param>
        /// <param name="pageid"></param>
        /// <returns></returns>
        public static FieldSettings GetFieldFromProperty(string field, string propertyName, string pageid = null)
        {
            ProgramSettings pro = Common.CurrentPro;
            if (pro == null)
                return null;
            if (pageid.IsNull())
            {
                pageid = pro.PageID;
            }

            // The property is found by name, so an unknown name returns null before any search.
            PropertyInfo p = typeof(FieldSettings).GetProperty(propertyName);
            if (p == null)
            {
                return null;
            }


            // The page's own entry is read from PageSettings, but the fallback loop scans
            // AllFields and skips entries of this page.
            var fs = pro.PageSettings.Get2(pageid)?.Fields.Get2(field);
            if (fs != null)
            {
                var v = p.GetValue(fs);
                if (v != null && !v.ToString().IsNull())
                {
                    return fs;
                }
            }

            foreach (var item in pro.AllFields.ToList())
            {
                if (item.Field != field)
                    continue;
                if (item.PageID == pageid)
                    continue;
                var v = p.GetValue(item);
                if (v != null && !v.ToString().IsNull())
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// 更換網址的提供分頁的部份
        /// </summary>
        /// <param name="api"></param>
        /// <returns></returns>
        public static string ChangeApiPaging(string api)
        {
            /*貨運可用 .../getList?pageSize=50000&pageIndex=1
             * 人資需是 .../getList,否則分頁會失效
             * 後端執行結果一樣,替代方法為 getAll?pageSize=50000&pageIndex=1
            */
            string text = "getList";
            // Matches "getList?" anywhere or a trailing "getList". For example,
            // ".../getList?pageSize=50000&pageIndex=1" becomes
            // ".../getAll?pageSize=50000&pageIndex=1". Replace changes every occurrence of
            // "getList".
            if (api != null && (api.IndexOf(text + "?") != -1 || api.EndsWith(text)))
            {
                api = api.Replace(text, "getAll");
            }
            return api;
        }

        public static void FilterDatas(List<Dictionary<string, string>> datas, FieldSettings field)
        {
            string filter = field?.Filter;
            if (datas == null || filter.IsNull() || field.ValueField.IsNull())
                return;
            // A leading "!" turns the list into codes to keep. With filter "!A,B", rows with code
            // A or B stay; with "A,B", those rows are removed.
            bool hasPrefix = filter.StartsWith("!");
            if (hasPrefix)
                filter = filter.Substring(1);
            string[] filters = filter.Split(',');
            // Loops over a copy so that removing items from datas does not break the enumeration.
            foreach (var item in datas.ToList())
            {
                string codeid = item.GetValue(field.ValueField);
                if (hasPrefix)
                {
                    if (!filters.Contains(codeid))
                        datas.Remove(item);
                }
                else
                {
                    if (filters.Contains(codeid))
                        datas.Remove(item);
                }
            }
        }
    }
}
