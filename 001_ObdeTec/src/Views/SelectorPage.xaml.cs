/*
 * A list page for picking one or more items, filled either from rows handed in by the caller or
 * from a query run by the bound model. The constructors take their settings from a control's field
 * definition, from raw rows or from a XAML string, and Init can switch the page to local rows.
 * InitAsync runs once, when the page first gets a parent, binds the data and then sets the model
 * as binding context. Paging, search visibility and multi-select state live on Model, and several
 * properties here only forward to it. Selections reach callers through the Selected event, raised
 * by OnSelected.
 */
using Acr.UserDialogs;
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectorPage : ContentPage
    {
        public IControl Control;
        public FieldSettings Field;
        public bool IsLocalDatas;
        public string DisplayField;
        public string ValueField;
        public string IconField;
        public string Xaml;
        public string Api;
        public int Limit;
        public View ContentView;
        /// <summary>
        /// Guards InitAsync so that the page is not bound a second time when its parent changes
        /// again.
        /// </summary>
        private bool IsInited = false;
        public List<Dictionary<string, string>> Datas;
        public SelectorPageModel Model = new SelectorPageModel();
        public List<SelectorPageItemModel> SelectedItems = new List<SelectorPageItemModel>();
        public bool IsSubmitPop = true;
        public int PageSize { get; set; } = 20;
        public int PageIndex
        {
            get
            {
                return Model.PageIndex;
            }
            set
            {
                Model.PageIndex = value;
            }
        }
        #region ItemSetting
        public double IconWidth = 20;
        public double IconHeight = 20;
        public double RowHeight = 50;
        #endregion
        #region MultiSetting
        /// <summary>
        /// Multi mode is stored as the visibility of the submit button on the model. Turning it on
        /// clears each current item's selection, and turning it off clears each item's icon
        /// instead; items bound later are not touched.
        /// </summary>
        public bool IsMulti
        {
            get
            {
                return Model.IsSubmitVisible;
            }
            set
            {
                Model.IsSubmitVisible = value;
                foreach (var item in Model.Items)
                {
                    if (value)
                    {
                        item.IsSelected = false;
                    }
                    else
                    {
                        item.Icon = null;
                        item.OnPropertyChanged("Icon");
                    }
                }
                // Raised after the items loop, so the change is announced once all items are
                // updated.
                Model.OnPropertyChanged("IsSubmitVisible");
            }
        }
        public string SubmitText
        {
            get
            {
                return Model.SubmitText;
            }
            set
            {
                Model.SubmitText = value;
                Model.OnPropertyChanged("SubmitText");
            }
        }
        #endregion
        #region Event
        public event EventHandler<ApiDatas<SelectorPageItemModel>> Selected;
        #endregion
        #region Init
        public SelectorPage()
        {
            // When LoadXamlView returns false, the compiled XAML is loaded instead.
            if (!XamlSettingsExtend.LoadXamlView(this))
            {
                InitializeComponent();
            }
        }
        public SelectorPage(IControl con, List<Dictionary<string, string>> datas = null)
        {
            // If con or con.Field is null, the access throws inside this try and the error is only
            // logged, so the page stays half set up.
            try
            {
                #region MyRegion
                if (!XamlSettingsExtend.LoadXamlView(this))
                {
                    InitializeComponent();
                }
                Control = con;
                Field = con.Field;
                Datas = datas;
                DisplayField = Field.DisplayField;
                ValueField = Field.ValueField;
                Title = Field.Name.Default("請選擇");
                // Selector shows the search box, while ComboBox and MultiSelector hide it;
                // MultiSelector also turns on multi mode. Any other type keeps the model's
                // defaults.
                switch (con.Field.ControlType)
                {
                    case ControlType.Selector:
                        Model.IsSearchVisible = true;
                        break;
                    case ControlType.ComboBox:
                        Model.IsSearchVisible = false;
                        break;
                    case ControlType.MultiSelector:
                        Model.IsSearchVisible = false;
                        IsMulti = true;
                        break;
                    default:
                        break;
                }
                #endregion
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }
        //For Search 
        public SelectorPage(string xaml = null)
        {
            if (!XamlSettingsExtend.LoadXamlView(this))
            {
                InitializeComponent();
            }
            // Only this constructor sets Model.Parent at once; the other paths set it in
            // InitAsync.
            Model.Parent = this;
            Xaml = xaml;
        }
        /// <summary>
        /// Must run before the page gets a parent, because InitAsync binds only once.
        /// </summary>
        public void Init(List<Dictionary<string, string>> datas, string valueField, string displayField)
        {
            Model.IsSearchVisible = false;
            Datas = datas;
            ValueField = valueField;
            DisplayField = displayField;
            IsLocalDatas = true;
        }
        public async Task InitAsync()
        {
            try
            {
                if (IsInited)
                {
                    return;
                }
                // Set before the first await, so a second call made while this one is still
                // waiting returns early.
                IsInited = true;
                Model.Parent = this;
                await Task.Delay(10);
                // Only the exact text "False" turns auto focus off; any other value or a missing
                // setting keeps the default.
                if (Common.PageXaml.GetSetting("SelectorAutoFocus") == "False")
                {
                    Model.IsAutoFocus = false;
                }
                
                if (!Datas.IsNull())
                {
                    ApiHelper.FilterDatas(Datas, Field);
                    if (IsLocalDatas)
                    {
                        // With PageSize 20 and 45 local rows, the first 20 are bound and the count
                        // of 20 sets IsHasNextPage. Exactly 20 rows also sets it, since only the
                        // count of the rows taken is checked.
                        var lis = Datas.Take(PageSize);
                        if (lis.Count() == PageSize)
                        {
                            Model.IsHasNextPage = true;
                        }
                        await Model.BindDatas(lis);
                    }
                    else
                    {
                        // Rows that are not marked local are bound all at once, without paging.
                        await Model.BindDatas(Datas);
                    }
                }
                else
                {
                    // With no rows supplied, the model fetches the first page itself.
                    await Model.Query(true);
                }
                BindingContext = Model;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; IsInited stays true, so the page is not
                // bound again.
                ex.WriteError();
            }
        }
        public void OnSelected(ApiDatas<SelectorPageItemModel> ad)
        {
            Selected?.Invoke(this, ad);
        }
        #region Binding Title
        /// <summary>
        /// Reads and writes the text of the custom title view, PageTitle.
        /// </summary>
        public string Title
        {
            get
            {
                return PageTitle.Text;
            }
            set
            {
                PageTitle.Text = value;
            }
        }
        public MyTitleView TitleView
        {
            get
            {
                return PageTitle;
            }
        }
        #endregion
        #endregion
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Recorded on every appearance, so the shared current page follows navigation back to
            // this page.
            Common.PageInfo.CurrentPage = this;
        }
        #region MyRegion
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null)
            {
                // Not awaited, but InitAsync catches its own errors. Removing the page, which sets
                // Parent to null, does not start it.
                InitAsync();
            }
        }
        #endregion
    }
}
