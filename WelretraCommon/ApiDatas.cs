using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WelretraCommon
{
    /// <summary>The parsed server reply {"result","error","success"}; the rows are the list itself.</summary>
    public class ApiDatas : List<Dictionary<string, string>>
    {
        public ApiDatas() { }
        public ApiDatas(IEnumerable<Dictionary<string, string>> datas) : base(datas ?? Enumerable.Empty<Dictionary<string, string>>()) { }

        public bool IsSuccess { get; set; } = true;
        public string ErrorMsg { get; set; }
        public string ErrorDetail { get; set; }
        public int ErrorCode { get; set; }
        public string Result { get; set; }
        public string Json { get; set; }
        public string PageID { get; set; }
        public Dictionary<string, string> RequestData { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalElements { get; set; }
        public bool IsEndPage { get; set; } = true;

        public Dictionary<string, string> Data
        {
            get => Count > 0 ? this[0] : null;
            set { if (value == null) { if (Count > 0) RemoveAt(0); } else if (Count == 0) Add(value); else this[0] = value; }
        }

        public List<Dictionary<string, string>> Datas
        {
            get => this;
            set { if (ReferenceEquals(value, this)) return; Clear(); if (value != null) AddRange(value); }
        }

        public List<Dictionary<string, string>> Rows => this;

        public static implicit operator ApiDatas(string json) => Parse(json);

        public static bool CheckResult(string json) => Parse(json).IsSuccess;
        public static bool CheckResult(ApiDatas datas) => datas?.IsSuccess == true;

        public static ApiDatas Parse(string json)
        {
            var d = new ApiDatas { Json = json };
            JToken t = json.IsJson() ? Extend.ParseJToken(json) : null;
            if (t == null)
            {
                d.IsSuccess = false;
                d.ErrorMsg = json;
                return d;
            }
            if (t is JObject o && (o.ContainsKey("success") || o.ContainsKey("result")))
            {
                d.IsSuccess = o["success"]?.Type != JTokenType.Boolean || (bool)o["success"];
                d.SetError(o["error"]);
                t = o["result"];
            }
            d.Result = t == null || t.Type == JTokenType.Null ? null : t.Value();
            d.SetResult(t);
            return d;
        }

        void SetError(JToken e)
        {
            if (e == null || e.Type == JTokenType.Null) return;
            if (e is JObject eo)
            {
                ErrorMsg = (eo["message"] ?? eo["msg"])?.Value();
                ErrorDetail = (eo["detail"] ?? eo["details"])?.Value() ?? eo.ToString();
                int.TryParse(eo["code"]?.Value(), out var c);
                ErrorCode = c;
            }
            else ErrorMsg = e.Value();
            if (!ErrorMsg.IsNull()) IsSuccess = false;
        }

        void SetResult(JToken t)
        {
            if (t is JArray a)
                AddRange(a.Select(Row));
            else if (t is JObject o && o["content"] is JArray c)
            {
                AddRange(c.Select(Row));
                TotalElements = (int?)o["totalElements"] ?? Count;
                PageSize = (int?)o["size"] ?? Count;
                PageIndex = (int?)o["number"] ?? 0;
                IsEndPage = (bool?)o["last"] ?? true;
            }
            else if (t is JObject)
                Add(Row(t));
        }

        static Dictionary<string, string> Row(JToken t) =>
            t is JObject o ? o.Properties().ToDictionary(p => p.Name, p => p.Value.Value()) : new Dictionary<string, string> { ["value"] = t.Value() };

        public void Merge(ApiDatas datas)
        {
            if (datas == null) return;
            AddRange(datas);
            PageIndex = datas.PageIndex;
            IsEndPage = datas.IsEndPage;
            TotalElements = datas.TotalElements;
            // A failed part fails the whole, as the trigger runner's callers read it.
            if (!datas.IsSuccess) (IsSuccess, ErrorMsg, ErrorDetail) = (false, datas.ErrorMsg, datas.ErrorDetail);
        }

        public string GetMessage(string successFormat, string errorFormat)
        {
            var f = IsSuccess ? successFormat : errorFormat;
            if (f.IsNull()) return IsSuccess ? null : ErrorMsg;
            return D.Delegate.Format(f.Replace("{0}", ErrorMsg), Data);
        }
    }

    public class ApiDatas<T> : ApiDatas
    {
        public ApiDatas(object sender, Dictionary<string, string> data, string value)
        {
            if (data != null) Add(data);
            Value = value;
        }

        public ApiDatas(IEnumerable<Dictionary<string, string>> datas, string value) : base(datas) => Value = value;

        public string Value { get; set; }
        public IEnumerable<T> DatasT { get; set; }
    }
}
