using System;

namespace ObdeTec
{
    /// <summary>
    /// Sources for a field's default value.
    /// </summary>
    public enum DefaultType
    {
        /// <summary>
        /// 無
        /// </summary>
        None,
        /// <summary>
        /// 文章檔
        /// </summary>
        Content,
        /// <summary>
        /// 編輯表單
        /// </summary>
        Edit,
        /// <summary>
        /// API共用
        /// </summary>
        Api,
        /// <summary>
        /// SQL語法
        /// </summary>
        Sql,
        /// <summary>
        /// Session
        /// </summary>
        Session,
        /// <summary>
        /// 取得母系資料
        /// </summary>
        Parent,
        /// <summary>
        /// 取得自動編號
        /// </summary>
        AutoID,
        /// <summary>
        /// Further auto-number sources.
        /// </summary>
        AutoID2,
        AutoNumber,
        /// <summary>
        /// 今日日期
        /// </summary>
        ToDay,
        /// <summary>
        /// 現在日期
        /// </summary>
        ThisDate,
        /// <summary>
        /// 現在日期
        /// </summary>
        ThisDateString,
        /// <summary>
        /// 現在時間
        /// </summary>
        ThisTime,
        /// <summary>
        /// 今天 5月份
        /// </summary>
        YearMonth,
        /// <summary>
        /// 真
        /// </summary>
        True,
        Formula,
        /// <summary>
        /// 格式化值
        /// </summary>
        Format,
        /// <summary>
        /// 傳遞SetupData.ProID
        /// </summary>
        ProID,
        /// <summary>
        /// GUID
        /// </summary>
        Guid,
        /// <summary>
        /// Other default sources.
        /// </summary>
        Always,
        JavaScript,
        DateTime,
        Cache,
        /// <summary>
        /// 確認訊息
        /// </summary>
        Confirm
    }
}
