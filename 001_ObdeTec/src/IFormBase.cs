/*
 * Core form operations: reading and writing form data, synchronous and asynchronous validation,
 * reset, change notification, a confirmation step before saving, and saving itself.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using WelretraCommon;
using ObdeTec.Controls;

namespace ObdeTec
{
    /// <summary>
    /// 表單基本功能
    /// </summary>
    public interface IFormBase
    {
        /// <summary>
        /// 取得表單上的資料
        /// </summary>
        /// <returns></returns>
        Dictionary<string, string> GetFormData();
        Task SetFormData(Dictionary<string, string> data);
        /// <summary>
        /// 表單內容檢查
        /// </summary>
        /// <returns></returns>
        bool CheckForm();
        Task<bool> CheckFormAsync();
        //重設表單內容
        void Reset();
        event System.EventHandler FormChanged;
        void OnFormChanged();
        /// <summary>
        /// 執行儲存前詢問對話
        /// </summary>
        /// <returns></returns>
        Task<bool> ConfirmAsync();
        /// <summary>
        /// Every argument is optional and defaults to null: a target api, the data to send, an
        /// afterSuccess callback that takes ApiDatas, and a command list.
        /// </summary>
        Task<ApiDatas> Save(string api = null, Dictionary<string, string> data = null, System.Action<ApiDatas> afterSuccess = null, ApiCommandList commands = null);
    }
}
