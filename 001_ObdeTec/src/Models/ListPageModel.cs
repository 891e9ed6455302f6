/*
 * Holds the state of a list page and its rows: whether the new button and the selector are shown,
 * the submit button and its text, and the checkbox width shared by the rows. Setting ListType to
 * ListSelector turns the selector on, and the selector flag is copied to each row's visibility
 * both when it changes and when a row is added through AddItem. The checkbox width flows to rows
 * the same way, with rows falling back to a width read once from page XAML, or 30.
 */
using System.Xml.Linq;

using WelretraCommon;
using ObdeTec.Controls;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public class ListPageModel : IModel
    {
        #region IsNewVisible
        /// <summary>
        /// 新增按鈕顯示
        /// </summary>
        public bool IsNewVisible
        {
            get;
            set;
        } = true;
        #endregion

        #region NewIconSource
        /// <summary>
        ///  新增圖示
        /// </summary>
        public ImageSource NewIconSource { get; set; } = "icon_addin";
        #endregion

        #region ListType
        /// <summary>
        /// 畫面類型
        /// </summary>
        public ListType ListType
        {
            get
            {
                return _ListType;
            }
            set
            {
                _ListType = value;
                // Goes through the IsSelectorVisible setter, so the rows' visibility follows the
                // list type.
                IsSelectorVisible = _ListType == ListType.ListSelector;
            }
        }
        private ListType _ListType;
        #endregion

        #region NextPageCommand
        /// <summary>
        /// 送出按鈕
        /// </summary>
        public Command NextPageCommand
        {
            get { return _NextPageCommand; }
            set { _NextPageCommand = value; OnPropertyChanged("NextPageCommand"); }
        }
        private Command _NextPageCommand;
        #endregion

        #region New
        /// <summary>
        /// 新增按鈕
        /// </summary>
        public Command New
        {
            get { return _New; }
            set { _New = value; OnPropertyChanged("New"); }
        }

        Command _New;
        #endregion

        #region NextPageText
        /// <summary>
        /// 下一頁按鈕文字
        /// </summary>
        public string NextPageText
        {
            get { return _Text; }
            set
            {
                // The value fills the {0} slot of OrgNextPageText, e.g. 3 with the built-in
                // template gives (已選3件)處理; the initial text matches a count of zero.
                _Text = string.Format(OrgNextPageText, value);
                OnPropertyChanged("NextPageText");
            }
        }

        string _Text = "(已選0件)處理";
        #endregion

        #region OrgNextPageText
        /// <summary>
        // 處理按鈕文字
        /// </summary>
        public string OrgNextPageText
        {
            get
            {
                // Looked up once and cached: the SelectorSubmit text from the XAML, or the
                // built-in template with one {0} placeholder when IsNull holds for the lookup
                // result.
                if (_OrgNextPageText == null)
                {
                    _OrgNextPageText = Common.CurrentPro.Xaml.GetText("SelectorSubmit");
                    if (_OrgNextPageText.IsNull())
                        _OrgNextPageText = "(已選{0}件)處理";
                }
                return _OrgNextPageText;
            }
        }
        string _OrgNextPageText = null;
        #endregion

        #region SelectorEl
        XElement SelectorEl;
        #endregion

        #region Selector
        /// <summary>
        /// 客戶多重選取RadioButton
        /// </summary>
        public Layout<View> Selector
        {
            get
            {
                // The ListSelector element is fetched once and cached, but a new view is built
                // from it on each read; when no view comes back, the page XAML is shown in a
                // message box and null is returned.
                if (SelectorEl == null)
                    SelectorEl = Common.CurrentPro.Xaml.GetPageElement("ListSelector");
                View view = SelectorEl.XamlView();
                if (view == null)
                {
                    MessageBox.Show(Common.CurrentPro.Xaml.GetPageXaml("ListSelector"));
                }
                return view as Layout<View>;
            }
        }
        #endregion

        #region IsSelectorVisible
        private bool _IsSelectorVisible = false;
        /// <summary>
        /// Selector是否顯示
        /// </summary>
        public bool IsSelectorVisible
        {
            get { return _IsSelectorVisible; }
            set
            {
                // An unchanged value returns early, so rows are not touched again.
                if (_IsSelectorVisible == value)
                    return;
                _IsSelectorVisible = value;
                OnPropertyChanged("IsSelectorVisible");
                Items.Each(i => i.IsVisible = value);
            }
        }
        #endregion

        #region AddItem
        /// <summary>
        /// 新增項目
        /// </summary>
        public void AddItem(ListPageItemModel model)
        {
            // A new row takes the page's current selector visibility and checkbox width, matching
            // the rows already present.
            Items.Add(model);
            //畫面共用
            model.IsVisible = IsSelectorVisible;
            model.CheckWidth = ItemWidth;
        }
        #endregion

        #region ItemWidth
        private double? _ItemWidth;
        /// <summary>
        /// checkBox寬度
        /// </summary>
        public double? ItemWidth
        {
            get { return _ItemWidth; }
            set
            {
                // Null is passed on as is; each row turns it into the shared default width.
                _ItemWidth = value;
                Items.Each(i => i.CheckWidth = value);
            }
        }
        #endregion

        #region NewText
        /// <summary>
        /// New按鈕顯示文字 當Layout.EchoDefaultData(null,null) 換此value
        /// </summary>
        public string NewText { set; get; }
        #endregion

        #region Items
        public ObservableCollection<ListPageItemModel> Items { get; set; } = new ObservableCollection<ListPageItemModel>();
        #endregion

        #region NextPage
        /// <summary>
        /// 不為空表示送出並轉下一頁
        /// </summary>
        public string NextPage = null;
        #endregion
    }

    #region ListPageItemModel
    public class ListPageItemModel : IModel
    {
        /// <summary>
        /// Set by the page and raised as a property change so bound views pick up the new command.
        /// </summary>
        private Command _Selected;
        /// <summary>
        /// 拿來取代ItemClick 即時檢查,準備決定是否要用Clicked 因有可能要開啟其它頁
        /// </summary>
        public Command Selected { set { _Selected = value; OnPropertyChanged("Selected"); } get { return _Selected; } }

        private bool _IsVisible = true;
        /// <summary>
        /// 是否顯示
        /// </summary>
        public bool IsVisible
        {
            get { return _IsVisible; }
            set
            {
                if (_IsVisible == value) return;
                _IsVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }
        private bool _IsChecked;

        /// <summary>
        /// 是否勾選
        /// </summary>
        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                if (_IsChecked == value) return;
                _IsChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
        /// <summary>
        /// Shared by all rows: the default checkbox width, read from the ListCheckWidth element of
        /// Common.PageXaml on first construction, or 30 when that element is missing or not a
        /// number.
        /// </summary>
        private static double? OrgCheckWidth;
        private double? _CheckWidth;
        /// <summary>
        /// checkbox寬度
        /// </summary>
        public double? CheckWidth
        {
            get { return _CheckWidth; }
            // Null falls back to the shared default, so clearing ItemWidth restores the original
            // width.
            set { _CheckWidth = value ?? OrgCheckWidth; OnPropertyChanged("CheckWidth"); }
        }

        public ListPageItemModel()
        {
            // Only the first instance parses the XAML; later instances reuse the cached static
            // value.
            if (OrgCheckWidth == null)
            {
                if (double.TryParse(Common.PageXaml.Root.Element("ListCheckWidth")?.Value,out double width))
                    OrgCheckWidth = width;
                else
                    OrgCheckWidth = 30;
            }
            // The field is set directly, so construction raises no change notification.
            _CheckWidth = OrgCheckWidth;
        }
    }
    #endregion
}
