/*
 * Hosts a page whose content comes from XML markup. Most constructors build an XmlTemplate from a
 * XAML name, an element, or program settings with a page id and data. Init then copies the
 * template's Xaml, Pro, Data and PageID onto the page, shows the template as Content, adds toolbar
 * views and resolves the title. The settings-only constructor runs Init2 instead, which picks a
 * page setting, may fetch its data from an API, and builds the content from Pro.Xaml.
 * RefreshCurrent pushes new data into the template and reloads it, and OnAppearing marks this page
 * as current and writes its Data back to its page setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon;
using WelretraCommon.Essentials;
using System.Linq.Expressions;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class XmlTemplatePage : IContentPage
    {
        public XmlTemplate Template;

        /// <summary>
        /// Hides the inherited Title so reads and writes go to the PageTitle label's text.
        /// </summary>
        public new string Title
        {
            get { return PageTitle.Text; }
            set { PageTitle.Text = value; }
        }

        public XmlTemplatePage()
        {
            InitializeComponent();
        }

        public XmlTemplatePage(string xamlName, Dictionary<string, string> data = null)
        {
            InitializeComponent();
            Data = data;
            Template = new XmlTemplate(xamlName, Data);
            Init();
        }

        public XmlTemplatePage(XElement el, Dictionary<string, string> data = null)
        {
            InitializeComponent();
            Data = data;
            Template = new XmlTemplate(el, Data);
            Init();
        }

        public XmlTemplatePage(ProgramSettings pro, string pageid, Dictionary<string, string> data = null)
            : base(pro, pageid, data)
        {
            InitializeComponent();
            // The base constructor has already assigned Data, so the template receives it wrapped
            // as a one-element array.
            Template = new XmlTemplate(pro, pageid, new Dictionary<string, string>[] { Data });
            Init();
        }

        public XmlTemplatePage(ProgramSettings pro, string pageid, List<Dictionary<string, string>> datas)
            : base(pro, pageid, datas)
        {
            InitializeComponent();
            Template = new XmlTemplate(pro, pageid, datas?.ToArray());
            Init();
        }

        public XmlTemplatePage(ProgramSettings pro) //main
        {
            InitializeComponent();
            Pro = pro;
            Init2();
        }

        /// <summary>
        /// Makes this page current before the template check, so a page without a template still
        /// becomes current. Exceptions are logged, not rethrown.
        /// </summary>
        public override void Init()
        {
            try
            {
                Common.PageInfo.CurrentPage = this;
                if (Template == null) return;
                Template.ParentPage = this;
                // These assignments run after the constructor, so the template's values replace
                // any the page already held.
                Xaml = Template.Xaml;
                Pro = Template.Pro;
                Data = Template.Data;
                PageID = Template.PageID;
                Content = Template;
                ToolBar();
                // Takes the root's Title element; if it is missing or empty and Pro is set, the
                // page setting's name is used instead.
                Title = Template.Root?.Element("Title")?.Value;
                if (Title.IsNull() && Pro != null)
                {
                    Title = Pro.PageSettings.Get2(PageID)?.PageName;
                }
                IsOnReady();
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. The progress overlay is closed on every
        /// exit, including the catch.
        /// </summary>
        private async void Init2()
        {
            try
            {
                MessageBox.OpenProgress();
                base.Init();
                if (Pro == null || Pro.PageSettings.IsNull())
                {
                    // With no page settings, the template is built from the program id alone and
                    // the rest is left to Init.
                    Template = new XmlTemplate(Pro.ProID);
                    Init();
                    MessageBox.CloseProgress();
                    return;
                }

                // Uses the first page setting. If its id is "Main", the "List" setting is shown in
                // its place.
                PageSetting = Pro.PageSettings.Values.First();
                if (PageSetting.PageID == "Main")
                {
                    PageSetting = Pro.PageSettings.Get2("List");
                }

                // The page registers as the program's return page when the setting's IsReturnPage
                // property is "true" or the XML's ReturnPage element names this page id.
                if (PageSetting.Properties.Get("IsReturnPage", null, false) == "true" || Pro.Xaml?.Root?.Element("ReturnPage")?.Value == PageSetting.PageID)
                {
                    Pro.ReturnPage = this;
                }
                
                PageID = PageSetting.PageID;
                Title = PageSetting.PageName;
                Xaml = Pro.Xaml;
                if (!PageSetting.ApiUrl.IsNull())
                {
                    // The API response is reduced by One() to the page's Data. Without an ApiUrl,
                    // Data keeps whatever value it already had.
                    var url = PageSetting.ApiUrl.SignParse().Format();
                    var rm = await WelretraApi.Request.GetListAsync(url); 
                    Data = rm.One();
                }

                Content = Pro.Xaml.XamlView(PageID, Data);
                ToolBar();
                IsOnReady();
                MessageBox.CloseProgress();
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress();
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// A null argument keeps the current data. Only a page that holds a template is reloaded,
        /// so otherwise this method has no visible effect.
        /// </summary>
        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            if (data != null)
            {
                Data = data;
                if (Template != null)
                {
                  Template.Data = data;
                }
            }
            if (Template != null)
            {
                await Template.Refresh();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
            // Passes this page's Data back to its page setting, so the setting holds the most
            // recent data.
            if (Pro != null && !PageID.IsNull())
            {
                Pro.PageID = PageID;
                var ps = Pro.PageSettings.Get2(PageID);
                if (ps != null)
                {
                    ps.Data = Data;
                }
            }
        }

        /// <summary>
        /// Looks for an element named after the page id, e.g. PageID "List" gives "ListToolBar".
        /// Each child node's XML text is parsed into a view, and nodes that yield null are skipped.
        /// </summary>
        void ToolBar()
        {
            try
            {
                if (Xaml?.Root == null) return;
                var toolbar = Xaml.Root.Element($"{PageID}ToolBar");
                if (toolbar == null) return;
                toolbar.Nodes().Each(n =>
                {
                    var view = n.ToString().XamlView();
                    if (view != null)
                    {
                        TitleView.AddView(view);
                    }
                });
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
    }
}
