/*
 * Holds the item models of a list layout together with their template and spacing, numbers the
 * items through RefreshIndex and gathers the Data of selected items. When the layout uses space
 * colours, items added to Items are told to refresh BackgroundColor and IsSpaceItem.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Xamarin.Forms;

    public class ListLayoutModel : IModel
    {
        public ListLayoutModel()
        {
            // The handler is attached to the collection created here, and a collection assigned
            // later through the setter gets none.
            Items.CollectionChanged += Items_CollectionChanged;
        }

        public double Spacing { get; set; } = 10;
        public IListLayout Layout { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public ObservableCollection<ListLayoutItemModel> Items { get; set; } = new ObservableCollection<ListLayoutItemModel>();
        public System.Action OnSelected;
        public ListLayoutItemModel CurrentItem;

        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only additions are handled, and only the new items are notified, so removals leave
            // the remaining items without a refresh.
            if (Layout?.IsSpaceColor ?? false)
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    foreach(ListLayoutItemModel i in e.NewItems)
                        i.OnPropertyChanged(nameof(ListLayoutItemModel.BackgroundColor), nameof(ListLayoutItemModel.IsSpaceItem));
                }
            }
        }

        /// <summary>
        /// Numbers from 1 in the current order, so three items get 1, 2 and 3. Call it again after
        /// adding, removing or reordering items.
        /// </summary>
        public void RefreshIndex()
        {
            for(int i = 0; i < Items.Count; i++)
                Items[i].Index = i + 1;
        }

        public List<Dictionary<string, string>> SelectedDatas { get { return Items.Where(i=>i.IsSelected).Select(i=>i.Data).ToList(); } }
    }
}
