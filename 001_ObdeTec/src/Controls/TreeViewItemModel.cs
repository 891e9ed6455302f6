/*
 * Data for one tree row: its text, a number with its own tap command, child items and colors. The
 * write-only spacing colors produce alternating rows based on Index, which TreeViewModel assigns.
 */
using WelretraCommon;
using Syncfusion.TreeView.Engine;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class TreeViewItemModel : IModel
    {
        public string Text { get; set; }
        public string Num { get; set; }

        public Command NumClick { get; set; }
        public Command ItemClick { get; set; }
        public TreeViewItemModel ItemParent;

        public int Index;
        public Syncfusion.TreeView.Engine.TreeViewNode Node;

        /// <summary>
        /// Only a non-default color on an odd Index is applied. A row with Index 1 takes the color,
        /// while a row with Index 0 stays transparent. Change notification is raised here because
        /// ItemBackgroundColor does not raise it itself.
        /// </summary>
        public Color SpacingColor
        {
            set
            {
                if (value != Color.Default && Index % 2 != 0)
                {
                    ItemBackgroundColor = value;
                    OnPropertyChanged(nameof(ItemBackgroundColor));
                }
            }
        }
        public System.Collections.ObjectModel.ObservableCollection<TreeViewItemModel> Items { get; set; } = new System.Collections.ObjectModel.ObservableCollection<TreeViewItemModel>();
        public Color TextColor { get; set; } = GlobalStyle.LabelColor;
        /// <summary>
        /// Applies the same odd-Index rule as SpacingColor, but to TextColor.
        /// </summary>
        public Color SpacingTextColor
        {
            set
            {
                if (value != Color.Default && Index % 2 != 0)
                {
                    TextColor = value;
                    OnPropertyChanged(nameof(TextColor));
                }
            }
        }
        public Color NumTextColor { get; set; } = GlobalStyle.LabelColor;
        public bool IsNumVisible { get; set; } = true;

        public Color ItemBackgroundColor { get; set; } = Color.Transparent;

        public TreeViewItemModel()
        {
        }

    }
}
