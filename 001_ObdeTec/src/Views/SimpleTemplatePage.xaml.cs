/*
 * Builds a page from a named XAML settings document, picking one node of it and turning that
 * node's markup into the page content once the page is attached to a parent. InitPage resolves the
 * program, the document and the node, merges the node's PageData into Data, settles the title and
 * page id, formats the markup with Data, and binds a SimplePageModel holding Data and Datas. A
 * toolbar and a pop-up check message are read from sibling elements named after the node, and base
 * Init runs last.
 */
using ObdeTec.Models;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    /// <summary>
    /// XAML 可視化页面數據绑定
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SimpleTemplatePage : IContentPage
    {
        public string XamlName;
        public string NodeName;
        public SimplePageModel Model = new SimplePageModel();

        public SimpleTemplatePage() {
            InitializeComponent();
        }
        public SimpleTemplatePage(string xamlName, Dictionary<string, string> data = null) {
            InitializeComponent();
            this.Data = data;
            XamlName = xamlName;
        }
        public SimpleTemplatePage(string xamlName, string nodeName, Dictionary<string, string> data = null) {
            InitializeComponent();
            this.Data = data;
            XamlName = xamlName;
            NodeName = nodeName;
        }
        public SimpleTemplatePage(ProgramSettings pro, string nodeName, Dictionary<string, string> data = null) {
            InitializeComponent();
            this.Pro = pro;
            Data = data;
            // The program id doubles as the document name; InitPage also falls back to it when the
            // named document has no content.
            XamlName = pro.ProID;
            NodeName = nodeName;
        }

        protected override void OnParentSet() {
            // The model is assigned on every parent change, but the page is built only while
            // attached, and InitPage is not awaited.
            this.PageModel = Model;
            base.OnParentSet();
            if (this.Parent != null) {
                InitPage();
                // After 100 ms the page registers itself as the list page if the previous page is
                // a home page.
                WelretraCommon.Essentials.Common.Delay(() => {
                    if (Common.PageInfo.PrePage is IHomePage) {
                        Common.PageInfo.ListPage = this;
                    }
                }, 100);
            }
        }
        public async Task InitPage() {
            try {
                if (Pro == null) Pro = Common.CurrentPro;
                if (XamlName == null) XamlName = Pro?.Xaml?.XamlName;
                // The document is reloaded only when its name differs from the one already held.
                if (Xaml?.XamlName != XamlName) Xaml = await XamlSettings.CreateAsync(XamlName);
                if (Xaml?.Doc == null && XamlName != Pro?.ProID) {
                    Xaml = await XamlSettings.CreateAsync(Pro?.ProID);
                }
                if (Xaml != null) {
                    if (NodeName == null) NodeName = "Main";
                    var node = Xaml.Root?.Element(NodeName);
                    var pageXml = node?.Element("PageData");
                    // The PageData text is formatted with the current Data, parsed to a dictionary
                    // and blended into Data, with null values excluded.
                    if (pageXml != null && !pageXml.Value.IsNull()) {
                        var d = StringFormat.Format(pageXml.Value, Data).ToDictionary();
                        Data = Data.Blend(d, BlendMode.ExcludeNull, true);
                    }  
                    // The title is taken in this order: an existing title, the node's Title
                    // attribute, the document's Title element, the page setting for this node, the
                    // "List" page setting, then the program name.
                    if (Title.IsNull()) this.Title = node?.Attribute("Title")?.Value ?? Xaml.Root?.Element("Title")?.Value;
                    var pageId = node?.Attribute("PageID")?.Value;
                    if (pageId != null) PageID = pageId;
                    // The page id comes from the node's PageID attribute, else the existing value,
                    // else the node name.
                    PageID = PageID ?? NodeName;
                    if (Title.IsNull()) {
                        var title = Pro?.PageSettings.Get2(NodeName)?.PageName;
                        if (title != null && !title.IsNull()) {
                            this.Title = title;
                        }
                        else {
                            title = Pro?.PageSettings.Get2("List")?.PageName;
                            if (title != null && !title.IsNull()) {
                                this.Title = title;
                            }
                            else {
                                this.Title = Pro?.ProName;
                            }
                        }

                    }
                    var xml = node?.FirstNode?.ToString();
                    // If the node has no child markup, the markup is taken from the first child of
                    // the root element picked by One().
                    xml = xml ?? Xaml.Root?.Elements().One()?.FirstNode?.ToString();
                    xml = StringFormat.Format2(xml, Data);
                    LoadView(xml);
                    Model.Data = Data;
                    Model.Datas = Datas;
                    this.BindingContext = Model;
                    // With NodeName "Main", the toolbar comes from a "MainToolbar" element and the
                    // check message from "MainPopCheckMessage"; a message that is already set is
                    // kept.
                    var toolbarXml = Xaml.Root?.Element(NodeName + "Toolbar")?.FirstNode?.ToString();
                    var xamlView = AppExtend.XamlView(toolbarXml, null, null);
                    if (xamlView != null) {
                        this.TitleView.AddView(xamlView);
                    }
                    if(this.PopCheckMessage == null) this.PopCheckMessage = Xaml.Root?.Element(NodeName+ "PopCheckMessage")?.Value;
                    base.Init();
                }
            }
            catch (Exception ex) {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        /// <summary>
        /// When the markup yields no view, the current content stays in place.
        /// </summary>
        public void LoadView(string xaml) {
            var view = AppExtend.XamlView(xaml, null, null);
            if (view == null) return;
            this.Content = view;
        }

        public class SimplePageModel : IContentPageModel, IDatas, ObdeTec.IQueryData
        {
            public List<Dictionary<string, string>> Datas { get; set; }
            public Dictionary<string, string> QueryData { get; set; }

            /// <summary>
            /// A new command is built on each read; it launches the parameter as a URL only when it
            /// is a string, and otherwise does nothing.
            /// </summary>
            public Command OpenUrlCommand => new Command(o =>
            {
                if (o is string url)
                    Xamarin.Essentials.Launcher.OpenAsync(url);
            });
        }
    }
}
