/*
 * Action states: None, the default zero value, or Click.
 */
namespace ObdeTec.Controls
{
    public enum ActionStates
    {
        None,
        Click
    }
}
