/*
 * Builds a result page whose layout is XAML stored under the page ID "Success", with the values
 * from Data formatted into it. The layout is looked up first in the program's own XAML and then in
 * the shared page XAML. Init loads the layout, starts the page's Appearing triggers and creates
 * ReturnCommand. Both the "BtnReturn" button and ReturnCommand lead to SuccessPage_Clicked, which
 * returns to the list. BindingContext is set only after the page gets a parent.
 */
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.Views.SignaturePage;

namespace ObdeTec.Views
{
    /// <summary>
    /// Selection item whose IsChecked setter raises a change notification on every assignment, even
    /// when the value is unchanged.
    /// </summary>
    public class SelectorModel : IModel
    {
        private bool _IsChecked;
        public bool IsChecked
        {
            get { return _IsChecked; }
            set
            {
                _IsChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }

    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class SuccessPage : IContentPage, INotifyPropertyChanged
    {
        public string SuccessText { get; set; }
        public string ReturnText { get; set; }

        public Command ReturnCommand { get; set; }

        /// <summary>
        /// One key used for the XAML lookup, the page settings entry and the text key.
        /// </summary>
        string CPageID = "Success";

        public SuccessPage(ProgramSettings pro, Dictionary<string, string> data = null)
        {
            Pro = pro;
            Data = data;

            Init();
        }

        public SuccessPage(PageSettings ps = null, Dictionary<string, string> data = null)
        {
            PageSetting = ps;
            // Falls back to Common.CurrentPro when ps is null or has no Parent.
            Pro = ps?.Parent ?? Common.CurrentPro;
            Data = data;

            Init();
        }

        public override void Init()
        {
            InitializeComponent();

            LoadXaml();

            // The entry is checked with Get2 first, so the indexer below is used only for an
            // existing entry.
            if (Pro != null && Pro.PageSettings.Get2(CPageID) != null)
            {
                // The triggers are started but not awaited, so Init goes on while they run.
                Pro.PageSettings[CPageID].Trigger.RunTriggersAsync(TriggerType.Appearing);
            }

            ReturnCommand = new Command(() => { SuccessPage_Clicked(null, null); });
        }

        protected override async void OnParentSet()
        {
            base.OnParentSet();
            // Bindings to SuccessText and ReturnCommand take effect only after this 100 ms wait.
            await Task.Delay(100);
            BindingContext = this;
        }

        void LoadXaml()
        {
            try
            {
                string xaml = null;

                if (Pro != null)
                {
                    xaml = Pro.Xaml.GetXaml(CPageID);
                    // Looks for the page-specific key first. For PageID "Car" that is
                    // "CarSuccessText", and if it is missing the lookup falls back to
                    // "SuccessText". When PageSetting is null, the null part adds nothing, so both
                    // lookups use "SuccessText".
                    SuccessText = Pro.Xaml.GetText(PageSetting?.PageID + CPageID + "Text") ?? Pro.Xaml.GetText(CPageID + "Text");
                }

                if (xaml.IsNull())
                {
                    xaml = Common.PageXaml?.GetXaml(CPageID);
                }

                if (!xaml.IsNull())
                {
                    // Replaces the whole content with the formatted layout.
                    Content = new StackLayout().LoadFromXaml(StringFormat.Format(xaml, Data));
                    BtnReturn = Content.FindByName<Button>("BtnReturn");
                    // The click handler is attached only if the loaded XAML names a button
                    // "BtnReturn".
                    if (BtnReturn != null)
                    {
                        BtnReturn.Clicked += SuccessPage_Clicked;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the page keeps whatever content it had before.
                Common.WriteError(ex);
            }
        }

        void SuccessPage_Clicked(object sender, EventArgs e)
        {
            // Pro.PageID is copied from ParentPage only when it is empty, before returning to the
            // list.
            if (Pro != null && Pro.PageID.IsNull() && ParentPage != null)
            {
                Pro.PageID = ParentPage.PageID;
            }

            Common.ReturnToList(Navigation);
        }
    }
}
