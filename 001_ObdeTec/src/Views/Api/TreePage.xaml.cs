/*
 * Queries the API rows for the page's ID and shows them as a Syncfusion tree, grouping the rows
 * level by level along a chain of field settings. Construction binds TreePageModel and calls Init,
 * which loads the XAML, wires the query panel, settles the page ID and runs Query. Query stores
 * the response in Pro.ApiDatas and passes the rows to TreePageModel.List, which builds nested
 * TreeViewItemModel nodes. Clicking a leaf opens one record, and clicking a group count opens all
 * of that group's rows. Opening a record or creating one pushes another page and registers an
 * AfterSave handler that refreshes CurrentData or reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using Syncfusion.XForms.TreeView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Api
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TreePage : IContentPage, IListPage
    {
        public ITabButton Tab { get; set; }
        /// <summary>
        /// Created at field initialisation so the constructor can set Parent and NewCommand before
        /// the model becomes the BindingContext.
        /// </summary>
        TreePageModel Model = new TreePageModel();

        public TreePage(ProgramSettings pro, string pageid="Tree")
        {
            InitializeComponent();
            Common.PageInfo.CurrentPage = this;
            Common.PageInfo.ListPage = this;
            Pro = pro;
            PageID = pageid;

            // List's click commands call back into Parent.OpenPage, so Parent must be set before
            // any Query builds items.
            Model.Parent = this;
            Model.NewCommand = new Command(BtnNew_Click);
            BindingContext = Model;
            Init();
        }

        public override void Init()
        {
            try
            {
                base.Init();
                LoadXaml();
                // The query-panel callback ignores its argument and reruns Query without filter
                // data; the returned task is not awaited.
                QueryPage.SetQuery(this, qp =>
                {
                    Query();
                }, Content.FindView("TopLayout") as Layout<View>);
                // Only the default "Tree" ID falls back to the "List" settings, and only when no
                // "Tree" page settings exist.
                if (PageID == "Tree" && !Pro.PageSettings.ContainsKey(PageID))
                {
                    SetPageID("List");
                }
                // BtnNew_Click returns early without a Head page setting, so the New button is
                // hidden in that case.
                if (!Pro.PageSettings.ContainsKey("Head"))
                {
                    Model.IsNewVisible = false;
                }
                IsOnReady();
                // Tab has no initializer, so during the constructor's call it is still null and
                // the query runs; a later Init on a page with Tab set skips it.
                if (Tab == null)
                {
                    Query();
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        void BtnNew_Click()
        {
            // Clears both the selection and the page-setting data so the Head page opens as a new
            // record with an empty dictionary.
            Pro.PageSetting.Data = CurrentData = null;
            PageSettings ps = Pro.GetPageSetting(PageIDType.Head);
            if (ps == null) { return; }
            Pro.GroupDatas.Clear();
            ps.State = DataState.New;
            Navigation.PushAsync(ps.GetPage(new Dictionary<string, string>()));
            // A new AfterSave handler is added on each click; after a save, NewEvent selects the
            // first saved row and reloads.
            Pro.Event.AddEvent(EventType.AfterSave, NewEvent);
        }
        void NewEvent(ApiDatas r)
        {
            List<Dictionary<string, string>> datas = r.Datas;
            // A save that returns no rows leaves the selection and the list unchanged.
            if (datas == null || datas.Count == 0) { return; }
            CurrentData = datas[0];
            RefreshData(datas[0]);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
            Pro?.Clear(true);
        }

        public async Task Query(Dictionary<string, string> queryData = null)
        {
            try
            {
                // The progress indicator is keyed "Query" and is closed on both the success path
                // and the catch path.
                MessageBox.OpenProgress(null, "Query");
                Pro.ApiDatas = await A.Request.QueryDatasAsync(Pro, PageID, queryData);
                Datas = Pro.ApiDatas.Datas;
                // Error details are shown only in debug builds; a failed request still continues
                // with whatever Datas the response holds.
                if (WelretraCommon.Essentials.Common.IsDebug && !Pro.ApiDatas.IsSuccess)
                {
                    MessageBox.Show(Pro.ApiDatas.ErrorDetail);
                }

                var fs = Pro.Fields.Get2(PageID);
                if (fs != null)
                {
                    // A single field setting becomes the root level of the tree; deeper levels
                    // come from its NextFieldSettings chain inside List.
                    FieldSettings f = fs.Values.One();
                    Model.List(f, Datas);
                }
                Pro.Event.RunEvent(EventType.AfterQuery);
                MessageBox.CloseProgress("Query");
            }
            catch (Exception ex)
            {
                MessageBox.CloseProgress("Query");
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// ds must hold at least one row, because ds[0] becomes the current record while the next
        /// page receives the whole group.
        /// </summary>
        public void OpenPage(List<Dictionary<string, string>> ds)
        {
            PageSettings next = Pro.PageSetting.NextPage;
            if (next == null) { return; }
            Pro.GroupDatas.Clear();
            Pro.PageSetting.Data = CurrentData = ds[0];
            next.State = DataState.Edit;
            Navigation.PushAsync(next.GetPage(ds, true));
            // The handler discards the saved data and re-reads CurrentData through
            // Refresh_Current.
            Pro.Event.AddEvent(EventType.AfterSave, (ApiDatas d) =>
            {
                Refresh_Current();
            });
        }

        public void OpenPage(Dictionary<string, string> d)
        {
            PageSettings next = Pro.PageSetting.NextPage;
            if (next == null) { return; }
            Pro.GroupDatas.Clear();
            Pro.PageSetting.Data = CurrentData = d;
            next.State = DataState.Edit;
            Navigation.PushAsync(next.GetPage(d, true));
            Pro.Event.AddEvent(EventType.AfterSave, Refresh_Current);
        }

        /// <summary>
        /// The data argument is ignored; the whole list is re-queried and the tab's count is
        /// re-read.
        /// </summary>
        public override Task RefreshData(Dictionary<string, string> data = null)
        {
            Query();
            Tab?.ReadCount();
            return Task.CompletedTask;
        }

        void Refresh_Current()
        {
            RefreshCurrent();
        }

        /// <summary>
        /// Updates the record in place instead of re-querying: each key returned by GetData is
        /// copied into both the page setting's Data and this page's Data. A null result changes
        /// nothing, and a missing PageID entry in PageSettings throws.
        /// </summary>
        public override async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            if (data == null)
            {
                data = CurrentData;
            }
            var d = await A.Request.GetData(Pro, data, PageID, true);
            if (d == null) { return; }
            PageSettings current = Pro.PageSettings[PageID];
            foreach (string k in d.Keys)
            {
                current.Data[k] = d[k];
                Data[k] = d[k];
            }
        }

        void LoadXaml()
        {
            // The page layout comes from Common.CurrentPro, while the item template below comes
            // from Pro.
            var view = Common.CurrentPro?.Xaml?.GetPageXaml("TreePage2").XamlView();
            if (view != null)
            {
                Content = view;
            }

            string templateId = PageID + "ItemTemplate";
            // The view is built once only to check that the template exists; the DataTemplate
            // factory then builds a fresh view for each tree item.
            View v = Pro?.Xaml?.XamlView(templateId);
            if (v != null)
            {
                Model.TreeSource.ItemTemplate = new DataTemplate(() => { return Pro?.Xaml?.XamlView(templateId); });
            }
        }
    }


    public partial class TreePage
    {
        public class TreePageModel : IModel
        {
            public TreePage Parent;
            IEnumerable<View> _TopViews;
            public IEnumerable<View> TopViews
            {
                get { return _TopViews; }
                set { _TopViews = value; OnPropertyChanged(nameof(TopViews)); }
            }
            public Command NewCommand { get; set; }
            bool _IsNewVisible = true;
            public bool IsNewVisible
            {
                get { return _IsNewVisible; }
                set { _IsNewVisible = value; OnPropertyChanged(nameof(IsNewVisible)); }
            }

            /// <summary>
            /// Recursive: a call with Items null is the top call, creates a new collection and
            /// assigns it to TreeSource at the end. Nested calls fill a parent node's Items. For
            /// example, rows with Region A, A, B under a Region field whose next field is a Label
            /// produce nodes A (Num "2") and B (Num "1"), each with one leaf per row.
            /// </summary>
            public void List(FieldSettings Field, List<Dictionary<string, string>> Datas, ObservableCollection<TreeViewItemModel> Items = null)
            {
                // A null Field ends the recursion, so a non-Label last level still groups its rows
                // but gives the groups no children.
                if (Field == null || Datas.IsNull())
                {
                    return;
                }
                bool IsFirst = false;
                if (Items == null)
                {
                    IsFirst = true;
                    Items = new ObservableCollection<TreeViewItemModel>();
                }
                try
                {
                    FieldSettings nf = Field.NextFieldSettings;
                    if (nf != null || Field.ControlType != ControlType.Label)
                    {
                        Dictionary<string, List<Dictionary<string, string>>> dic = new Dictionary<string, List<Dictionary<string, string>>>();
                        Datas.Each(d =>
                        {
                            // Rows missing the field are grouped together under the empty-string
                            // key.
                            var v = d.Get(Field.Field) ?? string.Empty;
                            if (dic.ContainsKey(v))
                            {
                                dic[v].Add(d);
                            }
                            else
                            {
                                dic[v] = new List<Dictionary<string, string>> { d };
                            }
                        });

                        dic.Keys.Each(k =>
                        {
                            var group = dic[k];
                            // The group's first row supplies the text of the group node, and the
                            // whole group supplies its count and count command.
                            var item = AddItem(Field, group.First(), null, group);
                            Items.Add(item);
                            List(nf,group, item.Items);
                        });
                    }
                    else
                    {                        
                        // Leaf level: each row becomes its own node, and clicking it opens that
                        // single record.
                        Datas.Each(d =>
                        {
                            Items.Add(AddItem(Field, d, () =>
                            {
                                Parent.OpenPage(d);
                            }));                            
                        });
                    }
                    if (IsFirst)
                    {
                        TreeSource.Items = Items;
                    }
                }
                catch (Exception e)
                {
                    WelretraCommon.Essentials.Common.WriteError(e);
                }
            }

            TreeViewItemModel AddItem(FieldSettings Field, Dictionary<string, string> data, Action act,List<Dictionary<string, string>> group=null)
            {
                TreeViewItemModel item = new TreeViewItemModel();
                string text;
                // Without a Format the text comes from the field's own value through GetText; with
                // one, the format is applied to the whole row.
                if (Field.Format.IsNull())
                {
                    text = Field.GetText(data, data.Get(Field.Field)) ;
                } else
                {
                    text = StringFormat.Format(Field.Format, data);
                }
                // An empty Label text is replaced by a fixed placeholder so the node is never
                // blank.
                if (Field.ControlType == ControlType.Label && text.IsNull())
                {
                    text = "無內容";
                }
                item.Text = text.Name(Field.DisplayField);
                // The count is the group's row count, and it stays null for leaf nodes, which get
                // no group.
                item.Num = group?.Count.ToString();
                // Colour index 0 styles the text and index 1 styles the count.
                if (Field.TryGetColor(0, out Color c))
                {
                    item.TextColor = c;
                }
                if (Field.TryGetColor(1, out Color c2))
                {
                    item.NumTextColor = c2;
                }              
                // In "OnlyText" mode the count is hidden and no count command is attached.
                if (Field.Mode == "OnlyText")
                {
                    item.IsNumVisible = false;
                }
                else 
                if (item.IsNumVisible && !group.IsNull())
                {
                    item.NumClick = new Command (() =>
                    {
                        Parent.OpenPage(group);
                    });
                }
                // Leaves run the supplied action; group nodes toggle their own expansion and read
                // item.Node only when they are clicked.
                if (act != null)
                {
                    item.ItemClick = new Command(act);
                }
                else
                {
                    item.ItemClick = new Command(() =>
                    {
                        item.Node.IsExpanded = !item.Node.IsExpanded;
                    });
                }
                return item;
            }

            public TreeViewModel TreeSource { get; set; } = new TreeViewModel();
        }
    }
}
