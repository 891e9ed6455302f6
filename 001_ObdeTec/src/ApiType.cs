/*
 * Lists seven request kinds, from GetXaml and Query through SaveDatas to Reflection.
 */
namespace ObdeTec
{
    public enum ApiType
    {
        /// <summary>
        /// 取得介面內容
        /// </summary>
        GetXaml,
        Query,
        GetSettings,
        GetDatas,
        SaveDatas, 
        GetPros,
        Reflection,
    }
}
