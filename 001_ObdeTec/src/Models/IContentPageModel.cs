/*
 * Loads a page's data sources, declared in its Xaml under elements named by PageID plus
 * "PageData"; each element is read as an ApiSetting and fetched. Named sources are kept in
 * PageDatas. Nested ApiSetting elements are fetched once per returned row, and a nested source
 * with BlendJson merges its formatted values into the enclosing child model's Data. Top-level
 * loads run side by side, and when the last one ends PageDatas is announced and the page's maps
 * are set to Loaded. Xaml, and Data whenever this model's own Data IsNull, come from the page.
 */
namespace ObdeTec.Models
{
    using ObdeTec.Controls;
    using WelretraCommon;
    using WelretraCommon.Essentials;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Xml.Linq;
    using Xamarin.Forms;

    public class IContentPageModel: IModel
    {
        private int LoadIndex;
        private int Total;
        public IContentPage Page;

        public override XamlSettings Xaml 
        {
            get { return Page.Xaml; }
            set { Page.Xaml = value; }
        }

        public override Dictionary<string, string> Data
        {
            get
            {
                return base.Data.IsNull() ? Page.Data : base.Data;
            }
            set
            {
                base.Data = value;
            }
        }

        public Dictionary<string, PageChildModel> PageDatas { get; } = new Dictionary<string, PageChildModel>();

        public void LoadDatas()
        {
            // With a root but no matching elements, Total is 0 and no load runs, so the completion
            // notice never fires.
            var apiElements = Xaml?.Root?.Elements(Page.PageID + "PageData");
            if (apiElements == null)
                return;

            // The counter is reset before the loads start. Each load is started without awaiting,
            // so with three elements, whichever finishes third triggers the notice.
            LoadIndex = 0;
            Total = apiElements.Count();
            foreach (var apiElement in apiElements)
                _ = Load(apiElement);
        }

        private async System.Threading.Tasks.Task Load(XElement el, Dictionary<string, string> query = null, PageChildModel cm = null)
        {
            try
            {
                var s = el.ToObject<ApiSetting>();
                s.Parent = Page;

                // Top-level loads query with the model's Data, and nested loads query with the
                // parent row.
                var datas = await s.GetListAsync(query ?? Data);
                // Every load, nested ones included, replaces this model's Data with datas.One(),
                // so any load that reads Data afterwards sees that value.
                var data = Data = datas.One();

                if (cm != null && !s.BlendJson.IsNull())
                {
                    var dict = StringFormat.Format(s.BlendJson.PackJson(), data).ToDictionary();
                    cm.Data.Blend(dict);
                }
                else if (s.Name.IsNull() == false)
                {
                    cm = new PageChildModel 
                    { 
                        Parent = this,
                        Datas = datas,
                        Data = data,
                    };
                    // A later source with the same Name replaces the stored entry.
                    PageDatas[s.Name] = cm;
                }

                if (datas?.Count > 0)
                {
                    var childElements = el.Elements("ApiSetting");
                    if (childElements != null)
                    {
                        // Child loads run one after another, awaited per row: two rows and three
                        // child elements give six loads in sequence, each passing its row as the
                        // query along with the current child model.
                        foreach (var d in datas)
                        {
                            foreach (var e in childElements)
                                await Load(e, d, cm);
                        }
                    }
                }
            }
            finally
            {
                // Only top-level loads (called without a query) increment LoadIndex, whether they
                // finish or fail.
                if (query == null && ++LoadIndex == Total)
                {
                    OnPropertyChanged(nameof(PageDatas));
                    Page.Maps?.SetMapValueAsync(Controls.ControlMapState.Loaded, Page, null);
                }
            }
        }

        /// <summary>
        /// Parent is redeclared with new, so code that holds this object as the base IModel sees
        /// the base Parent and not this one.
        /// </summary>
        public class PageChildModel: IModel, IDatas
        {
            public new IModel Parent { get; set; }
            public List<Dictionary<string, string>> Datas { get; set; }
            public List<PageChildModel> Models { get; set; }
            public PageChildModel Model { get { return Models.One(); } }
        } 
    }
}
