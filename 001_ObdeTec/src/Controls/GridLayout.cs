/*
 * Lays ItemsSource out as a vertical stack of equal-width Grid rows, each holding Column cells
 * built from ItemTemplate. When ContentTemplate is set, tapping a cell opens a CommonPage that
 * renders that one item with ContentTemplate; if IsContentReApi is also set, the item's data is
 * first re-fetched from Api. When Api is set, the control loads its own list when it is parented,
 * wraps each record in an IModel and then loads images from ImageField.
 */
using ObdeTec;
using ObdeTec.Interface;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ObdeTec.Views;

namespace ObdeTec.Controls
{

    public class GridLayout : StackLayoutBase
    {
        public int Column { get; set; }

        public string Api { get; set; }

        public string ImageField { get; set; }


        public string ContentTitle { get; set; }

        public bool IsContentReApi { get; set; }

        public override System.Collections.IEnumerable ItemsSource
        {
            get => base.ItemsSource;
            set {
                base.ItemsSource = value;
                // Assigning rebuilds at once. Because BindingDatas returns early until
                // ItemTemplate and Column are set, those must be set before ItemsSource for items
                // to appear.
                BindingDatas();
            }
        }

        public override DataTemplate ContentTemplate { get; set; }

        public void BindingDatas()
        {
            if (ItemsSource == null || ItemTemplate == null || Column == 0)
            {
                return;
            }
            // Every call is a full rebuild that discards the old rows and the cell list.
            Children.Clear();
            GridChildrens.Clear();
            var grid = new Grid();

            for (int i = 0; i < Column; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
            Children.Add(grid);
            foreach (var item in ItemsSource)
            {
                // Items whose template does not produce a View are skipped and take no column
                // slot.
                var cell = ItemTemplate.CreateContent() as View;
                if (cell == null)
                {
                    continue;
                }
                // Starts a new row once the current one is full; for example, Column 3 with 7
                // items gives rows of 3, 3 and 1.
                if (grid.Children.Count == Column)
                {
                    grid = new Grid();
                    for (int i = 0; i < Column; i++)
                    {
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                    }
                    Children.Add(grid);
                }
                cell.BindingContext = item;
                if (ContentTemplate != null)
                {
                    cell.Clicked(async () => {
                        // Only IModel items are reloaded. The progress overlay tagged
                        // "BindingDatas" is closed after navigation.
                        if (IsContentReApi)
                        {
                            if (item is IModel m)
                            {
                                WelretraCommon.MessageBox.OpenProgress(tag:"BindingDatas");
                                m.Data = await A.Request.GetDataByIdAsync<string>(Api, m.Data); 
                            }
                        }

                        var layout = new StackLayout();
                        BindableLayout.SetItemTemplate(layout, ContentTemplate);
                        // The detail page renders just this item, through a one-element
                        // BindableLayout source.
                        BindableLayout.SetItemsSource(layout, new List<object> { item });
                        var cp = new CommonPage {
                            Title = ContentTitle, Content = layout
                        };
                        await Navigation.PushAsync(cp);
                        WelretraCommon.MessageBox.CloseProgress(tag:"BindingDatas");
                    });
                }
                // The column index is the number of cells already in the row.
                cell.SetValue(Grid.ColumnProperty, grid.Children.Count);
                grid.Children.Add(cell);
                GridChildrens.Add(cell);
            }
            // Pads the last row with empty BoxViews so its cells keep the same width as full rows;
            // with 7 items and Column 3, two boxes are added.
            while (grid.Children.Count < Column)
            {
                var box = new BoxView();
                box.SetValue(Grid.ColumnProperty, grid.Children.Count);
                grid.Children.Add(box);
            }
            ResolveLayoutChanges();
        }
        protected override void OnItemsSourcePropertyChanged(object newValue)
        {
            if (newValue is System.Collections.IEnumerable ms)
            {
                // Bindable updates go through the ItemsSource setter, so they also trigger a
                // rebuild.
                ItemsSource = ms;
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Init is started without being awaited each time the parent is set, and it loads only
            // when Api is set.
            Init();
        }

        private async Task Init()
        {

            if (Api.IsNull())
            {
                return;
            }
            // The Api template is processed by SignParse and then formatted with the parent page's
            // data.
            var apiUrl = Api.SignParse().Format(AppExtend.ParentContentPageData(this));
            var ds = await A.Request.GetListAsync(apiUrl);
            var models = new List<IModel>();
            ds.Each(d => {
                models.Add(new IModel { Data = d });
            });
            ItemsSource = models;
            await Task.Delay(10);
            if (!ImageField.IsNull())
            {
                foreach (IModel m in ItemsSource)
                {
                    // Each image load is started without being awaited, so images arrive
                    // independently and in any order.
                    LoadImage(m);
                }
            }
        }
        private async Task LoadImage(IModel m)
        {
            var af = await ApiFile.ParseAsync(m.Data.Get(ImageField));
            m.Image = await FileManage.ParseImageSourceAsync(af.Url);
            // Raises the change notification by hand so that bound cells show the image once it is
            // loaded.
            m.OnPropertyChanged(nameof(IModel.Image));
        }

        private List<View> GridChildrens = new List<View>();
    }
}
