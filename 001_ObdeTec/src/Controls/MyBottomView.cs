/*
 * Exposes Views.MyBottomView under the Controls namespace without adding members.
 */
namespace ObdeTec.Controls
{
    public class MyBottomView : Views.MyBottomView
    {
    }
}
