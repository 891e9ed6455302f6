/*
 * Holds the items bound to a tree view and its item template, and numbers every item before
 * announcing a new Items collection.
 */
using WelretraCommon;
using Syncfusion.TreeView.Engine;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class TreeViewModel : IModel
    {
        private ObservableCollection<TreeViewItemModel> _Items;
        public ObservableCollection<TreeViewItemModel> Items
        {
            get => _Items;
            set
            {
                _Items = value;
                // Indexes are assigned before the change is announced, so the rows are already
                // numbered when the view reads them.
                Update(_Items);
                OnPropertyChanged(nameof(Items));
            }
        }

        private DataTemplate _ItemTemplate;
        public DataTemplate ItemTemplate
        {
            get => _ItemTemplate;
            set
            {
                _ItemTemplate = value;
                OnPropertyChanged(nameof(ItemTemplate));
            }
        }

        public TreeViewModel()
        {
        }

        /// <summary>
        /// Numbers each list from 0 and recurses into children, so each child list restarts at 0. A
        /// parent's three children get 0, 1 and 2 whatever the parent's own index.
        /// </summary>
        internal static void Update(IList<TreeViewItemModel> l)
        {
            int index = 0;
            l.Each(i =>
            {
                i.Index = index++;
                if (!i.Items.IsNull())
                {
                    Update(i.Items);
                }
            });
        }
    }
}
