/*
 * Renders a list of rows from dictionaries that come from a page setting's API address, the
 * control's own Api value or CustomDatas, and can navigate, select rows and run actions. Data
 * usually enters through BindingData, which calls CreateDatas to fetch and parse rows, then
 * applies Formats and per-row commands and adds ListLayoutItemModel entries to Items. Items is the
 * bindable layout's source, so each added entry produces a child view that OnChildAdded stripes,
 * wires for taps and links back to its model. Selection state lives in each model and is mirrored
 * into SelectedDatas and the Sum, SelectedCount and SetDatas actions. Init, QueryForm, Refresh and
 * RefreshCurrent rebuild all rows or replace one.
 */
using ObdeTec.Models;
using ObdeTec.Views;
using ObdeTec.Views.Api;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.A;

namespace ObdeTec.Controls
{
    public class ListLayout : StackLayoutBase, IControl, IDataList, IDatas, IControlMap, IApiSetting
    {
        /// <summary>
        /// The change handler forwards the new bound value to the Value property through
        /// SetProperty, so a bound value reaches Value without a manual copy.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(ListLayout), default(string),
                BindingMode.OneWay,
                null,
                (b, o, n) =>
                {
                    if (o != n)
                    {
                        b.SetProperty(nameof(Value), n);
                    }
                });

        /// <summary>
        /// An ApiBuilder object is stored as ApiBuilder; any other object is stored as its string
        /// form in Api. Either way the list reloads at once, and BindingData is started without
        /// being awaited.
        /// </summary>
        public static readonly BindableProperty ApiProperty = BindableProperty.Create(nameof(Api), typeof(object), typeof(ListLayout), default(object),
                  BindingMode.OneWay,
                  null,
                  (b, o, n) =>
                  {
                      if (b is ListLayout list && o != n)
                      {
                          if (n is ApiBuilder apiBuilder)
                          {
                              list.ApiBuilder = apiBuilder;
                          }
                          else
                          {
                              list.Api = n?.ToString();
                          }
                          list.BindingData();
                      }
                  });

        public Action<Dictionary<string, string>> OnClicked;
        /// <summary>
        /// Set to true by Init after the first rows have been added.
        /// </summary>
        public bool IsInited = false;

        private PageSettings _PageSetting;

        public List<Dictionary<string, string>> Datas { get; set; }
        /// <summary>
        /// Set at the start of BindingData, so that OnParentSet does not load a second time when
        /// the control is reparented after data was bound.
        /// </summary>
        private bool IsLoadDataed = false;
        public string PageID { get; set; }
        public string NextPageID { get; set; }
        public string NavigationData { get; set; }
        public ListLayoutItemModel CurrentItem { get; set; }
        public string CustomDatas { get; set; }
        public List<Dictionary<string, string>> SelectedDatas { get; set; } = new List<Dictionary<string, string>>();
        public Color SelectedColor { get; set; }
        public List<CustomCommand> Commands { get; } = new List<CustomCommand>();
        public Color SpaceColor { get; set; } = GlobalStyle.SpaceColor;
        public bool IsSpaceColor { get; set; } = true;
        public bool IsPost { get; set; } = false;
        public bool IsBlendPageData { get; set; } = true;
        public bool IsDefaultSelected { get; set; } = false;

        public MyDictionarys Propertys { get; set; } = new MyDictionarys();
        /// <summary>
        /// Maps a field name to a template, with "@@" around it, that BindingData formats against
        /// each row to replace that field's value.
        /// </summary>
        private Dictionary<string, string> Formats = new Dictionary<string, string>();

        public string Format
        {
            set
            {
                if (value.IsNull()) return;

                // Each comma-separated entry is either "field#rest" or "field:template". For
                // "price#0.00" there is no colon, so the field is "price" and Formats["price"]
                // becomes "@@price#0.00@@". For "link:a/#{id}" the colon is at index 4, so the
                // field is "link" and the stored template is "@@a/#{id}@@".
                value.Split(',').Each(f =>
                {
                    //customer:https://xxx?customer=@@#{customer}@@
                    var Index = f.IndexOf(":");
                    string FieldName;
                    if (Index == -1) FieldName = f.Split('#')[0];
                    else { FieldName = f.Substring(0, Index); f = f.Substring(Index + 1); }
                    Formats[FieldName] = "@@" + f + "@@";
                });
            }
        }

        public FieldSettings Field { get; set; }

        public void SetBindingValue(string field = null) => AppExtend.SetBindingValue(this, ValueProperty, field);
        public string Value { get; set; }
        public bool IsSelectorMode { get; set; } = false;
        public bool IsPro { get; set; }

        public bool IsQueryParams { get; set; } = false;

        /// <summary>
        /// Only a true value does anything: it subscribes to "ReturnToPage", and each message
        /// reloads the list. The reload goes through BindingData when a page setting exists, and
        /// through the page's query form otherwise.
        /// </summary>
        public bool IsReturnRefresh
        {
            set
            {
                if (value)
                {
                    MyMessagingCenter.Subscribe(this, "ReturnToPage", (MessagingCenterModel ca) =>
                    {
                        if (PageSetting != null)
                        {
                            BindingData();
                        }
                        else
                        {
                            QueryForm();
                        }
                    });
                }
            }
        }

        public PageSettings PageSetting
        {
            get { return _PageSetting; }
            // Setting a page setting also installs its item template and binds Items as the
            // layout's items source. Because of this, the constructors that take a page setting
            // are enough to make rows render.
            set
            {
                _PageSetting = value;
                AppExtend.SetItemTemplate(this, value);
                AppExtend.SetItemsSource(this, Items);
            }
        }

        public DataTemplate NullDataTemplate { get; set; }

        public int Count { get => Items.Count; }

        public event EventHandler OnBingDatased;

        /// <summary>
        /// Only this constructor forwards properties added to Propertys onto the control through
        /// SetProperty.
        /// </summary>
        public ListLayout() { this.Propertys.OnItemAdded += (s, e) => { this.SetProperty(e.Value.Field, e.Value.Value); }; }

        public ListLayout(FieldSettings fs)
        {
            Field = fs;
            PageID = fs.NextField;
            // PageID comes from the field's NextField, and the page setting is looked up among the
            // parent's page settings by that id.
            PageSetting = fs.Parent?.PageSettings.Get2(PageID);
        }

        public ListLayout(PageSettings p)
        {
            PageID = p.PageID;
            PageSetting = p;
        }

        /// <summary>
        /// Used only when a page setting exists. With no datas passed and a non-empty ApiUrl, the
        /// URL is formatted with the parent page's data and split into a path and query parameters.
        /// Sorting is added, and the rows are fetched with GetListAsync. Any exception is logged
        /// and leaves the list as it was after Clear.
        /// </summary>
        public virtual async Task Init(List<Dictionary<string, string>> datas = null)
        {
            try
            {
                if (PageSetting != null)
                {
                    Clear();
                    if (datas == null && !PageSetting.ApiUrl.IsNull())
                    {
                        var url = StringFormat.Format(PageSetting.ApiUrl.SignParse(), AppExtend.ParentContentPageData(this));
                        var ps = url.Split('?')[0];
                        Dictionary<string, string> ds = url.GetUrlDictionary();
                        // For a field-owned list calling an endpoint whose path ends in "getall"
                        // (in any case), a missing size parameter is set to 999. For
                        // "x/GetAll?page=1" the request becomes page=1 and size=999.
                        if (Field != null && ps.ToLower().EndsWith("getall") && !ds.ContainsKey("size")) ds["size"] = "999";
                        Request.AddSorting(ds, PageSetting.Fields.Values);
                        datas = await Request.GetListAsync(ps, ds);
                    }

                    this.Datas = datas;
                    AddItems(datas);
                    this.IsInited = true;
                    this.ResolveLayoutChanges();
                    Field?.Triggers?.RunTriggersAsync(TriggerType.Ready);
                    // On an EditApiPage, the scroll containers are re-laid out three seconds
                    // later, after the new rows have been measured.
                    if (Common.PageInfo.CurrentPage is EditApiPage page)
                    {
                        await Task.Delay(3000);
                        (page.Content.FindByName("ScrollContent") as StackLayout)?.ResolveLayoutChanges();
                        ((page.Content.FindByName("Scroll") as ScrollView))?.ResolveLayoutChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        public void Clear()
        {
            // Resets views, selection and models together. ChildIndex goes back to 0 so that
            // striping restarts at the first row.
            Children.Clear();
            SelectedDatas.Clear();
            Items.Clear();
            ChildIndex = 0;
            // DatasCount and SetDatas actions receive an empty list, so that any counts or data
            // they display reset along with the rows.
            Actions.Where(a => a.Mode == ActionMode.DatasCount || a.Mode == ActionMode.SetDatas).Each(a => { a.ActionView = this; a.RunAction(new List<Dictionary<string, string>>()); });
        }

        /// <summary>
        /// A negative index appends; otherwise the model is inserted at that position.
        /// RefreshCurrent relies on this to put a reloaded row back where it was.
        /// </summary>
        public virtual ListLayoutItemModel AddItem(Dictionary<string, string> data, int index = -1)
        {
            ListLayoutItemModel listLayoutItem = new ListLayoutItemModel { Parent = this, Data = data };
            if (index < 0) Items.Add(listLayoutItem);
            else Items.Insert(index, listLayoutItem);
            this.ResolveLayoutChanges();
            return listLayoutItem;
        }

        /// <summary>
        /// Unlike BindingData, this adds the rows unchanged, without Formats or per-row commands.
        /// OnBingDatased fires once, after every row is in Items.
        /// </summary>
        public virtual void AddItems(List<Dictionary<string, string>> datas)
        {
            datas.Each(d =>
            {
                Items.Add(new ListLayoutItemModel
                {
                    Parent = this,
                    Data = d,
                });
            });
            OnBingDatased?.Invoke(this, null);
        }

        private Dictionary<string, string> _QueryData;

        /// <summary>
        /// If CreateDatas returns false, the list is left untouched. In the base class CreateDatas
        /// returns true in every branch, so only an override can stop the rebuild there.
        /// </summary>
        public virtual async Task BindingData(Dictionary<string, string> qd = null)
        {
            IsLoadDataed = true;
            if (!await CreateDatas(qd)) return;
            _QueryData = qd;

            this.Clear();
            // With no rows, the list stays empty after Clear and shows NullDataTemplate's content
            // instead, if it has one. DatasCount actions are not run on this path.
            if (Datas.IsNull())
            {
                if (NullDataTemplate != null)
                {
                    if (NullDataTemplate.CreateContent() is View view)
                    {
                        this.Content = view;
                    }
                }
                return;
            }
            Datas.Each(d =>
            {
                // Each row is copied first, so formatted values go into the bound row only. Every
                // format reads the unformatted source row d.
                var datas = new Dictionary<string, string>(d);
                foreach (var key in Formats.Keys)
                {
                    datas[key] = StringFormat.Format(Formats[key], d);
                }
                var cs = new Dictionary<string, Command>();
                // Every command object is shared across rows, so each row gets its own command
                // that sets the row's data on the shared command before running it.
                this.Commands.Each(c =>
                {
                    c.Parent = this;
                    c.Data = datas;
                    cs[c.Name] = new Command(p => { c.Parent = this; c.Data = datas; c.Command.Execute(p); });
                });
                this.Items.Add(new ListLayoutItemModel
                {
                    Parent = this,
                    Data = datas,
                    Command = cs
                });
            });
            // Items is assigned as the source only when another collection is bound, so rebinding
            // the same collection does not recreate the views.
            if (BindableLayout.GetItemsSource(this) != Items) BindableLayout.SetItemsSource(this, Items);

            this.ResolveLayoutChanges();
            // DatasCount actions receive the full unformatted Datas list after the rows exist.
            Actions.Where(a => a.Mode == ActionMode.DatasCount).Each(a => { a.ActionView = this; a.RunAction(Datas); });
        }

        private int ChildIndex = 0;

        /// <summary>
        /// Runs for every child the layout adds. For item views, it links the view and its index
        /// back to the model that is their binding context.
        /// </summary>
        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);

            if (child is View v)
            {
                var im = v.BindingContext as ListLayoutItemModel;
                if (im != null)
                {
                    im.Content = v;
                    im.Index = ChildIndex;
                    // Striping by position: children 0, 2 and 4 get SpaceColor and children 1 and
                    // 3 get white. With IsSpaceColor off, every row is white.
                    if (IsSpaceColor)
                        im.SetProperty(nameof(ListLayoutItemModel.BackgroundColor), ChildIndex % 2 == 0 ? SpaceColor : Color.White);
                    else
                        im.SetProperty(nameof(ListLayoutItemModel.BackgroundColor), Color.White);
                    // Reassigning true runs OnSelected. That replaces the stripe color just set
                    // with SelectedColor and runs the selection actions for a row created already
                    // selected.
                    if (im.IsSelected) im.IsSelected = true;
                }

                // In selector mode, a tap recognizer bound to the model's Click command is added,
                // unless the view already has one of its own.
                if (IsSelectorMode)
                {
                    bool isClick = false;
                    foreach (var gr in v.GestureRecognizers)
                    {
                        if (gr is TapGestureRecognizer)
                        {
                            isClick = true;
                            break;
                        }
                    }
                    if (!isClick)
                    {
                        var tgr = new TapGestureRecognizer();
                        tgr.SetBinding(TapGestureRecognizer.CommandProperty, "Click");
                        v.GestureRecognizers.Add(tgr);
                    }
                }
                else if (im != null && !NextPageID.IsNull() && !(v.GestureRecognizers.One() is TapGestureRecognizer))
                {
                    v.Clicked(() => NavigationAction(im.Data));
                }
            }
            // Incremented for every added child, including non-View elements, so the stripe index
            // counts all children.
            ChildIndex++;
        }

        /// <summary>
        /// The target page comes from the page setting's NextPage or, failing that, from NextPageID
        /// in the current project's settings. When NavigationData is "BlendPageData", non-empty
        /// values from the parent page data overwrite the row's values before navigation.
        /// </summary>
        public virtual void NavigationAction(Dictionary<string, string> d)
        {
            PageSettings PageSetting = this.PageSetting?.NextPage ?? Common.CurrentPro.PageSettings.Get2(NextPageID);
            var Data = d;
            if (NavigationData == "BlendPageData") Data = Data.Blend(AppExtend.ParentContentPageData(this), BlendMode.OverwriteNotEmpty);
            if (PageSetting != null)
            {
                Navigation.PushAsync(PageSetting.GetPage(Data));
            }
            else
            {
                // With no page setting, a root XAML element named NextPageID, or the page
                // setting's NextPageID, is opened as a SimpleTemplatePage. If no such element
                // exists, the method returns without running click triggers.
                var element = this.PageSetting?.Parent?.Xaml?.Root?.Element(XName.Get(NextPageID ?? this.PageSetting?.NextPageID));
                if (element != null)
                {
                    Navigation.PushAsync(new SimpleTemplatePage(this.PageSetting.Parent, NextPageID ?? this.PageSetting?.NextPageID, Data));
                }
                else return;
            }
            // Click triggers default to the page setting's trigger and receive the original row,
            // not the blended one.
            if (MyTriggers.IsNull()) MyTriggers = this.PageSetting?.Trigger;
            MyTriggers?.RunTriggersAsync(TriggerType.Click, d);
        }

        /// <summary>
        /// Detaching from a parent does nothing. In project mode with no Api, the current project's
        /// ApiUrl becomes the source and data loads at once.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();

            if (this.Parent == null) return;

            if (IsPro && this.GetApi().IsNull())
            {
                Api = Common.CurrentPro?.PageSetting?.ApiUrl.SignParse();
                BindingData();
                return;
            }

            // When there is no page setting, the list loads itself only if template binding did
            // not already build the views and no load has happened yet.
            if (PageSetting == null && !BindingTemplate() && !IsLoadDataed) BindingData();
        }

        /// <summary>
        /// Fills Datas from the API when the control has one, otherwise from CustomDatas. When
        /// neither is set, Datas keeps its previous value.
        /// </summary>
        protected virtual async Task<bool> CreateDatas(Dictionary<string, string> qd = null)
        {
            var Api = this.GetApi();
            if (!Api.IsNull())
            {
                // Without explicit query data, IsQueryParams takes the current project's "Query"
                // form values; otherwise the parent page's data is used. The result fills the
                // placeholders in the API address.
                if (qd == null) qd = IsQueryParams ? Common.CurrentPro?.GetFormDatas("Query") : AppExtend.ParentContentPageData(this);
                Api = StringFormat.Format(Api.SignParse(), qd);

                if (Field != null && Request.IsPaging(Api)) Api = Api.AddUrlParam("size", "999");
                // Parameters already present in the formatted URL overwrite same-named entries in
                // the query data, and the merged set is kept as the last query.
                qd = qd.Blend(Api.GetUrlDictionary(), BlendMode.OverwriteExisting);
                _QueryData = qd;
                // A POST sends the merged parameters to the path without its query string. A GET
                // uses the full formatted URL.
                var text = IsPost ? await Request.PostAsync<string>(Api.Split('?')[0], qd) : await Request.GetAsync(Api);
                Datas = ApiDatas.Parse(text).Datas.MakeUpLevel();
            }
            else if (!CustomDatas.IsNull())
            {
                Datas = CustomDatas.ConvertList();
            }
            return true;
        }

        /// <summary>
        /// Builds one view per ItemsSource entry from ItemTemplate and returns true. It returns
        /// false when either is missing, so that OnParentSet falls back to loading data.
        /// </summary>
        protected virtual bool BindingTemplate()
        {
            if (ItemTemplate != null && ItemsSource != null)
            {
                Children.Clear();
                foreach (var item in ItemsSource)
                {
                    if (ItemTemplate.CreateContent() is View v)
                    {
                        v.BindingContext = item;
                        this.Children.Add(v);
                    }
                }
                this.ResolveLayoutChanges();
                return true;
            }
            return false;
        }

        protected override void OnItemsSourcePropertyChanged(object newValue)
        {
            BindingTemplate();
        }

        /// <summary>
        /// Reads the page's IForm data and starts the overload without awaiting it. If reading the
        /// form throws, the "QueryForm" progress indicator is closed here, because the overload
        /// never opened it.
        /// </summary>
        public void QueryForm()
        {
            try
            {
                var form = AppExtend.FindView<IForm>(this.ParentContentPage());
                if (form != null)
                {
                    var queryData = form.GetFormData();
                    QueryForm(queryData);
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                MessageBox.CloseProgress("QueryForm");
            }
        }

        public async Task QueryForm(Dictionary<string, string> queryData)
        {
            try
            {
                // KeepExisting blending means that form values win, and parent page data only
                // fills keys the form does not supply.
                if (IsBlendPageData)
                    queryData = queryData.Blend(this.ParentIContentPage()?.Data, BlendMode.KeepExisting);
                MessageBox.OpenProgress(null, "QueryForm");
                this.Clear();
                await BindingData(queryData);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                // Closing in finally pairs with the open above, so the progress indicator goes
                // away whether loading succeeded or threw.
                MessageBox.CloseProgress("QueryForm");
            }
        }

        /// <summary>
        /// Reloads through Init first, then rebinds with the last query data, so a refresh repeats
        /// the previous filter. Both steps run inside the try, so exceptions are logged rather than
        /// escaping this async void method.
        /// </summary>
        public async void Refresh()
        {
            try
            {
                await Init();
                await BindingData(_QueryData);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Replaces only CurrentItem, the row last tapped through its Click command. When no data
        /// is given, the row is fetched again by its "id" value from the page setting's ApiUrl.
        /// </summary>
        public async Task RefreshCurrent(Dictionary<string, string> data = null)
        {
            try
            {
                if (CurrentItem == null) return;
                if (data.IsNull()) data = await Request.GetDataByIdAsync(PageSetting?.ApiUrl, CurrentItem.Data.Get("id"));
                if (!data.IsNull())
                {
                    // The index is taken before removal, so that AddItem inserts the new row at
                    // the old position. The replacement then becomes CurrentItem.
                    int index = Items.IndexOf(CurrentItem);
                    Items.Remove(CurrentItem);
                    CurrentItem = AddItem(data, index);
                }
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Waits up to 30 one-second intervals while Items.IsNull() holds. An explicit value sets
        /// every row; without one, selection toggles.
        /// </summary>
        public virtual async void AllSelect(bool? value = null)
        {
            int countDelay = 0;
            while (Items.IsNull() && countDelay++ < 30) { await Task.Delay(1000); }

            if (value != null)
            {
                Items.Each(i => i.IsSelected = value.Value);
            }
            else
            {
                int count = 0;
                Items.Each(i =>
                {
                    if (i.IsSelected) count++;
                });
                // For example, with 5 rows of which 3 are selected, all rows become selected; with
                // all 5 selected, all are cleared.
                if (count == this.Items.Count)
                    Items.Each(i => i.IsSelected = false);
                else
                    Items.Each(i => i.IsSelected = true);
            }
        }

        public virtual void DeleteSelected()
        {
            Items.Each(i => { if (i.IsSelected) Items.Remove(i); });
        }

        public Task ChangeBy() => Task.CompletedTask;

        public void SetChangeBy(bool enable = true)
        {
        }

        public virtual void SetEnabled(bool isEnabled) => this.IsEnabled = isEnabled;

        /// <summary>
        /// The interface property reads and writes the view's own IsEnabled.
        /// </summary>
        bool IControl.IsEnabled
        {
            get { return this.IsEnabled; }
            set { this.IsEnabled = value; }
        }

        public ControlMapList Maps { get; } = new ControlMapList();

        public ApiBuilder ApiBuilder { get; set; }
        public string Api { get; set; }

        /// <summary>
        /// Bound as the layout's items source, so adding or removing a model adds or removes its
        /// child view through the bindable layout.
        /// </summary>
        public ObservableCollection<ListLayoutItemModel> Items = new ObservableCollection<ListLayoutItemModel>();

        /// <summary>
        /// Binding context for one row. It holds the row data, its view and index, its per-row
        /// commands and the selection state that OnSelected mirrors into the parent.
        /// </summary>
        public class ListLayoutItemModel : IModel
        {
            private ListLayout _Parent;
            public ListLayout Parent
            {
                get { return _Parent; }
                set
                {
                    _Parent = value;
                    // The backing field is written directly so that attaching a parent does not
                    // fire OnSelected or the parent's selection actions; a row created while
                    // IsDefaultSelected is true is marked selected here and registered in
                    // SelectedDatas when its view is added.
                    _IsSelected = Parent.IsDefaultSelected;
                    BindClick();
                }
            }
            public int Index;
            public View Content;
            /// <summary>
            /// Shows the arrow when the parent has a click handler or its page setting names a next
            /// page.
            /// </summary>
            public bool IsRightIconVisible => Parent?.OnClicked != null || Parent?.PageSetting?.NextPageID.IsNull() == false;
            public Command Click { get; set; }
            public Dictionary<string, Command> Command { get; set; }

            public Color BackgroundColor { get; set; } = Color.White;

            /// <summary>
            /// Selected rows take SelectedColor and join SelectedDatas; Contains prevents
            /// duplicates. Deselected rows return to SpaceColor at even indexes and to
            /// Color.Default otherwise.
            /// </summary>
            private void OnSelected()
            {
                if (IsSelected)
                {
                    BackgroundColor = Parent.SelectedColor;
                    if (!Parent.SelectedDatas.Contains(Data)) Parent.SelectedDatas.Add(Data);
                }
                else
                {
                    BackgroundColor = Index % 2 == 0 ? Parent.SpaceColor : Color.Default;
                    Parent.SelectedDatas.Remove(Data);
                }
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(BackgroundColor));
                if (Parent != null)
                {
                    // Sum, SelectedCount and SetDatas actions, and the control maps, receive a
                    // list rebuilt from Items in display order, not SelectedDatas.
                    var actions = Parent?.Actions.Where(a => a.Mode == ActionMode.Sum || a.Mode == ActionMode.SelectedCount || a.Mode == ActionMode.SetDatas);
                    if (actions.Count() > 0)
                    {
                        var selected = new List<Dictionary<string, string>>();
                        foreach (var i in Parent.Items)
                        {
                            if (i.IsSelected) selected.Add(i.Data);
                        }
                        actions.Each(a => { a.ActionView = Parent; a.RunAction(selected); });
                        Parent.Maps.SetMapValue(Parent, null, selected);
                    }
                }
            }
            public bool IsSelected
            {
                get { return _IsSelected; }
                set { _IsSelected = value; OnSelected(); }
            }

            /// <summary>
            /// Runs when Parent is assigned, so the chosen behaviour depends on the parent's
            /// settings at that moment. A later change to IsSelectorMode does not affect rows that
            /// already exist.
            /// </summary>
            private void BindClick()
            {
                if (Parent?.IsSelectorMode == true) Click = new Command(() =>
                {
                    // In selector mode, a NextPageID turns the tap into navigation; without one,
                    // the tap toggles selection.
                    if (Parent?.NextPageID.IsNull() == false)
                    {
                        var PageSetting = Common.CurrentPro?.PageSettings.Get(Parent.NextPageID);
                        if (PageSetting != null) Parent.Navigation.PushAsync(PageSetting.GetPage(Data));
                    }
                    else
                    {
                        IsSelected = !IsSelected;
                        OnSelected();
                    }
                });
                else if (Parent?.PageSetting?.NextPageID.IsNull() == false) Click = new Command(() =>
                {
                    // When the tap happens away from the list page and the list belongs to a
                    // field, the current page is recorded as the field owner's return page.
                    var pageInfo = Common.PageInfo;
                    if (pageInfo.CurrentPage != pageInfo.ListPage)
                        if (Parent.Field != null)
                            Parent.Field.Parent.ReturnPage = pageInfo.CurrentPage;

                    // A parent OnClicked handler replaces navigation. In both cases this row
                    // becomes CurrentItem, so RefreshCurrent can reload it later.
                    if (Parent.OnClicked != null)
                    {
                        Parent.OnClicked(this.Data);
                    }
                    else Parent.NavigationAction(Data);
                    Parent.CurrentItem = this;
                });
            }
            private bool _IsSelected;
        }
    }
}
