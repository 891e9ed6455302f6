/*
 * Represents one row of a list layout: it holds the row's data, its cells and display state, and
 * reads styling and limits from the owning list through Parent.Layout. Selecting a row enforces
 * the list's maximum selection, pushes the parent's selected data to a named control on the page
 * after a short delay, and reports the new selection count through the layout's map state.
 * Clicking a row marks it as the parent's current item, notifies the layout and, when a detail
 * template exists, toggles a detail row placed directly below it. Refresh reloads the row's data
 * through the layout, reapplies it and recolors alternate rows.
 */
using WelretraCommon;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using ObdeTec.Controls;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public class ListLayoutItemModel : IModel
    {
        private bool _IsSelected = false;
        private int _Index = 0;

        /// <summary>
        /// 第一行Template容器
        /// </summary>
        public View ItemView;
        /// <summary>
        /// 是否點內容後轉為Detail明細
        /// </summary>
        public bool IsDetail;
        private Color _BackgroundColor;

        /// <summary>
        /// 商品明細
        /// </summary>
        public ListLayoutItemModel DetailItem;

        /// <summary>
        /// 有呼叫過ItemClick
        /// </summary>
        public bool IsCallClicked;

        /// <summary>
        /// 上層模組
        /// </summary>
        public ListLayoutModel Parent { get; set; }

        /// <summary>
        /// 所在List
        /// </summary>
        public IListLayout Layout { get { return Parent.Layout; } }

        /// <summary>
        /// 左側Icon
        /// </summary>
        public ImageSource Icon { get; set; }

        /// <summary>
        /// 左側Icon顯示
        /// </summary>
        public bool IsIconVisible { get { return !Layout.IsHideIcon; } }
        /// <summary>
        /// The right icon shows only when the layout has a click command to run.
        /// </summary>
        public bool IsRightIconVisible { get { return Layout.ClickCommand != null; } }

        /// <summary>
        /// 項目顯示隱藏
        /// </summary>
        public virtual bool IsVisible { 
            get { return _IsVisible; }
            set 
            {
                _IsVisible = value;
                // 若已加入TryGetControl外面View也顯示成功(例:Update)
                if (ItemView != null)
                {
                    ItemView.IsVisible = value;
                    // 若為Hide時 未隱藏Layout(StackLayout)高度
                    if (ItemView.Parent is StackLayout layout)
                        layout.ResolveLayoutChanges();
                }
            }
        }
        private bool _IsVisible = true;

        /// <summary>
        /// 偶數行
        /// </summary>
        public bool IsSpaceItem { get { return Parent.Items.IndexOf(this) % 2 == 0; } }
        /// <summary>
        /// 項目是否被選取
        /// </summary>
        public bool IsSelected 
        { 
            get { return _IsSelected; }
            set
            {
                // Setting the same value returns early, so no change notification, no selection
                // callback and no map update happen.
                if (_IsSelected == value)
                    return;
                else
                {
                    // A MaxSelect of zero or less means no limit; otherwise a new selection is
                    // turned into false once the selected count reaches the limit, e.g. max 3 with
                    // 3 rows already selected leaves this row unselected.
                    int max = Layout.MaxSelect;
                    // 有設定最大選取數目
                    if (value && max > 0)
                    {
                        int selectedCount = Parent.Items.Where(i => i.IsSelected).Count();
                        if (selectedCount >= max)
                            value = false;
                    }
                } 
                _IsSelected = value; OnPropertyChanged("IsSelected");
                // 異動控制項 完成第一時間ListPage.Selector及ItemClick尚未呼叫
                if (Parent.OnSelected == null)
                {
                    // Only one pending callback exists at a time: while Parent.OnSelected is set,
                    // later changes reuse it, so several changes within the 300 ms delay push
                    // Parent.SelectedDatas once to the page control named by
                    // OnSelectedControlName; the callback clears itself when done.
                    Parent.OnSelected = async () =>
                    {
                        await Task.Delay(300);
                        string name = Layout.OnSelectedControlName;
                        if (!name.IsNull())
                        {
                            var page = Layout.ParentContentPage();
                            if (page?.FindView(name) is IDatas target)
                                target.Datas = Parent.SelectedDatas;
                        }
                        Parent.OnSelected = null;
                    };
                    Parent.OnSelected();
                }
                // Runs after each accepted change, passing the number of selected data entries as
                // text and the entries themselves to the layout's map state.
                var value2 = Parent.SelectedDatas;
                Layout.Maps.SetMapValueStateAsync(ControlMapState.Changed, Layout, value2.Count.ToString(), value2);
            }
        }
        public double? IconWidth { get; set; }
        public double? IconHeight { get; set; }
        public double Padding { get { return Layout.ItemPadding; } }

        /// <summary>
        /// 序號
        /// </summary>
        public int Index
        {
            get { return _Index; }
            // IndexColor and BackgroundColor2 are derived from Index, so their change is raised
            // together with it.
            set { _Index = value; OnPropertyChanged("Index","IndexColor","BackgroundColor2"); }
        }

        /// <summary>
        /// 註標顏色
        /// </summary>
        public Color IndexColor
        {
            get
            {
                // Index is treated as 1-based and wraps over the color list; with 2 colors, Index
                // 1 gives color 0, Index 2 gives color 1, Index 3 gives color 0 again, and Index 0
                // or below uses the first color. An empty list yields Color.Default.
                var colors = Layout.IndexColors;
                if (colors.Count > 0)
                {
                    // 1 >= 顏色數 count:2 => 0,1
                    int index = Index - 1;
                    if (index < 0)
                        index = 0;
                    while (index >= colors.Count)
                        index = index - colors.Count;
                    return colors.Get(index);
                }
                return Color.Default;
            }
        }

        /// <summary>
        /// 行背景色
        /// </summary>
        public virtual Color BackgroundColor
        {
            get
            {
                if (_BackgroundColor != Color.Default)
                    return _BackgroundColor;
                return _BackgroundColor;
            }
            set { _BackgroundColor = value; }
        }
        /// <summary>
        /// 行背景色(有設定預設,間隔無設定繼承)
        /// </summary>
        public Color BackgroundColor2
        {
            get
            {
                // Alternate coloring follows Index parity (an even Index gets ItemSpaceColor),
                // whereas IsSpaceItem uses the row's position in Parent.Items.
                if (Layout.IsSpaceColor && Index % 2 == 0)
                    return Layout.ItemSpaceColor;
                return Layout.ItemBackgroundColor;
            }
        }

        /// <summary>
        /// 預設行高
        /// </summary>
        public RowDefinitionCollection RowDefinitions { set; get; }

        /// <summary>
        /// 行指令
        /// </summary>
        public Command ClickCommand
        {
            get
            {
                // Reading the property marks the row as clicked and returns a new Command each
                // time; running it records the row as the parent's current item, notifies the
                // layout and then toggles the detail row.
                IsCallClicked = true;
                return new Command(() =>
                {
                    Parent.CurrentItem = this;
                    Layout.OnItemClicked(this);

                    ShowDetail();
                });
            }
        }
        /// <summary>
        /// 顯示明細 ListLayoutItemModel.Visible(false)此方開不會被呼叫
        /// </summary>
        void ShowDetail()
        {
            var layout = Parent.Layout;

            // 有TemplateDetail開啟明細頁(不存在單用)
            if (layout.DetailTemplate != null)
            {
                // A second click on a row with an open detail closes it: the detail row and the
                // special cells go away and false is reported to the map with this row's data.
                if (DetailItem != null)
                {
                    Parent.Items.Remove(DetailItem);
                    DetailItem = null;
                    RemoveSpecial();
                    layout.Maps.SetMapValue((Element)layout, false.ToString(), Data);
                }
                else
                {
                    // 移除所有前一個詳細
                    Parent.Items.Each(i=> 
                    {
                        // Detail rows are removed, and each other ordinary row is deselected and
                        // loses its detail link and special cells, so only one detail is open
                        // afterwards.
                        if (i.IsDetail)
                            i.Remove();
                        else
                            if (i != this)
                            {
                                i.IsSelected = false;
                                i.DetailItem = null;
                                i.RemoveSpecial();
                            }
                    });
                    IsSelected = true;
                    // The position is read after earlier detail rows were removed, so the new
                    // detail row is inserted directly below this row.
                    int index = Parent.Items.IndexOf(this);

                    // The detail row shares this row's parent and data and is flagged IsDetail so
                    // later clicks can find and remove it.
                    DetailItem = new ListLayoutItemModel
                    {
                        Parent = this.Parent,
                        Data = this.Data,
                        IsDetail = true
                    };

                    Parent.Items.Insert(index + 1,DetailItem);

                    //如果有模版再顯示
                    if (layout.SelectedSignTemplate != null)
                    {
                        // The sign cell is flagged IsSpecial so RemoveSpecial can drop it when the
                        // detail closes.
                        Cells.Add(new ListLayoutCellModel()
                        {
                            IsSpecial = true,
                            CellTemplate = layout.SelectedSignTemplate
                        });
                    }
                    layout.Maps.SetMapValue((Element)layout, true.ToString(), Data);
                }
            }
        }
        /// <summary>
        /// 移除特殊物件
        /// </summary>
        void RemoveSpecial()
        {
            // Only cells flagged IsSpecial are removed, such as the selection sign added when a
            // detail opens.
            Cells.Where(c => c.IsSpecial).Each(c => Cells.Remove(c));
        }

        /// <summary>
        /// 設定內容
        /// </summary>
        public void SetItem(Dictionary<string, string> data = null)
        {
            // A null argument keeps the current Data and only reapplies the layout to this row.
            if (data != null)
                Data = data;
            Layout.SetItem(this);
        }
        /// <summary>
        /// 設定偶數顏色
        /// </summary>
        public void SetSpaceColor()
        {
            // Only rows at an even position in Parent.Items are recolored, and only when the
            // layout defines a non-default ItemSpaceTextColor; both text and title colors of each
            // cell are set.
            if (IsSpaceItem)
            {
                Color color = Layout.ItemSpaceTextColor;
                if (color != Color.Default)
                    Cells.Each(c=>
                    {
                        c.SetProperty("TextColor", color);
                        c.SetProperty("TitleColor", color);
                    });
            }
        }
        /// <summary>
        /// 重新整理ListItem值
        /// </summary>
        public override async void Refresh()
        {
            // Nothing happens without row data or a layout API; otherwise a progress box tagged
            // Refresh stays open during the fetch, and a null result leaves the row unchanged.
            if (Data.IsNull()) return;

            if (Layout.IsApiNull()) return;

            MessageBox.OpenProgress(null, "Refresh");
            var data = await Layout.GetDataByIdAsync(Data);
            if (data != null)
            {
                Data = data;
                Layout.SetItem(this);
                SetSpaceColor();
            }
            MessageBox.CloseProgress("Refresh");
        }

        /// <summary>
        /// 清除項目
        /// </summary>
        public void Remove()
        {
            // The remaining rows are renumbered by the parent after the removal.
            Parent.Items.Remove(this);
            Parent.RefreshIndex();
        }

        /// <summary>
        /// 欄位集合
        /// </summary>
        public ObservableCollection<ListLayoutCellModel> Cells { get; set; } = new ObservableCollection<ListLayoutCellModel>();
    }
}
