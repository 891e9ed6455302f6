/*
 * Actions a trigger can perform, such as running JavaScript, posting to an API, navigating or
 * confirming; None is zero.
 */
namespace ObdeTec
{
    /// <summary>
    /// 觸發後的功能
    /// </summary>
    public enum TriggerHandle
    {
        None,
        JavaScript,
        PostApi,
        PushNotification,
        IsVisible,
        Text,
        Source,
        TextColor,
        Update,
        Navigation,
        SaveConfirm,
        Check,
        Confirm,
        Pop
    }
}
