using System;

namespace ObdeTec
{
    /// <summary>
    /// Kinds of program page.
    /// </summary>
    public enum ProType
    {
        /// <summary>
        /// 單表
        /// </summary>
        Single,
        /// <summary>
        /// 主檔明細檔
        /// </summary>
        MasterDetail,
        MasterDetail2,
        /// <summary>
        /// 可清單
        /// </summary>
        View,
        /// <summary>
        /// 可明細
        /// </summary>
        ViewDetail,
        /// <summary>
        /// 可明細表
        /// </summary>
        MasterDetailView,
        /// <summary>
        /// 表
        /// </summary>
        Report,
        /// <summary>
        /// 僅圖表
        /// </summary>
        Chart,
        /// <summary>
        /// 格式化視窗
        /// </summary>
        HtmlView,
        /// <summary>
        /// 行動端
        /// </summary>
        MobileHtml,
        /// <summary>
        /// 訂單模式
        /// </summary>
        Order,
        /// <summary>
        /// Other program kinds.
        /// </summary>
        SimpleReport,
        /// <summary>
        /// 分頁頁面
        /// </summary>
        MultiPage,
        /// <summary>
        /// Further program kinds.
        /// </summary>
        Normal,
        Tree,
        /// <summary>
        /// 行事曆
        /// </summary>
        Schedule,
        Xaml,
        OnlyNew,
        Special,
        PageForm,
        PageFormAdd,
        PageFormEdit
    }

}
