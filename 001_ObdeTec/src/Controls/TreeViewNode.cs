/*
 * A tree node type that adds nothing to the Syncfusion node it extends.
 */
using Syncfusion.TreeView.Engine;

namespace ObdeTec.Controls
{
    public class TreeViewNode : Syncfusion.TreeView.Engine.TreeViewNode
    {
        public TreeViewNode() : base()
        {
        }
    }
}
