using System.Threading.Tasks;

namespace WelretraCommon.Essentials
{
    /// <summary>The request object shared by the library; the app sets its own.</summary>
    public static class Api
    {
        static ApiRequest _request;

        public static ApiRequest Request { get => _request ??= new ApiRequest(); set => _request = value; }

        /// <summary>The API that the setting of that name holds; null when there is none.</summary>
        public static Task<ApiStructure> GetApiAsync(object name) => Task.Run(() =>
            !name.IsNull() && D.Delegate?.GetSetting(name.ToString()) is string url && !url.IsNull() ? new ApiStructure { Name = name.ToString(), Structure = url } : null);
    }

    /// <summary>A named API: Structure is its address.</summary>
    public class ApiStructure
    {
        public string Name { get; set; }
        public string Structure { get; set; }
    }

    /// <summary>Addresses of the web site that serves the API.</summary>
    public static class HttpRequest
    {
        public static string UrlLocal => ApiRequest.ApiRootUrl + "/";

        public static string GetUrl(string path) => UrlLocal + path?.TrimStart('/');
    }
}
