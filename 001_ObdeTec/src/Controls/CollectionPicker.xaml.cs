/*
 * Builds a multi-column scrolling picker in which each PickerItem in Items is one column, shown by
 * a CollectionView found in the content, with its PickerCell entries as rows. When the control
 * gets a parent, views and items are paired by position. For each pair it seeds SelectedCells with
 * the item's SelectedCell, scrolls to that cell, adds an equal star width and attaches a scroll
 * listener. When scrolling stops, the listener records the centred cell at that column's index in
 * SelectedCells and snaps it to the centre.
 */
using Newtonsoft.Json;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CollectionPicker : ContentView
    {
        /// <summary>
        /// 選取結果
        /// </summary>
        public List<string> SelectedValues
        {
            get
            {
                // Returns null when SelectedCells is null, and a null entry for any column whose
                // cell is null, such as a column whose item had no SelectedCell.
                return SelectedCells?.Select(c => c?.Value).ToList();
            }
            set
            {

            }
        }

        /// <summary>
        /// 日期項目集合
        /// </summary>
        public ObservableCollection<PickerItem> Items { get; } = new ObservableCollection<PickerItem>();

        /// <summary>
        /// 日期的字體顯示大小
        /// </summary>
        public double FontSize { get; set; } = 25;

        /// <summary>
        /// 每個欄位目前已選取的 Cell
        /// </summary>
        public List<PickerCell> SelectedCells { get; set; } = new List<PickerCell>();

        //顯示用的 model
        PickerModel Model = new PickerModel();

        //每個顯示欄位的 CollectionView
        List<CollectionView> Views = new List<CollectionView>();

        public CollectionPicker()
        {
            Init();
        }

        public virtual void Init()
        {
            // InitializeComponent runs only when LoadXamlView returns false.
            if (!XamlSettingsExtend.LoadXamlView(this))
            {
                InitializeComponent();
            }

            // Picker must be set before binding, because the Items getter reads Picker.Items.
            Model.Picker = this;
            //整個畫面控制項的 BindingContext
            this.Content.BindingContext = new PickerModel() { Picker = this };
            //預設日期欄高度
            this.HeightRequest = 80;

        }

        protected override async void OnParentSet()
        {

            base.OnParentSet();

            //將頁面的 BindingContext 設定為 Model
            this.Content.BindingContext = this.Model;
            // Waits 100 ms before the check, so the content's views are searched only after that
            // wait. Items added later get no column or listener.
            await Task.Delay(100);
            if (Items.Count > 0)
            {
                //尋找頁面上的 CollectionView 
                Views = this.Content.FindViews<CollectionView>().ToList();
                // Stops at the shorter list: with 3 items and 2 views, only the first two items
                // become columns.
                for (int i = 0; i < this.Items.Count && i < this.Views.Count; i++)
                {
                    //取得對應的欄位 CollectionView
                    CollectionView cv = this.Views[i];
                    PickerItem pi = this.Items[i];
                    PickerCell cm = pi.SelectedCell;
                    // Added before SetScrolled runs, so that the listener's column index,
                    // SelectedCells.Count - 1, points at this entry.
                    this.SelectedCells.Add(cm);   //設定預設值
                    //是否有要顯示預設值
                    if (cm != null)
                    {
                        //顯示預設值
                        cv.ScrollTo(pi.Cells.IndexOf(cm), -1, ScrollToPosition.Center, false);
                    }
                    //要求每欄寬度要一致
                    this.Model.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
                    pi.Column = i;
                    pi.OnPropertyChanged(nameof(pi.Column));

                    //SetScrolled 監聽 CollectionView 的滾動 這是本程式的核心程式
                    this.SetScrolled(cv);

                }
                // Raised once after the loop, so the bound grid picks up all the star columns
                // together.
                this.Model.OnPropertyChanged(nameof(Model.ColumnDefinitions));
            }
        }

        /// <summary>
        /// 核心程式：監聽滾動狀況
        /// </summary>
        /// <param name="cv"></param>
        void SetScrolled(CollectionView cv)
        {
            // The handler below captures these: whether a scroll is under way, the highlighted
            // cell, the last index snapped to, and this view's slot in SelectedCells.
            bool _isScrolling = false;
            var list = cv.ItemsSource as ObservableCollection<PickerCell>;
            PickerCell cm = null;
            int i = -1;
            // For the third column, Count is 3 at this point, so column is 2.
            int column = this.SelectedCells.Count - 1;
            cv.Scrolled += (sender, e) =>
            {
                if (cm != null)
                {
                    //將上一個項目顯示為暗色
                    cm.TextColor = Color.FromHex("#707070");
                    cm.OnPropertyChanged(nameof(cm.TextColor));
                }

                //將目前顯示的項目顯示為 Balck
                cm = list[e.CenterItemIndex];
                // The centred cell is read from the view's ItemsSource, which must be an
                // ObservableCollection<PickerCell> for list to be non-null.
                cm.TextColor = Color.Black;
                cm.OnPropertyChanged(nameof(cm.TextColor));

                Common.WriteLine($"index:{e.CenterItemIndex} {cm.Name}");

                //當滾動停止且目前顯示的項目與上一個項目不同
                if (e.VerticalDelta == 0 & _isScrolling)
                {
                    // A zero vertical delta that follows a moving event marks the stop, and the
                    // cell centred at that moment becomes this column's selection.
                    _isScrolling = false;
                    Common.WriteLine($"stop index:{e.CenterItemIndex} {cm.Name}");
                    this.SelectedCells[column] = cm;

                    // The snap below raises more Scrolled events. Once the view stops again on the
                    // same index, returning here ends the cycle instead of snapping again.
                    if (i == e.CenterItemIndex)
                    {
                        return;
                    }
                    i = e.CenterItemIndex;

                    // Animates the stopped cell to the exact centre, for example pulling a half
                    // off-centre cell at index 4 into the middle.
                    cv.ScrollTo(e.CenterItemIndex, -1, ScrollToPosition.Center, true);
                }
                else
                {
                    // Any nonzero delta arms the stop check for the next event whose delta is
                    // zero.
                    _isScrolling = true;
                }

            };
        }

        /// <summary>
        /// 顯示用的 Model
        /// </summary>
        public class PickerModel : IModel
        {
            public CollectionPicker Picker;
            public ObservableCollection<PickerItem> Items
            {
                get
                {
                    return Picker.Items;
                }
            }

            /// <summary>
            /// OnParentSet fills this with one star column per paired item, so the columns get
            /// equal widths.
            /// </summary>
            public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();

        }

        public class PickerItem : IModel
        {
            public int Column { get; set; }
            public string Text { get; set; }
            public PickerCell SelectedCell { get; set; }

            public ObservableCollection<PickerCell> Cells { get; } = new ObservableCollection<PickerCell>();
        }

        /// <summary>
        /// 每個 Cell 代表要顯示的項目
        /// </summary>
        public class PickerCell : IModel
        {
            public string Value { get; set; }

            public string Name { get; set; }

            public DateType Type { get; set; }

            /// <summary>
            /// Starts in the same dimmed grey that the scroll handler restores when a cell leaves
            /// the centre.
            /// </summary>
            public Color TextColor { get; set; } = Color.FromHex("#707070");

            public Color BackgroundColor { get; set; }

        }

    }
}
