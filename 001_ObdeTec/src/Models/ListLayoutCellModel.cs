using ObdeTec.Controls;
using WelretraCommon;
using System;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    /// <summary>
    /// One cell of a row, holding its text, value, position in the grid and font settings.
    /// </summary>
    public class ListLayoutCellModel : IModel
    {
        private ListLayoutItemModel _Parent = null;
        private double _FontSize = GlobalStyle.FontSize;
        private Color _TextColor = GlobalStyle.TextColor;

        /// <summary>
        /// 行容器
        /// </summary>
        public ListLayoutItemModel Parent
        {
            get { return _Parent; }
            set
            {
                _Parent = value;
                // Assigning a parent copies the layout's font size and text colour, overwriting
                // any values set earlier. Set Parent first and then override.
                if (Parent?.Parent?.Layout is IListLayout model)
                {
                    FontSize = model.FontSize;
                    TextColor = model.TextColor;
                }
            }
        }
        /// <summary>
        /// Field屬性
        /// </summary>
        public FieldSettings Field { set; get; } = null;
        /// <summary>
        /// 原排序
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 呈現標題
        /// </summary>
        public string Title { set; get; }
        /// <summary>
        /// 標題是否顯示
        /// </summary>
        public bool IsTitleVisible { get; set; } = true;
        /// <summary>
        /// 呈現文字
        /// </summary>
        public string Text { set; get; }
        /// <summary>
        /// 代表資料值
        /// </summary>
        public virtual string Value { set; get; }
        /// <summary>
        /// 跨欄數目
        /// </summary>
        public int ColumnSpan { set; get; } = 1;
        /// <summary>
        /// 字級
        /// </summary>
        public double FontSize
        {
            set
            {
                // A value of zero or less is ignored, so the previous size, or the global default,
                // stays in place.
                if (value > 0) _FontSize = value;
            }
            get { return _FontSize; }
        }
        /// <summary>
        /// 所在行
        /// </summary>
        public int Row { set; get; } = 0;
        /// <summary>
        /// 所在列
        /// </summary>
        public int Column { set; get; } = 0;
        /// <summary>
        /// 字色
        /// </summary>
        public Color TextColor
        {
            set
            {
                // Color.Default is treated as "not set" and keeps the current colour. This is why
                // copying from the layout cannot blank out the colour.
                if (value != Color.Default)
                    _TextColor = value;
            }
            get { return _TextColor; }
        }
        /// <summary>
        /// 抬頭顏色
        /// </summary>
        public Color TitleColor { set; get; } = GlobalStyle.TextColor;
        /// <summary>
        /// 產生畫面列表area圖示專用
        /// </summary>
        public DataTemplate CellTemplate;

        /// <summary>
        /// 是否欄位
        /// </summary>
        public bool IsSpecial;
        /// <summary>
        /// 是否標題
        /// </summary>
        public bool IsTitle;
        /// <summary>
        /// 自訂控制項 避免垃圾回收物件
        /// </summary>
        public object Control { get; set; }
    }
}
