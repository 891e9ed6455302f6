/*
 * Describes where a page element gets remote data and how to test that data. The source is an API
 * address with parameters and an HTTP method, or inline DataJson when no API is set. GetDatasAsync
 * merges the current page's data into the request and fills ApiDatas. RequestApi sends page data,
 * or DataJson filled from it, with optional retries. Check runs a GET and decides success from row
 * counts or from one field's value. ParseApi builds the final address by appending Parameters, and
 * a plain string converts implicitly into a source whose Api is that string.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ObdeTec.Controls;

namespace ObdeTec
{
    /// <summary>
    /// Api資料來源
    /// </summary>
    public class ApiDataSource : Element
    {
        public static readonly BindableProperty ApiProperty = Common.BindableProperty(nameof(Api), typeof(string), typeof(ApiDataSource), mode: BindingMode.OneWay);

        public static readonly BindableProperty TitleProperty = Common.BindableProperty(nameof(Title), typeof(string), typeof(ApiDataSource), mode: BindingMode.OneWay);

        public static readonly BindableProperty ValueProperty = Common.BindableProperty(nameof(Value), typeof(string), typeof(ApiDataSource), mode: BindingMode.OneWay);

        public static readonly BindableProperty MessageProperty = Common.BindableProperty(nameof(Message), typeof(string), typeof(ApiDataSource), mode: BindingMode.OneWay);

        private string _Api;

        /// <summary>
        /// Api確認來源模式
        /// </summary>
        public enum ApiSourceMode
        {
            /// <summary>
            /// 回傳筆數大於0表示成功
            /// </summary>
            Normal,
            /// <summary>
            /// 回傳值需比Count大
            /// </summary>
            Count,
            /// <summary>
            /// 回傳值不等於0且比Count大
            /// </summary>
            CountRemoveZero
        }

        /// <summary>
        /// 來源Api
        /// </summary>
        public string Api
        {
            get => _Api;
            set
            {
                // The address is stored after SignParse(false) has been applied to it. A null
                // value stays null instead of being parsed.
                _Api = value == null ? null : value.SignParse(false);
            }
        }

        /// <summary>
        /// 標題
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 字段
        /// </summary>
        public string Field { get; set; }

        public string DisplayField { get; set; }

        /// <summary>
        /// 參數
        /// </summary>
        public ApiParameterList Parameters { get; private set; } = new ApiParameterList();

        /// <summary>
        /// Api要取出的內容
        /// </summary>
        public string Sign { get; set; }

        /// <summary>
        /// 判斷值
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// 顯示訊息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 空值顯示訊息
        /// </summary>
        public string NullMessage { get; set; }

        /// <summary>
        /// 數值必須等於判斷值
        /// </summary>
        public bool IsEqual { get; set; }

        /// <summary>
        /// 大於檢查值
        /// </summary>
        public int Limit { get; set; } = -1;

        /// <summary>
        /// 小於檢查值
        /// </summary>
        public int More { get; set; } = -1;

        /// <summary>
        /// 查詢模式
        /// </summary>
        public ApiSourceMode Mode { get; set; }

        /// <summary>
        /// 查詢資料格式(已停用)
        /// </summary>
        [Obsolete]
        public string DataFormat { get; set; }

        /// <summary>
        /// 主動查詢頁面資料<para/>
        /// 1.使用GetMethod查詢會自動帶入頁面字段<para/>
        /// </summary>
        public bool IsQueryPageData { get; set; }

        /// <summary>
        /// 資料帶入與Api方法
        /// </summary>
        public ApiMethod ApiMethod { get; set; }

        /// <summary>
        /// POST - 頁面物件轉物件<para/>
        /// 1.最深三層物件(字典使用集合)<para/>
        /// 2.當沒有物件時使用離散格式
        /// </summary>
        public bool IsPostObject { get; set; }

        /// <summary>
        /// 是否被讀取過
        /// </summary>
        public bool IsLoaded;

        /// <summary>
        /// 頁面編號（直接指定用)
        /// </summary>
        public string PageID { get; set; }

        /// <summary>
        /// DataJson
        /// </summary>
        public string DataJson { get; set; }

        /// <summary>
        /// 樣版名稱
        /// </summary>
        public string TemplateName { get; set; }

        /// <summary>
        /// 樣版
        /// </summary>
        public DataTemplate ContentTemplate { get; set; }

        public Navigation Navigation { get; set; }

        public ControlActionList Actions { get; set; } = new ControlActionList();

        /// <summary>
        /// 已發送次數
        /// </summary>
        public int Retry { get; set; } = -1;

        public List<MapField> MapFields { get; set; } = [];

        /// <summary>
        /// 取得來源資料
        /// </summary>
        public async Task<Dictionary<string, string>> GetDataAsync(Dictionary<string, string> queryData = null)
        {
            // Runs the full query and reduces the result to one record with One().
            return (await GetDatasAsync(queryData)).One();
        }

        /// <summary>
        /// 取得來源資料
        /// </summary>
        public async Task<ApiDatas> GetDatasAsync(Dictionary<string, string> queryData = null)
        {


            ApiDatas datas = new();

            try
            {
                if (!Api.IsNull())
                {
                    // Starts from the current page's data, or from an empty dictionary when there
                    // is no page or no data, and blends the caller's queryData into it.
                    var query = Common.PageInfo.CurrentPage2?.Data ?? [];
                    query = query.Blend(queryData);
                    if (ApiMethod == ApiMethod.GET)
                    {
                        // For GET the address comes from ParseApi, with placeholders filled from
                        // the blended data. The response string converts straight into ApiDatas.
                        string str = await A.Request.GetAsync(StringFormat.Format(ParseApi, query));
                        datas = str;
                    }
                    else
                    {
                        // For other methods the page data is dropped unless IsQueryPageData is
                        // set. It is then absent from both the address formatting and the request
                        // body.
                        if (!IsQueryPageData)
                        {
                            query = null;
                        }
                        string str = await A.Request.PostAsync<string>(StringFormat.Format(ParseApi, query), ApiMethod, query);
                        datas = ApiDatas.Parse(str);
                    }
                }
                else if (!DataJson.IsNull())
                {
                    // With no Api, inline DataJson becomes the record list and its count becomes
                    // the total.
                    var l = DataJson.ConvertList();
                    datas.Datas = l;
                    datas.TotalElements = l.Count;
                }

                // This is set only when no exception was thrown. A failure is logged and the empty
                // ApiDatas created above is returned.
                IsLoaded = true;

            }
            catch (System.Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }

            return datas;
        }

        /// <summary>
        /// 檢查Api是否執行成功
        /// </summary>
        public async Task<bool> Check(Dictionary<string, string> data)
        {
            // This is always a GET on the Api address, formatted with the given data; Parameters
            // are not appended here.
            ApiDatas result = await A.Request.GetAsync(StringFormat.Format(Api.SignParse(false), data));
            // Each test can pass on its own, and they are checked in this order. Limit and More
            // are turned off at -1. With Limit 0 an empty result passes; with More 3, three or
            // more rows pass. When Datas is null the lifted comparison is false and the check
            // moves on to the next test.
            if (Limit != -1 && result.Datas?.Count <= Limit)
            {
                return true;
            }
            if (More != -1 && result.Datas?.Count >= More)
            {
                return true;
            }
            // When both Field and Value are set, IsEqual chooses whether the first record's field
            // must equal Value or must differ from it.
            if (!Field.IsNull() && !Value.IsNull())
            {
                if (IsEqual && result.Data.Get(Field) == Value)
                {
                    return true;
                }
                else if (!IsEqual && result.Data.Get(Field) != Value)
                {
                    return true;
                }
            }

            // Reached only when no test passed: Message is shown and the check fails.
            MessageBox.Show(Message);

            return false;
        }

        /// <summary>
        /// 執行Api
        /// </summary>
        public async Task<ApiDatas> RequestApi(Dictionary<string, string> data = null)
        {
            // An empty Api returns a failed result with an error message, and nothing is sent.
            if (Api.IsNull())
            {
                return new ApiDatas()
                {
                    IsSuccess = false,
                    ErrorMsg = "Api為空，執行失敗"
                };
            }

            // Without caller data, page data is used directly. When DataJson is set, DataJson is
            // packed, filled from page data and turned into a dictionary instead.
            if (data == null)
            {
                if (DataJson.IsNull())
                {
                    data = Common.PageInfo.CurrentPage2?.Data;
                }
                else
                {
                    data = StringFormat.Format(DataJson.PackJson(), Common.PageInfo.CurrentPage2?.Data).ToDictionary();
                }
            }

            var api = StringFormat.Format(Api.SignParse(false), data);

            string str;
            // GET sends the data along with the formatted address.
            if (ApiMethod == ApiMethod.GET)
            {
                str = await A.Request.GetAsync<string>(api, data, ApiMethod.GET);
            }
            else
            {
                // With IsPostObject the data is expanded by ExpandData and sent as an object;
                // otherwise the flat dictionary is posted. A Retry of 0 or more uses a separate
                // ApiRequestModel carrying that Retry, while the default -1 uses the shared
                // A.Request.
                if (IsPostObject)
                {
                    var postData = data.ExpandData();
                    if (Retry >= 0)
                    {
                        var request = new ApiRequestModel
                        {
                            Retry = Retry,
                        };
                        str = await request.PostObjectAsync(api, postData, ApiMethod);
                    }
                    else
                    {
                        str = await A.Request.PostObjectAsync(api, postData, ApiMethod);
                    }
                }
                else
                {
                    if (Retry >= 0)
                    {
                        var request = new ApiRequestModel()
                        {
                            Retry = Retry
                        };
                        str = await request.PostAsync<string>(api, ApiMethod, data);
                    }
                    else
                    {
                        str = await A.Request.PostAsync<string>(api, ApiMethod, data);
                    }
                }
            }

            return ApiDatas.Parse(str);
        }

        /// <summary>
        /// Lets a plain address string stand in wherever an ApiDataSource is expected. The string
        /// goes through the Api setter, so it is parsed the same way.
        /// </summary>
        public static implicit operator ApiDataSource(string api)
        {
            return new ApiDataSource
            {
                Api = api
            };
        }

        public string ParseApi
        {
            get
            {
                if (Api.IsNull())
                {
                    return null;
                }
                string api_url = Api.SignParse(false);
                var parameter = new Dictionary<string, string>();
                foreach (var item in Parameters)
                {
                    parameter[item.Field] = item.Sign.IsNull() ? item.Value : $"@@{item.Value}#{item.Sign}@@";
                }
                if (!parameter.IsNull())
                {
                    // Uses '?' when the address has none yet and '&' otherwise. An address like
                    // list?id=1 therefore gets '&' followed by the ToUrlParams output.
                    api_url += !api_url.Contains('?') ? "?" : "&";
                    api_url += parameter.ToUrlParams();
                }

                return api_url;
            }
        }
    }
}
