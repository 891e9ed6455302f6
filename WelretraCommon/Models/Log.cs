/*
 * Server log models: Log.Post and SysLog.Save post an anonymous object through
 * Essentials.Api.Request and discard the task unawaited, so the caller never sees a failure.
 */
using WelretraCommon.Essentials;

namespace WelretraCommon.Models
{
    public class LogRequest
    {
        public string Log { get; set; }
        public string Userid { get; set; }
    }

    /// <summary>Posts logs to the server: to Api (setting "LogApi") or support/log/create.</summary>
    public static class Log
    {
        public static string Api { get; set; }

        /// <summary>
        /// A null or empty Api falls back to the default path.
        /// </summary>
        public static void Post(LogRequest log) =>
            _ = Essentials.Api.Request.PostObjectAsync(Api.IsNull() ? "support/log/create" : Api, new { log = log.Log, userid = log.Userid });
    }

    public enum SysLogActionType { ProLoad, SaveData, UpdateData, SYS_Logout, 進入APP }

    /// <summary>A user action record, posted to baseinfo/sysLog/create.</summary>
    public class SysLog
    {
        public string ActionUserId { get; set; }
        public SysLogActionType CodeActionType { get; set; }
        public string DataId { get; set; }
        public string ProId { get; set; }
        public string ProName { get; set; }

        /// <summary>
        /// CodeActionType is sent as its member name, such as "SaveData", not as its number.
        /// </summary>
        public void Save() => _ = Essentials.Api.Request.PostObjectAsync("baseinfo/sysLog/create",
            new { actionUserId = ActionUserId, codeActionType = CodeActionType.ToString(), dataId = DataId, proId = ProId, proName = ProName });
    }
}
