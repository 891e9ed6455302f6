/*
 * Enriches a list of data rows with values from API rows or from scripts. DataCollation matches
 * each API row to data rows by comparing keys built from two format strings, then blends fields
 * from the API row into each matching data row. DataCollationList runs each collation in turn. For
 * each one it may first compute a field per row with JavaScript, then match against API rows
 * fetched once for the whole list, or blend a formatted JSON into every row, or fetch API rows
 * separately for each data row.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using WelretraCommon;
using System.Threading.Tasks;

namespace ObdeTec.Controls
{
    public class DataCollation:DatasElement, IApiSetting
    {
        /// <summary>
        /// 结果字段
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// 脚本
        /// </summary>
        public string JavaScript { get; set; }
        /// <summary>
        /// 比较内容格式
        /// </summary>
        public string CheckFormat1 { get; set; }
        /// <summary>
        /// 比较API内容格式
        /// </summary>
        public string CheckFormat2 { get; set; }
        /// <summary>
        /// 混合json
        /// </summary>
        public string BlendJson { get; set; }
        /// <summary>
        /// 混合API的全部字段
        /// </summary>
        public bool IsBlendAll { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }

        /// <summary>
        /// Compares every API row with every data row, so the cost grows with both counts. A data
        /// row that matches several API rows receives each of them in API order.
        /// </summary>
        public void SetDatas(List<Dictionary<string, string>> datas, List<Dictionary<string, string>> apiDatas)
        {
            foreach (var ad in apiDatas)
            {
                // CheckFormat2 is formatted with the API row and CheckFormat1 with the data row.
                string acKey = CheckFormat2.Format(ad);
                foreach (var d in datas)
                {
                    string bcKey = CheckFormat1.Format(d);
                    if (acKey == bcKey)
                    {
                        // BlendJson takes priority over the Field/Value pair. With BlendJson set,
                        // Field is written only through the blended JSON.
                        if (!BlendJson.IsNull())
                        {
                            d.Blend(StringFormat.Format(BlendJson.PackJson(), ad).ToDictionary());
                        }
                        else if (!Field.IsNull() && !Value.IsNull())
                        {
                            d[Field] = Value.Format(ad);
                        }
                        // IsBlendAll works with either branch above and also copies every field of
                        // the matched API row.
                        if (IsBlendAll)
                        {
                            d.Blend(ad);
                        }
                    }
                }
            }
        }
    }
    public class DataCollationList : MyList<DataCollation>, IApiSetting
    {
        /// <summary>
        /// The last list passed to Collation. The check uses the list reference, so passing the
        /// same list object again does nothing even if its rows have changed.
        /// </summary>
        private List<Dictionary<string, string>> CacheDatas;
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }

        public async Task Collation(List<Dictionary<string, string>> datas)
        {
            if (Count > 0)
            {
                if (datas?.Count > 0 && CacheDatas != datas)
                {
                    // Set before any await, so a second call with the same list during the API
                    // fetch returns at once.
                    CacheDatas = datas;
                    List<Dictionary<string, string>> apiDatas = null;
                    if (!this.IsApiNull())
                    {
                        ApiDatas ad = await this.GetListAsync();
                        apiDatas = ad;
                    }
                    MyJavaScript js = new MyJavaScript();
                    using (var enumerator = GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            DataCollation df = enumerator.Current;
                            // The script runs before any API matching, once per row, with the row
                            // both as the script's Data and as the format source. Its result
                            // overwrites Field.
                            if (!df.Field.IsNull() && !df.JavaScript.IsNull())
                            {
                                foreach (var d in datas)
                                {
                                    js.Data = d;
                                    d[df.Field] = js.Execute(df.JavaScript.Format(d));
                                }
                            }

                            // When the list has its own API, every collation matches against those
                            // shared rows and skips its own API and BlendJson-only handling.
                            if (apiDatas != null)
                            {
                                df.SetDatas(datas, apiDatas);
                                continue;
                            }

                            // A collation with no API of its own only blends its formatted
                            // BlendJson into each row, if it has one.
                            if (df.IsApiNull())
                            {
                                if (!df.BlendJson.IsNull())
                                {
                                    string blendJson = df.BlendJson.PackJson();
                                    foreach (var d in datas)
                                    {
                                        d.Blend(blendJson.Format(d).ToDictionary());
                                    }
                                }
                                continue;
                            }

                            // The collation's API is called once per data row with that row. Each
                            // result is matched against all data rows, not only the row that
                            // produced it.
                            foreach (var ad in datas)
                            {
                                df.SetDatas(datas, await df.GetListAsync(ad));
                            }


                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the list's parent on to its ApiBuilder.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (ApiBuilder != null)
            {
                ApiBuilder.Parent = Parent;
            }
        }
    }
}
