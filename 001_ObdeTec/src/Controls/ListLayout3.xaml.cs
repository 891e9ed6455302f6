/*
 * Builds a list control whose rows come either from a XAML template filled with each row's data or
 * from row models bound to the view. The constructor sets the model's back-reference, loads the
 * view and then binds it to the model. AddItem and the index-based SetItem take the XAML path once
 * ItemXaml holds a value, and fall back to building a ListLayoutItemModel when the template yields
 * no view. The item-based SetItem turns each visible field setting into one cell on its own grid
 * row, working out the text from date parsing, a companion "_text" key or the field's format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using WelretraCommon;
using ObdeTec.Models;

namespace ObdeTec.Controls
{

    /// <summary>
    /// リストレイアウト３
    /// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ListLayout3 : IListLayout
	{

        /// <summary>
        /// Xamlで登録するかどうか
        /// </summary>
        private bool IsItemXaml = false;

        /// <summary>
        /// Xamlを登録
        /// </summary>
        private string _ItemXaml;
        /// <summary>
        /// Xamlを登録
        /// </summary>
        public string ItemXaml
        {
            get => _ItemXaml;
            set
            {
                _ItemXaml = value;
                // The flag is only ever switched on here, so it stays true once any non-empty
                // template has been assigned.
                if( !_ItemXaml.IsNull() )
                {
                    IsItemXaml = true;
                }
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ListLayout3()
        {
            // 初期化
            Model.Layout = this;

			// XAMLの読み込み
			LoadXaml();

			// バインド設定
			Content.BindingContext = Model;
		}
        
        /// <summary>
        /// XAMLの読み込み
        /// </summary>
        private void LoadXaml()
        {
            // When a view is loaded from stored XAML, MainLayout has to be looked up by name,
            // because InitializeComponent (which would assign it) is skipped.
            if( this.LoadXamlView() )
            {
                MainLayout = Content.FindByName<StackLayout>("MainLayout");
                return;
            }
            InitializeComponent();
        }



        /// <summary>
        /// アイテムを追加
        /// </summary>
        /// <param name="data">データ</param>
        public override void AddItem( Dictionary<string,string> data, int index = -1 )
        {
            // 前の画面からデータを引き継ぐ場合
            if( IsBlendPageData )
            {
                data = data.Blend( AppExtend.ParentContentPageData( this ) ) ;
            }

            // データをXamlで登録する場合
            if( IsItemXaml )
            {
                var view = AppExtend.XamlView(ItemXaml.Format(data));
                if( view != null )
                {
                    MainLayout.Children.Add(view);
                    // Colours every second child to give alternating rows: after the second
                    // template view is added the count is 2, so that view gets ItemSpaceColor.
                    if (IsSpaceColor && MainLayout.Children.Count % 2 == 0)
                    {
                        view.BackgroundColor = ItemSpaceColor;
                    }
                    // A null view does not return here, so the row is added as a model item
                    // instead.
                    return;
                }
            }

            // メモリリストで登録する場合
            var item = new ListLayoutItemModel() { Parent = Model, Data = data };
            SetItem(item);
            // A negative or too-large index appends, and an index equal to Count inserts at the
            // end, which gives the same result.
            if (index < 0 || index > Model.Items.Count)
            {
                Model.Items.Add(item);
            }
            else
            {
                Model.Items.Insert(index, item);
            }
        }

        /// <summary>
        /// 行アイテムを設定
        /// </summary>
        /// <param name="item">行アイテム</param>
        public override Task SetItem( ListLayoutItemModel item )
        {
            // Cells are rebuilt from scratch on each call, so calling this again after changing
            // item.Data refreshes the row.
            item.Cells.Clear();

            var data = item.Data;

            // 行定義作成
            bool isNewRow = false;
            // Row definitions are created only on the first call for an item, and later calls
            // reuse them.
            if( item.RowDefinitions == null )
            {
                item.RowDefinitions = new RowDefinitionCollection();
                isNewRow = true;
            }
            int rowIndex = 0;

            // The control's own Fields win when non-empty, and the page settings are the fallback;
            // with neither, the item is left with no cells.
            var fields = Fields.Count > 0 ? Fields : PageSetting?.Fields.Values.ToList();
            if (fields == null) return Task.CompletedTask;
            fields.Each(fs =>
            {
                // Hidden fields get no row, and rowIndex advances only for visible ones, so cells
                // stay on consecutive rows.
                if (!fs.IsVisible) return;

                var value = data.Get(fs.Field);
                string text = null;
                switch (fs.ControlType)
                {
                    case ControlType.DateField:
                    case ControlType.DateField2:
                    case ControlType.DateText:
                    case ControlType.DateTime:
                        // An unparsable date leaves text null, so the format step or the raw value
                        // is used instead.
                        text = DateTime.TryParse(value, out var date) ? date.ToString(fs.Format.Default("yyyy/MM/dd")) : null;
                        break;
                    case ControlType.ComboBox:
                    case ControlType.Selector:
                        // Combo and selector fields show the display text stored under the field
                        // name plus "_text", not the stored value.
                        text = data.Get(fs.Field + "_text");
                        break;
                }

                // 特定のフォーマットの場合
                if (text.IsNull() && !fs.Format.IsNull())
                {
                    text = fs.FormatParse.Format(data);
                    // A formatted result that is a serialized list is shown with its elements
                    // joined by "/", so ["A","B"] becomes "A/B".
                    if (text.IsList())
                    {
                        text = string.Join("/", text.DeserializeObject<string[]>());
                    }
                }

                // 行定義作成
                if (isNewRow)
                {
                    item.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                }

                if (fs.Mode == "NoTag")
                {
                    // This changes the shared field setting itself, not just this cell.
                    fs.IsNameVisible = false;
                }

                // セル作成
                var cell = new ListLayoutCellModel()
                {
                    Parent = item,
                    Field = fs,
                    Title = fs.Name,
                    Text = text ?? value,
                    IsTitleVisible = fs.IsNameVisible,
                    Value = value,
                    Row = rowIndex,
                    TextColor = fs.GetColor(defaultColor: Color.Default).Value,
                    FontSize = fs.FontSize > 0 ? fs.FontSize : GlobalStyle.FontSize,
                    Column = 0,
                    ColumnSpan = fs.ColSpan,
                    Data = data,
                };
                item.Cells.Add(cell);
                rowIndex++;
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// アイテムを設定
        /// </summary>
        /// <param name="data">データ</param>
        /// <param name="index">登録番号</param>
        public override void SetItem( Dictionary<string,string> data, int index )
        {
            // データをXamlで登録する場合
            if( IsItemXaml )
            {
                if( MainLayout.Children.Count <= index ) return;
 
                // The old view is removed before its replacement is built, and its background
                // colour is carried over so the alternating row colour stays in place.
                var child_view = MainLayout.Children[index];
                MainLayout.Children.Remove(child_view);

                var view = AppExtend.XamlView(ItemXaml.Format( data ) );
                if( view != null )
                {
                    view.BackgroundColor = child_view.BackgroundColor;
                    MainLayout.Children.Insert(index,view);
                    return;
                }
            }
            else
            {
                // Replaces the row's data and rebuilds its cells in place, keeping its position in
                // Items.
                if( Model.Items.Count <= index ) return;

                var item = Model.Items[index];
                item.Data = data;
                SetItem(item);
            }
        }

        /// <summary>
        /// アイテムを隠す
        /// </summary>
        /// <param name="index">アイテムの列</param>
        public override void HideItem( int index )
        {
            if( Model.Items.Count <= index ) return;

            var item = Model.Items[index];
            item.IsVisible = false;
            // Raised by hand so the bound row view picks up the change; only model rows can be
            // hidden, not template views.
            item.OnPropertyChanged("IsVisible");
        }

        /// <summary>
        /// クリアします
        /// </summary>
        public override void Clear()
        {
            Model.Items.Clear();
            // Template views live directly in MainLayout rather than in Items, so they are cleared
            // separately.
            if( IsItemXaml )
            {
                MainLayout.Children.Clear();
            }
        }
    }

}
