using ObdeTec.Spec;

namespace ObdeTec
{
    /// <summary>
    /// 通用参数 
    /// </summary>
    public static class A
    {
        /// <summary>
        /// 请求api
        /// </summary>
        public static ApiRequest Request { get => _Request; set { _Request = value; WelretraCommon.Essentials.Api.Request = value; } }
        /// <summary>
        /// Assigning Request through the property also pushes the same instance into
        /// WelretraCommon.Essentials.Api.Request, so both stay in step.
        /// </summary>
        static ApiRequest _Request = new ApiRequest();

        public static AppCommon Common { get; set; } = new AppCommon();
    }
}
