using System.Collections.Generic;
using System.Threading.Tasks;
using WelretraCommon.Essentials;

namespace WelretraCommon.Models
{
    /// <summary>A request object with its own retry count, cache use, console output and token.</summary>
    public class ApiRequestModel : ApiRequest
    {
        public new int Retry { get; set; } = ApiRequest.Retry;
        public new bool IsUseCache { get; set; }
        public bool IsWriteConsole { get; set; } = true;
        public new string Token { get; set; } = ApiRequest.Token;

        protected override int RetryCount => Retry;
        protected override bool UseCache => IsUseCache;
        protected override string BearerToken => Token;
        protected override bool WriteConsole => IsWriteConsole && Common.IsDebug;
    }

    /// <summary>A request object whose lists are fetched with a set method.</summary>
    public class ApiRequestClient : ApiRequestModel
    {
        public ApiMethod ApiMethod { get; set; } = ApiMethod.GET;

        public Task<ApiDatas> GetListAsync(string url, Dictionary<string, string> data = null) => GetListAsync(url, data, ApiMethod);
    }
}
