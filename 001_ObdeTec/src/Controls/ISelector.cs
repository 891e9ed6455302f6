/*
 * Contract for selection controls; extends IText, redeclares Value, and adds a base value, the
 * selected item as a string dictionary, a selected flag, a read-only IsAutoSelect and
 * SetSelectedItem taking a value and its text.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System.Collections.Generic;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 選擇控制項應用的介面
    /// </summary>
    public interface ISelector:IText
    {
        string BaseValue { get; set; }
        string Value { get; set; }
        Dictionary<string, string> SelectedItem { get; set; }
        bool IsSelectored { get; set; }
        bool IsAutoSelect { get; }
        void SetSelectedItem(string value, string text);
    }
}
