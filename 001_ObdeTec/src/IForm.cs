/*
 * Full form contract built on IFormBase and IData. It adds the field settings list, API target and
 * method, page settings, save button and save retry count. It also carries debug, checking and
 * running flags, its API commands, a per-field async change hook returning bool, and a way to
 * enumerate the form's fields.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelretraCommon;
using ObdeTec.Controls;

namespace ObdeTec
{
    //表單屬性
    public interface IForm:IFormBase,IData
    {
        List<FieldSettings> Fields { get; }
        string Api { get; }
        ApiMethod ApiMethod { get; set; }
        /// <summary>
        /// 重送次數
        /// </summary>
        int SaveFailRetry { get; }
        PageSettings PageSetting { get; }
        SaveButton SaveButton { get; set; }
        /// <summary>
        /// 儲存時是否先列出儲存前確認資料
        /// </summary>
        bool IsShowSaveConfirm { get; set; }
        bool IsDebug { get; }
        bool IsCheckForm { get; set; }
        /// <summary>
        /// 是否正在顯示資料
        /// </summary>
        bool IsRunning { get; set; }
        ApiCommandList ApiCommands { get; }
        Task<bool> ChangeBy(FieldSettings field);
        IEnumerable<FieldSettings> GetFormFields();
    }
}
