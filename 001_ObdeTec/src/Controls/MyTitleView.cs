/*
 * Exposes Views.MyTitleView under the Controls namespace without adding members.
 */
namespace ObdeTec.Controls
{
    public class MyTitleView : Views.MyTitleView
    {
    }
}
