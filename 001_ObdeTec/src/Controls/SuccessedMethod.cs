namespace ObdeTec.Controls
{
    /// <summary>
    /// Actions a save button runs after a successful save, named in its Succeed list.
    /// </summary>
    public enum SuccessedMethod
    {
        RefreshCurrent,
        ReturnToList,
        ReturnToRoot,
        Return,
        Pop,
        Navigation
    }
}
