/*
 * Request modes for HTTP calls, covering data tables, paging, SQL execution and building, login
 * and logout, flow, file download and upload, auto IDs, logging, commands, errors and e-mail.
 */
namespace ObdeTec
{
    public enum HttpRequestMode
    {
        /// <summary>
        /// GetDataTable is value 0, so an unset mode means this one.
        /// </summary>
        GetDataTable,
        Paging,
        ExecuteSql,
        QuerySqlBuilder,
        Login2,
        Logout,
        SingleLogin,
        Flow,
        DeleteFile,
        DownLoad,
        DownLoad2,
        DownLoadThumbnail,
        UpdateDatas,
        Upload,
        UploadImage,
        /// <summary>
        /// 取值後加一
        /// </summary>
        GetAutoID,
        Log,
        /// <summary>
        /// 執行Class WebApi.ExecuteCommand(string command)
        /// </summary>
        ExecuteCommand,
        GetUrl,
        WriteError,
        /// <summary>
        /// 流程
        /// </summary>
        Flow3,
        Info,
        Email,
        OffLineUploadDatas,
        /// <summary>
        /// 拚接並執行
        /// </summary>
        SplicingSql
    }
}
