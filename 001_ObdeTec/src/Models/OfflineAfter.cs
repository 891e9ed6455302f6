/*
 * Collects follow-up API calls to make after an upload, driven by "AfterUpload" rules in an XML
 * element. Add checks an uploaded API path against each rule's Api prefix. On a match it queues an
 * AfterData whose URL and body come from the rule's Execute and Data templates, filled from the
 * upload's data. Run then sends the queued calls in ascending Ord, recording each URL, result or
 * exception in Logs.
 */
using WelretraCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ObdeTec.Models
{
    public class OfflineAfter
    {
        #region Nested Class
        public class AfterData
        {
            public string Api;
            /// <summary>
            /// PUT applies whenever a rule gives no usable Method.
            /// </summary>
            public ApiMethod Method = ApiMethod.PUT;
            public int Ord;
            public Dictionary<string, string> Data;
        }
        #endregion
        #region Field
        /// <summary>
        /// Stays null with the parameterless constructor, which makes Add a no-op.
        /// </summary>
        private List<XElement> _List;
        private List<AfterData> _RunList = new List<AfterData>();
        #endregion

        #region Public Field
        public List<String> Logs = new List<string>();
        #endregion

        #region Constructor
        public OfflineAfter()
        {

        }

        public OfflineAfter(XElement el)
        {
            _List = el.Elements("AfterUpload")?.ToList();
        }
        #endregion

        #region Public Method

        /// <summary>
        /// 偵測是否需要上傳後通知
        /// </summary>
        /// <param name="api"></param>
        /// <param name="data"></param>
        public void Add(string api, Dictionary<string, string> data)
        {
            //若不需要上傳後通知則離開
            if (_List == null || api.IsNull() || data.IsNull()) return;
            // Every matching rule queues its own call, so one upload can trigger several.
            foreach (var el in _List)
            {
                var a = el.Element("Api")?.Value?.Trim();
                var e = el.Element("Execute")?.Value?.Trim();
                // Prefix match, e.g. rule Api "order/" matches "order/create"; a rule also needs a
                // non-empty Execute.
                if (!a.IsNull() && api.StartsWith(a) && !e.IsNull())
                {
                    var d = el.Element("Data")?.Value;
                    // A missing or non-numeric Ord becomes 0.
                    int.TryParse(el.Element("Ord")?.Value, out int ord);
                    var af = new AfterData
                    {
                        Api = StringFormat.Format(e, data),
                        Ord = ord,
                        Data = d == null ? null : StringFormat.Format(d, data)?.ToDictionary()
                    };
                    // TryParse sets the method to the enum default on failure, so PUT is restored
                    // explicitly.
                    if (!Enum.TryParse<ApiMethod>(el.Element("Method")?.Value, out af.Method))
                    {
                        af.Method = ApiMethod.PUT;
                    }
                    _RunList.Add(af);

                }
            }
        }

        /// <summary>
        /// 執行上傳後的動作
        /// </summary>
        /// <returns></returns>
        public async Task Run()
        {
            // OrderBy is stable, so calls with equal Ord run in the order Add queued them.
            if (_RunList.Count == 0) return;
            //開始執行Api
            foreach (var af in _RunList.OrderBy(o => o.Ord))
            {
                try
                {
                    string result;
                    // The stored URL is filled again, this time with the call's own Data.
                    var api = StringFormat.Format(af.Api, af.Data);
                    this.Logs.Add(api);
                    if (af.Method == ApiMethod.GET)
                    {
                        result = await A.Request.GetAsync<string>(api, af.Data);
                    }
                    else
                    {
                        // Non-GET calls send Data blended with the parameters taken from the URL.
                        result = await A.Request.PostAsync<string>(api, af.Method, af.Data.Blend(api.GetUrlDictionary()));
                    }
                    this.Logs.Add(result);
                }
                catch (Exception ex)
                {
                    // A failing call is logged and the loop moves on to the next one.
                    this.Logs.Add(ex.ToString());
                }
            }
        }
        #endregion

    }
}
