/*
 * Fetches list data for elements that carry an API setting. It either runs a chain of ApiBuilder
 * items, where each result shapes the next query, or calls a single GET or POST endpoint with
 * paging. Results then pass through the builder's filter and any data collation. An empty result
 * may trigger the element's null map and one retry. GetApi picks the URL that applies, and
 * CheckApi keeps the last resolved URL per setting in a shared static dictionary so callers can
 * tell whether it changed.
 */
using ObdeTec.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using WelretraCommon;
using ObdeTec.Views;
using static ObdeTec.Common;
using System.Linq.Expressions;
namespace ObdeTec
{
    public static class ApiSettingExtend
    {
        /// <summary>
        /// Keyed by setting instance; static, so shared by every caller, and nothing here ever
        /// removes entries.
        /// </summary>
        private static Dictionary<IApiSetting, string> CacheCheck = new Dictionary<IApiSetting, string>();

        public async static Task<ApiDatas> GetListAsync(this IApiSetting apiSetting, Dictionary<string, string> queryData = null) => await apiSetting.GetListAsync(new ApiSettingRequest { Data = queryData });
        public async static Task<ApiDatas> GetListAsync(this IApiSetting apiSetting, ApiSettingRequest request)
        {
            var result = (ApiDatas)null;
            var element = apiSetting as Element;
            if (apiSetting != null)
            {
                var apiBuilder = apiSetting.ApiBuilder;
                // The builder takes the element's parent only when it has none, so a parent it
                // already has is kept.
                if (apiBuilder != null && apiBuilder.Parent == null)
                {
                    if (element?.Parent != null)
                        apiBuilder.Parent = element.Parent;
                }
                // Explicit request data wins; otherwise the current page's data is used, and both
                // may be null.
                var queryData = request.Data ?? PageInfo.CurrentPage2?.Data;
                if (apiBuilder?.Items.Count > 0)
                {
                    // Each item receives a clone of the query. After a non-empty result, its first
                    // row is blended with the original query data to form the next item's query
                    // and is mapped onto the element. An empty result leaves the query as it was.
                    // The result ends as the last item's result, which may be null.
                    var clone = queryData.Clone();
                    foreach (var item in apiSetting.ApiBuilder.Items)
                    {
                        result = await item.GetListAsync(clone);
                        if (result.IsNull())
                            continue;
                        clone = result[0].Blend(queryData,BlendMode.ReplaceEmpty,true);
                        if (element != null)
                            item.Maps.SetMapValue(element, null, clone);
                    }
                }
                else
                {
                    var api = apiSetting.GetApi();
                    if (!string.IsNullOrEmpty(api))
                    {
                        // Placeholders in the signed URL are filled from queryData.
                        api = api.SignParse().Format(queryData);
                        if (apiBuilder?.Method == ApiMethod.POST)
                        {
                            // The POST body is the request data merged with the URL's own query
                            // parameters. Size and page are added only when absent, and become
                            // empty strings when PageSize or PageIndex is unset.
                            var data = request.Data.Blend(api.GetUrlDictionary(), BlendMode.Replace | BlendMode.Add,true);
                            if (!data.ContainsKey("size"))
                                data["size"] = request.PageSize.ToString();
                            if (!data.ContainsKey("page"))
                                data["page"] = request.PageIndex.ToString();
                            result = await Request.PostAsync(api, data);
                        }
                        else
                        {
                            // For GET, the request data is appended to the URL only when
                            // IsAddQueryParams is set.
                            if (request.IsAddQueryParams)
                                api = api.ParseUrlParams(request.Data, true);
                            result = await Request.GetListAsync(api, request.PageSize, request.PageIndex);
                        }
                    }
                }
                // Filtering and collation run after either branch, including when the result is
                // null.
                if (apiBuilder != null)
                    await apiBuilder.FilterDatas(result);
                if (apiSetting is IDataCollation apiDataCollation && apiDataCollation.DataCollations != null)
                {
                    //api數據重新賦值
                    await apiDataCollation.DataCollations.Collation(result);
                }

                ////array是被传址的
                ////如果element是null在下面的if进不去，那么ApiDatas数据就没办法保存
                ////SetMapValueAsync只有在无数据时运行SetMapValue，以免影响手动赋值
                if (request.IsRunNull && result.IsNull())
                {
                    // A retry happens only when the null map reports success. The cloned request
                    // has IsRunNull false, which stops further recursion, so there is at most one
                    // retry.
                    if (apiSetting is IControlMap apiControlMap && element != null && (await apiControlMap.Maps.SetMapValueAsync(ControlMapState.Null, element)).Success)
                    {
                        //循环一次
                        var newRequest = request.Clone;
                        newRequest.IsRunNull = false;
                        result = await apiSetting.GetListAsync(newRequest);
                    }
                }

            }
            return result;
        }


        /// <summary>
        /// Returns a single row taken from the list result.
        /// </summary>
        public async static Task<Dictionary<string, string>> GetDataAsync(this IApiSetting apiSetting, ApiSettingRequest request) => (await apiSetting.GetListAsync(request)).One();



        public static Task<Dictionary<string, string>> GetDataByIdAsync(this IApiSetting apiSetting, Dictionary<string, string> data)
        {
            // Returns a completed null task when no URL resolves, so callers can await it without
            // a request being made.
            if (apiSetting.GetApi().IsNull())
                return Task.FromResult<Dictionary<string, string>>(null);
            return Request.GetDataByIdAsync(apiSetting.GetApi(), data);
        }




        public static bool IsApiNull(this IApiSetting apiSetting)
        {
            if (apiSetting == null)
                return true;
            return apiSetting.GetApi().IsNull();
        }

        /// <summary>
        /// apiBuilder.items 優先
        /// </summary>
        /// <param name="apiSetting"></param>
        /// <returns></returns>
        public static string GetApi(this IApiSetting apiSetting)
        {
            if (apiSetting != null)
            {
                // When the builder has items, only the last item's Api is tried and the builder's
                // own Api is ignored. With no items, the builder's Api is used. If either is
                // empty, the setting's own Api is the fallback.
                if (apiSetting.ApiBuilder != null)
                {
                    //優先讀items的最後一個不過濾
                    if (apiSetting.ApiBuilder.Items.Count > 0)
                    {
                        var lastItem = apiSetting.ApiBuilder.Items.Last();
                        if (!lastItem.Api.IsNull())
                            return lastItem.Api.SignParse();
                    }
                    else
                    {
                        var buildApi = apiSetting.ApiBuilder.Api;
                        if (!buildApi.IsNull())
                            return buildApi.SignParse();
                    }
                }
                if (!apiSetting.Api.IsNull())
                    return apiSetting.Api.SignParse();
            }
            return null;
        }

        /// <summary>
        /// 用來檢查GetApi不同才執行的省功能，但是Map不會保存
        /// 用於Button Click執行地圖的地方
        /// </summary>
        /// <param name="apiSetting"></param>
        /// <param name="queryData"></param>
        /// <returns></returns>
        public static bool CheckApi(this IApiSetting apiSetting, Dictionary<string, string> queryData = null, string checkFormat = null) => apiSetting.CheckApi(new ApiSettingRequest { Data = queryData, CheckFormat = checkFormat });
        /// <summary>
        /// Returns true when the resolved URL equals the cached one. Otherwise it stores the new
        /// URL and returns false. Example: "a?id=1" gives false, the same again gives true, then
        /// "a?id=2" gives false. A null URL on a setting with no cache entry also gives true,
        /// because both values are null.
        /// </summary>
        public static bool CheckApi(this IApiSetting apiSetting, ApiSettingRequest request)
        {
            string cache = null;
            if (CacheCheck.ContainsKey(apiSetting))
                cache = CacheCheck[apiSetting];

            string api = null;
            // CheckFormat replaces the whole URL build, so query parameters and paging are
            // skipped.
            if (!request.CheckFormat.IsNull())
            {
                api = request.CheckFormat.Format(request.Data);
            }
            else
            {
                api = apiSetting.GetApi().Format(request.Data);
                if (request.IsAddQueryParams)
                    api = api.ParseUrlParams(request.Data, true);
                api = request.PageApi(api);
            }

            if (cache == api)
                return true;
            CacheCheck[apiSetting] = api;
            return false;
        }

    }



    public class ApiSettingRequest
    {
        /// <summary>
        /// Defaults to allowing the null-map retry in GetListAsync.
        /// </summary>
        public bool IsRunNull = true;
        public int? PageIndex, PageSize;
        public Dictionary<string, string> Data;
        public string CheckFormat;
        public bool IsAddQueryParams;

        /// <summary>
        /// Page and size are added only to URLs that Request.IsPaging accepts, and only when each
        /// value is set.
        /// </summary>
        public string PageApi(string api)
        {
            if (!api.IsNull() && Request.IsPaging(api))
            {
                if (PageIndex != null)
                    api = api.AddUrlParam("page", PageIndex.ToString());
                if (PageSize != null)
                    api = api.AddUrlParam("size", PageSize.ToString());
            }
            return api;
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the Data dictionary is shared with the
        /// original.
        /// </summary>
        public ApiSettingRequest Clone => MemberwiseClone() as ApiSettingRequest;
        /// <summary>
        /// Lets a plain dictionary be passed wherever a request is expected, with all other fields
        /// at their defaults.
        /// </summary>
        public static implicit operator ApiSettingRequest(Dictionary<string, string> data) => new ApiSettingRequest { Data = data };
    }




    public class ApiSetting : Element, IApiSetting
    {
        public string Name { get; set; }
        public string Api { get; set; }
        public ApiBuilder ApiBuilder { get; set; }
        /// <summary>
        /// 最後合併到ReportData的Json
        /// </summary>
        public string BlendJson { get; set; }

        /// <summary>
        /// Hands the new parent to the builder each time the parent is set, but not when it is
        /// cleared to null.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null && ApiBuilder != null)
                ApiBuilder.Parent = Parent;
        }
    }
}
