/*
 * Builds the page's content at runtime from a XAML definition. LoadXaml creates the page's Xaml
 * settings on first use, asks them for the view of a named node using the page Data, and on
 * success installs that view with the Model, now holding the same Data, as its binding context.
 * OnAppearing records this page as the current one, and OnParentSet fills in the binding context
 * if the content has none.
 */
using WelretraCommon;

using Plugin.Geolocator;

using System;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NormalPage : IContentPage
    {
        public IModel Model = new IModel();

        public NormalPage()
        {
            InitializeComponent();
        }

        public override void Init()
        {

        }


        public Task<bool> LoadXaml(string nodeName)
        {
            // Passing null as the XAML name only matters while Xaml is unset; once created, the
            // existing settings are reused.
            return LoadXaml(null, nodeName);
        }
        /// <summary>
        /// Returns true only when the node yields a view; any exception is logged and gives false.
        /// </summary>
        public async Task<bool> LoadXaml(string xamlName, string nodeName)
        {
            bool hasView = false;
            try
            {
                MessageBox.OpenProgress(null, "LoadXaml");

                // Later calls keep the first settings, even if they pass a different xamlName.
                if (this.Xaml == null)
                {
                    this.Xaml = await XamlSettings.CreateAsync(xamlName);
                }


                View view = this.Xaml.XamlView(nodeName, this.Data, false, false);
                // A null view leaves the current content and Model unchanged.
                if (view != null)
                {
                    hasView = true;
                    this.Model.Data = this.Data;
                    this.Content = view;
                    this.Content.BindingContext = this.Model;
                }


                MessageBox.CloseProgress("LoadXaml");
            }
            catch (Exception e)
            {
                // Closing here as well keeps a failure from leaving the progress indicator open.
                MessageBox.CloseProgress("LoadXaml");
                WelretraCommon.Essentials.Common.WriteError(e);
            }
            return hasView;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            Common.PageInfo.CurrentPage = this;
        }


        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (this.Parent == null) return;

            if (this.Content != null)
            {
                // An existing binding context on the content is kept; only a missing one is
                // replaced.
                if (this.Content.BindingContext == null)
                {
                    this.Content.BindingContext = this.Model;
                }
            }
        }
    }
}
