/*
 * A tree view whose item template can be bound through BindingItemTemplate. Each node is sized to
 * its actual content height, and the alternating row colors are passed down to the node's
 * TreeViewItemModel.
 */
using WelretraCommon;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class TreeView : Syncfusion.XForms.TreeView.SfTreeView
    {
        public static readonly BindableProperty BindingItemTemplateProperty = BindableProperty.Create(
           propertyName: "BindingItemTemplate",
           returnType: typeof(DataTemplate),
           declaringType: typeof(TreeView),
           defaultValue: default(DataTemplate),
           defaultBindingMode: BindingMode.OneWay,
           validateValue: null,
           propertyChanged: (b, o, n) => { if (n != null) b.SetProperty("ItemTemplate", n); },
           propertyChanging: null,
           coerceValue: null,
           defaultValueCreator: null);

        public DataTemplate BindingItemTemplate { set => ItemTemplate = value; }

        public Color SpacingColor { get; set; }
        public Color SpacingTextColor { get; set; }
        public TreeView() : base()
        {
            QueryNodeSize += TreeView_QueryNodeSize;
        }

        /// <summary>
        /// Each size query gives the item model its node and the spacing colors; the model applies
        /// the colors only to odd-numbered rows. The height is set to the node's actual height and
        /// the event is marked handled.
        /// </summary>
        private void TreeView_QueryNodeSize(object sender, QueryNodeSizeEventArgs e)
        {
            if (e.Node.Content is TreeViewItemModel content)
            {
                content.Node = e.Node;
                content.SpacingTextColor = SpacingTextColor;
                content.SpacingColor = SpacingColor;
                
            }
            e.Height = e.GetActualNodeHeight();
            e.Handled = true;
        }
    }
}
