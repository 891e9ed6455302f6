/*
 * List display kinds, from plain lists and tables to selectors, scores, templates, views and
 * charts; Normal is the default zero value.
 */
using System.Collections.Generic;
using WelretraCommon;

namespace ObdeTec
{
    public enum ListType
    {
        Normal,
        List,
        Table,
        Selector,
        Selector2,
        Score,
        /// <summary>
        /// 廠商Html格式化
        /// </summary>
        Template,
        /// <summary>
        /// XML格式化
        /// </summary>
        XmlTemplate,
        /// <summary>
        /// 簡易轉換模式
        /// </summary>
        SimpleTemplate,
        ListSelector,
        ListEdit,
        View,
        Chart,
        ListTable
    }
}
