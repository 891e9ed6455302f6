/*
 * Picks a control property: IsVisible, IsEnabled, Text or Value, with None as zero.
 */
namespace ObdeTec.Controls.Base
{
    /// <summary>
    /// 屬性類型
    /// </summary>
    public enum PropertyValueType
    {
        None,
        IsVisible,
        IsEnabled,
        Text,
        Value,
    }
}
