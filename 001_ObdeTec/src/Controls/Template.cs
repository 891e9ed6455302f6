/*
 * A stack control that fills itself with views built from XAML templates for one field. The
 * constructor that takes field settings starts Init, which picks a path by Field.Mode: "360AndBim"
 * loads a named XAML with two buttons, "Single" builds one view from the page data, and any other
 * mode builds one view per page data row or, when a SQL script is set, one per row returned by a
 * request. Field.IsReady is false while building and true afterwards. Assigning TemplateName
 * builds views from a named element of the current project's XAML settings instead.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    public class Template : StackControl
    {
        /// <summary>
        /// The setter stores through the base property first, so SetValues sees the new value.
        /// </summary>
        public override string Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                SetValues();
            }
        }
        /// <summary>
        /// Filled only by BimAnd360 from the comma-separated Field.Field; for "a,b" the 360 button
        /// reads "a" and the Bim button reads "b".
        /// </summary>
        private List<string> Fields;
        /// <summary>
        /// Write-only: each assignment runs BuildTemplate, which appends views to the existing
        /// children.
        /// </summary>
        public string TemplateName
        {
            set { BuildTemplate(value); }
        }
        /// <summary>
        /// Rows from the SQL request in LoadDatas, also copied to Field.Datas.
        /// </summary>
        public List<Dictionary<string, string>> Datas { get; set; }
        /// <summary>
        /// Builds nothing; only the settings constructor starts Init.
        /// </summary>
        public Template() { }
        public Template(FieldSettings fs) : base(fs)
        {
            // Init is not awaited, so construction returns while views may still be loading;
            // Field.IsReady shows when building has finished.
            Init();
        }

        private async Task Init()
        {
            try
            {
                // Set back to true on both the success and the exception path.
                Field.IsReady = false;


                switch (Field.Mode)
                {
                    case "360AndBim":
                        BimAnd360();
                        break;

                    case "Single":
                        var view = Field.XamlView(this.ParentContentPageData());
                        if (view != null) Children.Add(view);
                        break;

                    default:
                        // With no SQL script, the views come from the enclosing content page's
                        // data.
                        if (Field.SqlScript.IsNull())
                        {
                            var contentPage = this.ParentIContentPage();
                            if (contentPage != null)
                            {

                                // An empty Datas list means a single record page, so its Data
                                // drives one view; otherwise each row gets its own view.
                                if (contentPage.Datas.Count == 0)
                                {
                                    var view2 = Field.XamlView(contentPage.Data);
                                    if (view2 != null) Children.Add(view2);
                                }
                                else
                                {
                                    foreach (var d in contentPage.Datas)
                                    {
                                        var view2 = Field.XamlView(d);
                                        if (view2 != null) Children.Add(view2);
                                    }
                                }
                            }
                            else
                            {
                                // Outside a content page the template is built with no data.
                                var view2 = Field.XamlView(null);
                                if (view2 != null) Children.Add(view2);
                            }
                        }
                        else
                        {
                            await LoadDatas();
                        }
                        break;
                }

                if (this.ParentContentPage()?.Content is Layout layout)
                {
                    layout.ResolveLayoutChanges();
                }

                Field.IsReady = true;
                // Ready triggers run only on success; the catch block sets IsReady without firing
                // them.
                Field.Triggers.RunTriggersAsync(TriggerType.Ready);
            }
            catch (Exception ex)
            {
                ex.WriteError();
                Field.IsReady = true;
            }
        }

        private async Task LoadDatas()
        {
            try
            {
                // The node is looked up by Field.Field first and Field.Mode second; only an
                // Orientation of "Horizontal" changes the layout direction.
                var node = Field.Parent.Xaml.GetNode(Field.Field)
                       ?? Field.Parent.Xaml.GetNode(Field.Mode);

                if (node != null)
                {
                    var orientationAttr = node.Attribute("Orientation");
                    if (orientationAttr != null && orientationAttr.Value == "Horizontal")
                    {
                        Orientation = StackOrientation.Horizontal;
                    }
                }

                var page_setting = Field.PageSetting.Data;
                // The cache entry for this exact SQL is removed before the request, so each load
                // fetches fresh rows.
                var sql = Field.SqlScript.Format(page_setting, Field.PageID);
                ApiRequest.RemoveCache(sql);
                Datas = await A.Request.GetListAsync(sql);
                if (Datas != null)
                {
                    Field.Datas = Datas;

                    foreach (var d in Datas)
                    {
                        var view = Field.XamlView(d);
                        if (view == null) continue;
                        Children.Add(view);

                        // Rows become clickable only when NextField names a known page setting;
                        // the clicked row is passed to GetPage.
                        if (!Field.NextField.IsNull() && Field.Parent.PageSettings.ContainsKey(Field.NextField))
                        {
                            view.Clicked(() =>
                            {
                                var page = Field.Parent.PageSettings[Field.NextField].GetPage(d);
                                // A cached page is initialised again before it is pushed.
                                if (page.IsCache) page.Init();
                                Navigation.PushAsync((Page)page);
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { ex.WriteError(); }
        }
        private void BimAnd360()
        {

            Fields = new List<string>(Field.Field.Split(','));
            string Xaml = A.Request.GetXaml("360AndBim");
            this.LoadFromXaml(Xaml);
            var Btn360 = this.FindByName<Button>("Btn360");
            var BtnBim = this.FindByName<Button>("BtnBim");
            Btn360.Clicked += (object s, EventArgs e) =>
            {
                var Value = Field.Parent.PageSetting.Data.Get(Fields[0]);
                // Blank or missing values are ignored.
                if (string.IsNullOrWhiteSpace(Value)) return;
                MessageBox.Show("測試360:" + Value);
            };
            BtnBim.Clicked += (object s, EventArgs e) =>
            {
                var Value = Field.Parent.PageSetting.Data.Get(Fields[1]);
                if (string.IsNullOrWhiteSpace(Value)) return;
                MessageBox.Show("測試Bim:" + Value);
            };
        }
        private void SetValues()
        {

        }

        /// <summary>
        /// Looks for the template under the current page's PageID element before the root, and uses
        /// its first child node as the template. Exceptions are caught here and written out.
        /// </summary>
        public async void BuildTemplate(string name)
        {
            try
            {
                var cp = Common.PageInfo.CurrentPage2;
                if (cp == null) return;

                XamlSettings xaml = Common.CurrentPro.Xaml;
                var root = xaml.Root;

                var xe = root.Element(cp.PageID)?.Element(name) ?? root.Element(name);
                if (xe == null || !xe.HasElements) return;

                var Xaml = xe.FirstNode.ToString();

                var list = cp.Datas;

                // A page without a row list is treated as one row holding its Data.
                if (list.IsNull()) list = new List<Dictionary<string, string>>() { cp.Data };
                foreach (var d in list)
                {
                    var html = "";

                    // html is assigned inside the task and read only after the await.
                    await Common.TaskRun(() => { html = Xaml.Format(d, cp.PageID); });
                    var view = xaml.XamlView(html);

                    if (view != null) Children.Add(view);
                }
            }
            catch (Exception ex) { ex.WriteError(); }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Detaching from a parent skips binding setup.
            if (this.Parent == null) return;
            InitBinging();
        }

        private async Task InitBinging()
        {
            // A BindingContext assigned within the one-second wait is kept.
            await Task.Delay(1000);
            if (BindingContext == null)
            {
                var data = this.ParentContentPageData();
                if (!data.IsNull())
                    BindingContext = new IModel() { Data = data.MakeUpLevel() };
            }
        }
    }
}
