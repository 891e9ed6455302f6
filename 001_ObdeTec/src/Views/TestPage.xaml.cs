/*
 * Works as a test page. Once built, it loads a "Test" settings document, swaps in the view built
 * from it, reads its JSON "Data" element into the page data and binds to an empty model. Its
 * buttons call a named method, show a selector of the "Pros" entries and open the chosen program,
 * or replace the application's main page. The page registers itself as the current page when built
 * and each time it appears.
 */
using Newtonsoft.Json;
using ObdeTec.Controls;
using ObdeTec.Models;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using static ObdeTec.Controls.ListLayout2;
using Xamarin.Forms;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TestPage : IContentPage
    {
        public TestModel Model { get; } = new TestModel();
        public TestPage()
        {
            InitializeComponent();
            Title = "測試頁面";
            Common.PageInfo.CurrentPage = this;
            Init();
        }

        /// <summary>
        /// Because this is async void, the constructor does not wait for it, and any exception is
        /// caught and logged here since no caller could observe it.
        /// </summary>
        public override async void Init()
        {
            try
            {
                var doc = await XamlSettings.CreateAsync("Test");
                // With no document, the method returns early and BindingContext stays unset.
                if (doc == null) return;
                var xaml = doc.XamlView("Test");
                // A null view leaves the content defined in XAML in place.
                if (xaml != null) Content = xaml;
                var strJson = doc.Root?.Element("Data")?.Value;
                if (strJson != null)
                {
                    var apis = ApiDatas.Parse(strJson);
                    Data = apis.Data;
                }
                // This is set after the content swap, so the loaded view binds to Model.
                BindingContext = Model;
            }
            catch (Exception ex)
            {
                Common.WriteLine(ex.ToString(), false);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
        }

        private void BtnTest_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Failures of the named call are logged, so they do not escape the click handler.
                this.InvokeMethod("MethodTest", new ListLayout2ItemModel());
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        private void BtnTest2_Clicked(object sender, EventArgs e)
        {
        }

        private void BtnProTest_Clicked(object sender, EventArgs e)
        {
            var sxaml = new XamlSettings("Test", true);
            var datas = new List<Dictionary<string, string>>();
            // Each child of "Pros" needs both "proid" and "name" attributes, or reading Value
            // throws.
            var pros = sxaml?.Root?.Element("Pros")?.Elements();
            if (pros != null)
            {
                foreach (var pro in pros)
                {
                    datas.Add(new Dictionary<string, string>()
                    {
                        {"proid",pro.Attribute("proid").Value },
                        {"name",pro.Attribute("name").Value}
                    });
                }
            }
            if (!ApiRequest.IsRemote)
            {
                Common.PageXaml.Refresh();
                Common.ControlXaml.Refresh();
            }
            // This page's Navigation is captured so the program opens on this page's stack.
            var nv = Navigation;
            var selector = new SelectorPage()
            {
                IsSubmitPop = false
            };
            selector.Init(datas, "proid", "name");
            // Waits 500 ms, then opens the selected program off the main page. It then records the
            // program's id and its "Text", falling back to the id.
            selector.Selected += async (s, d) =>
            {
                await Task.Delay(500);
                ClearPages();
                var program = A.Common.CreateProgram(d.Value);
                program.IsOpenOnMain = false;
                program.Navigation = nv;
                await program.Open();
                Program.SetPrePro(d.Value, ((ApiDatas)d).Data.Get("Text", d.Value));
            };
            Navigation.PushAsync(selector);
        }

        private void BtnTest4_Clicked(object sender, EventArgs e)
        {
            // Replacing MainPage drops the current navigation stack.
            Application.Current.MainPage = new PreLoad();
        }

        private void BtnJsTest_Clicked(object sender, EventArgs e)
        {
        }
    }

    public class TestModel : IModel
    {
        public TestModel() { }
    }
}
