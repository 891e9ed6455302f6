/*
 * Exposes Views.NewButton under the Controls namespace without adding members.
 */
using ObdeTec.Views;

namespace ObdeTec.Controls
{
    public class NewButton : Views.NewButton
    {
    }
}
