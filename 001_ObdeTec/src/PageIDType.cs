/*
 * Table kinds for a page, from Query, Head and Body to List, Tree and Show.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Forms;


namespace ObdeTec
{
    /// <summary>
    /// 表格的類型
    /// </summary>
    public enum PageIDType
    {
        None,
        Query,
        Head,
        Body,
        List,
        Tree,
        Show,
    }
}
