namespace ObdeTec.Controls
{
    /// <summary>
    /// What a control map does.
    /// </summary>
    public enum ControlMapType
    {
        None,
        /// <summary>
        /// 觸發
        /// </summary>
        Trigger,
        /// <summary>
        /// 帶入資料
        /// </summary>
        PageData,
        /// <summary>
        /// Passes empty parameters.
        /// </summary>
        NullParameter,
        /// <summary>
        /// Sends, gets or subscribes to messages.
        /// </summary>
        Messaging,
        MessagingGet,
        MessagingSub,
        /// <summary>
        /// 傳遞資料
        /// </summary>
        TransferData,
        /// <summary>
        /// 傳回資料
        /// </summary>
        TransferDatas,
        /// <summary>
        /// 回上一頁
        /// </summary>
        Pop,
        /// <summary>
        /// 回清單頁
        /// </summary>
        ReutrnToList,
        /// <summary>
        /// 呼叫功能
        /// </summary>
        ApiCommand,
        /// <summary>
        /// JavaScript
        /// </summary>
        JavaScript,
        /// <summary>
        /// Model and data setting.
        /// </summary>
        Model,
        SetModel,
        SetModelData,
        /// <summary>
        /// 設定屬性
        /// </summary>
        SetProperty,
        /// <summary>
        /// Sets data.
        /// </summary>
        SetData,
        /// <summary>
        /// 開啟Modal視窗
        /// </summary>
        ShowModal,
        /// <summary>
        /// Goes to the parent page.
        /// </summary>
        ParentPage,
        /// <summary>
        /// 子頁面
        /// </summary>
        Children,
        /// <summary>
        /// 開啟底部Modal視窗
        /// </summary>
        ActionSheet,
        /// <summary>
        /// 確認後執行
        /// </summary>
        Confirm
    }
}
