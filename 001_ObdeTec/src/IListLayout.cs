/*
 * Provides an abstract list view that turns lists of string dictionaries into ListLayoutItemModel
 * rows held in one shared ListLayoutModel. Rows come either from values assigned through Data,
 * Datas or Items, or from an API load started by Api, QueryData, Refresh or attaching to a parent.
 * LoadDatas fetches the rows, can merge extra data into each row from BlendApis, then passes them
 * to BindDatas, which drops rows that repeat a Distinct key and sends the rest to AddItem. AddItem
 * builds each row and calls the abstract SetItem, so subclasses draw it. Paging is either by
 * server page index or by local slices of a large result, and the IsLoading flag makes loads run
 * one at a time.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using System.Linq;
using ObdeTec.Models;
using WelretraCommon;
using ObdeTec.Controls;
using WelretraCommon.Essentials;

namespace ObdeTec
{
    /// <summary>
    /// Subclasses supply the visual for each row through SetItem(ListLayoutItemModel); everything
    /// else, including loading, paging, selection and the empty view, is handled here against
    /// Model.Items.
    /// </summary>
    public abstract class IListLayout : IContentView, IApiSetting , ITriggerList, IDataList, IDatas, ICustomView , IDataCollation, IControlMap, IMessage, IPaging
    {
        public static readonly BindableProperty DatasProperty = Common.BindableProperty("Datas", typeof(List<Dictionary<string, string>>), typeof(IListLayout), false, null, BindingMode.TwoWay);
        /// <summary>
        /// Copies the bound value into the Api property and returns early when nothing changed. It
        /// loads at once only when IsAutoLoad is set and the view already has a Parent. An Api set
        /// before the view is attached is loaded later by OnParentSet.
        /// </summary>
        public static readonly BindableProperty ApiProperty = Xamarin.Forms.BindableProperty.Create("Api", typeof(string), typeof(IListLayout), null, BindingMode.TwoWay, null, delegate (Xamarin.Forms.BindableObject b, object o, object n)
        {
            string api = (n != null) ? n.ToString() : null;
            IListLayout iListLayout = b as IListLayout;
            if (iListLayout.Api == api)
            {
                return;
            }
            iListLayout.Api = api;
            if (!iListLayout.IsAutoLoad)
            {
                return;
            }
            if (iListLayout.Parent == null)
            {
                return;
            }
            iListLayout.LoadDatas(null, null);
        }, null, null, null);

        public static readonly BindableProperty ClickCommandProperty = Common.BindableProperty("ClickCommand", typeof(Command), typeof(IListLayout), false, null, BindingMode.TwoWay);

        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(IListLayout), false, null, BindingMode.TwoWay);

        public static readonly BindableProperty QueryDataProperty = Common.BindableProperty("QueryData", typeof(Dictionary<string, string>), typeof(IListLayout), false, null, BindingMode.TwoWay);

        /// <summary>
        /// Accepts any IEnumerable, keeps only its FieldSettings elements, and assigns the result
        /// through the Fields setter so that the setter's filtering and template building apply. It
        /// returns early when the old and new values are the same object, or when Comparison says
        /// the sequence matches the current Fields.
        /// </summary>
        public static readonly BindableProperty FieldsProperty = Xamarin.Forms.BindableProperty.Create("Fields", typeof(IEnumerable), typeof(IListLayout), null, BindingMode.TwoWay, null, delegate (Xamarin.Forms.BindableObject b, object o, object n)
        {
            if (o == n)
            {
                return;
            }
            if (n is IEnumerable enumerable)
            {
                IListLayout iListLayout = b as IListLayout;
                if (enumerable.Comparison(iListLayout.Fields))
                {
                    return;
                }
                List<FieldSettings> list = new List<FieldSettings>();
                foreach (object obj in enumerable)
                {
                    if (obj is FieldSettings item)
                    {
                        list.Add(item);
                    }
                }
                iListLayout.Fields = list;
            }
        }, null, null, null);

        public static readonly BindableProperty ItemsProperty = Common.BindableProperty("Items", typeof(ObservableCollection<ListLayoutItemModel>), typeof(IListLayout), false, null, BindingMode.TwoWay);

        public static readonly BindableProperty NextPageCommandProperty = Common.BindableProperty("NextPageCommand", typeof(Command), typeof(IListLayout), false, null, BindingMode.TwoWay);

        /// <summary>
        /// Bound OneWayToSource and set to this in OnBindingContextChanged, so a binding can expose
        /// the list control itself to its binding context.
        /// </summary>
        public static readonly BindableProperty ListLayoutProperty = Common.BindableProperty("ListLayout", typeof(IListLayout), typeof(IListLayout), false, null, BindingMode.OneWayToSource);

        public static readonly BindableProperty ItemTemplateProperty = Common.BindableProperty("ItemTemplate", typeof(DataTemplate), typeof(IListLayout), false, null, BindingMode.TwoWay);

        public static readonly BindableProperty DetailTemplateProperty = Common.BindableProperty("DetailTemplate", typeof(DataTemplate), typeof(IListLayout), false, null, BindingMode.TwoWay);

        public static readonly BindableProperty IsHideIconProperty = Common.BindableProperty("IsHideIcon", typeof(bool), typeof(IListLayout), false, null, BindingMode.TwoWay);

        /// <summary>
        /// Hook that builds or updates one row's visual. AddItem and SetItem(data, index) call it
        /// without awaiting, while BindItems awaits it row by row.
        /// </summary>
        public abstract Task SetItem(ListLayoutItemModel item);

        public IListLayout ListLayout
        {
            get
            {
                return GetValue(ListLayoutProperty) as IListLayout;
            }
            set
            {
                SetValue(ListLayoutProperty, value);
            }
        }

        public event EventHandler<IModel> ItemClicked;

        private Dictionary<string, string> _Data;

        private Dictionary<string, string> _QueryData;

        /// <summary>
        /// 字段
        /// </summary>
        public virtual List<FieldSettings> Fields
        {
            // Fields can be assigned only once with effect. A null value is ignored, and any
            // assignment made while Fields already holds entries is ignored too. The constructor's
            // empty list leaves Count at 0, so the first real assignment still goes through.
            set
            {
                if (value == null)
                {
                    return;
                }
                if (Fields?.Count > 0)
                {
                    return;
                }
                List<FieldSettings> list = value;
                // With IsFieldShowGrid set, only fields marked IsShowGrid are stored, and only
                // those fields produce extra templates below.
                if (IsFieldShowGrid)
                {
                    list = list.Where((FieldSettings f) => f.IsShowGrid).ToList();
                }
                SetValue(FieldsProperty, list);
                foreach (FieldSettings fs in list)
                {
                    // A Special field that has a default value gets an extra row template built
                    // from that value as XAML text. When the XAML yields no view, an empty Label
                    // is used instead.
                    if (fs.ControlType == ControlType.Special && !fs.OriginalDefaultValue.IsNull())
                    {
                        ItemExtraViewTemplates.Add(new DataTemplate(delegate
                        {
                            return AppExtend.XamlView(fs.OriginalDefaultValue, null, null) ?? new Label();
                        }));
                    }
                }
                if (ItemExtraViewTemplates.Count <= 0)
                {
                    return;
                }
                // Change notification is raised only when at least one extra template exists.
                OnPropertyChanged("ItemExtraViewTemplates");
                return;
            }
            get
            {
                // A new list is built on every read, so adding to or removing from the returned
                // list does not change the stored value.
                List<FieldSettings> list = new List<FieldSettings>();
                list.AddObject(GetValue(FieldsProperty));
                return list;
            }
        }

        public virtual DataTemplate ItemTemplate
        {
            get
            {
                return Model.ItemTemplate;
            }
            set
            {
                Model.ItemTemplate = value;
            }
        }

        public virtual DataTemplate LeftTemplate { get; set; }

        public virtual DataTemplate RightTemplate { get; set; }

        public virtual DataTemplate DetailTemplate { get; set; }

        public virtual DataTemplate SelectedSignTemplate { get; set; }

        public View EmptyView { get; set; }

        public virtual string Api { get; set; }

        public ApiBuilder ApiBuilder { get; set; }

        /// <summary>
        /// 多来源
        /// </summary>
        public List<ApiBuilder> BlendApis { get; set; }

        public virtual Command ClickCommand { get; set; }

        public virtual Command NextPageCommand { get; set; }

        public virtual PageSettings PageSetting { get; set; }

        /// <summary>
        /// Counts the rows in Model.Items, including rows hidden by HideItem.
        /// </summary>
        public virtual int Count
        {
            get
            {
                return Model.Items.Count;
            }
        }

        public virtual bool IsBlendPageData { get; set; }

        public virtual bool IsHideIcon { get; set; }

        public virtual bool IsCheckDuplicate { get; set; }

        public virtual bool IsSingle { get; set; }

        public virtual bool IsPaging { get; set; }

        public bool IsLocalPaging { get; set; }

        public virtual Color ItemSpaceTextColor { get; set; }

        public virtual Color TextColor { get; set; }

        /// <summary>
        /// The getter returns the last assigned dictionary, not the rows on screen. The setter
        /// appends one row for a non-null value. In IsSingle mode it first clears all rows, so the
        /// list shows only that row.
        /// </summary>
        public virtual Dictionary<string, string> Data
        {
            get
            {
                return _Data;
            }
            set
            {
                if (IsSingle)
                {
                    Clear();
                }
                _Data = value;
                if (Data != null)
                {
                    AddItem(Data);
                }
            }
        }

        /// <summary>
        /// The getter projects each current row's Data. The setter replaces every row and treats
        /// null as an empty list. For example, with IsLocalPaging set, PageSize 15 and 40
        /// dictionaries, rows 0 to 14 are added, LocalDatas keeps all 40 for NextPage, and
        /// IsEndPage becomes false. Without local paging, all rows are added and IsEndPage is left
        /// unchanged. OnLoaded fires in both cases.
        /// </summary>
        public virtual List<Dictionary<string, string>> Datas
        {
            get
            {
                return Model.Items.Select((ListLayoutItemModel m) => m.Data).ToList();
            }
            set
            {
                List<Dictionary<string, string>> list = value ?? new List<Dictionary<string, string>>();
                LocalDatas = list;
                Clear();
                PageIndex = 1;
                if (IsLocalPaging && list.Count > PageSize)
                {
                    for (int i = 0; i < PageSize; i++)
                    {
                        AddItem(list[i]);
                    }
                    IsEndPage = false;
                }
                else
                {
                    foreach (Dictionary<string, string> data in list)
                    {
                        AddItem(data);
                    }
                }
                OnLoaded?.Invoke(this, null);
            }
        }

        /// <summary>
        /// 通过api加载列表 查询条件
        /// </summary>
        public virtual Dictionary<string, string> QueryData
        {
            // Each read merges the stored query with the parent content page's data. The setter
            // ignores null, merges the new keys into the stored query with Replace mode, and
            // reloads at once.
            get
            {
                return _QueryData.Blend(AppExtend.ParentContentPageData(this));
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                _QueryData = _QueryData.Blend(value, BlendMode.Replace, true);
                LoadDatas(null, null);
            }
        }

        /// <summary>
        /// Stored on the shared Model and announced there, so the row views bound to Model pick it
        /// up.
        /// </summary>
        public virtual double Spacing
        {
            get
            {
                return Model.Spacing;
            }
            set
            {
                Model.Spacing = value;
                Model.OnPropertyChanged("Spacing");
            }
        }

        public virtual double ItemPadding { get; set; }

        public virtual bool IsSpaceColor { get; set; }

        private Navigation _ItemNavigation;

        public Navigation ItemNavigation
        {
            get
            {
                return _ItemNavigation;
            }
            // A null navigation is ignored. Setting a navigation replaces ClickCommand with a
            // command that navigates using the clicked row's Data. A command argument that is not
            // a ListLayoutItemModel does nothing.
            set
            {
                if (value == null)
                {
                    return;
                }
                _ItemNavigation = value;
                value.Parent = this;
                ClickCommand = new Command(delegate (object o)
                {
                    ListLayoutItemModel listLayoutItemModel = o as ListLayoutItemModel;
                    if (listLayoutItemModel == null)
                    {
                        return;
                    }
                    Dictionary<string, string> data = listLayoutItemModel.Data;
                    if (ItemNavigation.IsRefresh)
                    {
                        // Runs when a "Save" message arrives and acts on Model.CurrentItem as it
                        // is at that moment. Depending on ItemRefreshMode it either removes that
                        // row or refreshes it.
                        MyMessagingCenter.Subscribe(this, "Save", delegate
                        {
                            if (ItemRefreshMode == ItemRefreshMode.Remove)
                            {
                                Model.CurrentItem.Remove();
                            }
                            else
                            {
                                Model.CurrentItem.Refresh();
                            }
                        });
                    }
                    ItemNavigation.NavigationAction(this, data);
                });
            }
        }

        public ItemRefreshMode ItemRefreshMode { get; set; }

        public string Distinct { get; set; }

        public DataCollationList DataCollations { get; set; }

        public virtual ObservableCollection<ListLayoutItemModel> Items
        {
            get
            {
                return Model.Items;
            }
            set
            {
                SetItems(value);
            }
        }

        /// <summary>
        /// Ignores null and the collection already in use. Existing items are bound (Parent set,
        /// SetItem awaited) before the collection replaces Model.Items. Afterwards, items added to
        /// it are bound through CollectionChanged. For removals, NewItems is null, so BindItems
        /// only rechecks the empty view.
        /// </summary>
        public async void SetItems(ObservableCollection<ListLayoutItemModel> items)
        {
            if (items == null)
            {
                return;
            }
            if (Model.Items == items)
            {
                return;
            }
            await BindItems(items);
            Model.Items = items;
            Items.CollectionChanged += delegate (object s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                BindItems(e.NewItems);
            };
            Model.OnPropertyChanged("Items");
        }

        public bool IsFieldShowGrid { get; set; }

        private string _PageID;

        public string PageID
        {
            get
            {
                return _PageID;
            }
            set
            {
                _PageID = value;
                ProgramSettings pro = AppExtend.ParentIContentPage(this)?.Pro;
                // Looks up field settings for this page ID in the parent page's ProgramSettings
                // and assigns them to Fields. Because the Fields setter applies only once, this
                // has effect only while Fields is still empty.
                Dictionary<string, FieldSettings> fields = ((pro != null) ? pro.Fields.Get2(PageID) : null);
                if (fields?.Count > 0)
                {
                    List<FieldSettings> list = new List<FieldSettings>(fields.Values.Count);
                    list.AddRange(fields.Values);
                    Fields = list;
                }
            }
        }

        public int MaxSelect { get; set; } = -1;


        /// <summary>
        /// Attaches each row to the shared Model and awaits SetItem one row at a time. Then it
        /// shows EmptyView when the list is empty, or takes EmptyView out of whatever layout holds
        /// it when rows exist.
        /// </summary>
        public async Task BindItems(System.Collections.IEnumerable items)
        {
            if (items != null)
            {
                foreach (object obj in items)
                {
                    if (obj is ListLayoutItemModel listLayoutItemModel)
                    {
                        listLayoutItemModel.Parent = this.Model;
                        await SetItem(listLayoutItemModel);
                    }
                }
            }
            if (Items.Count == 0)
            {
                ShowEmptyView();
                return;
            }
            if (((Xamarin.Forms.Element)EmptyView)?.Parent is Layout<View> layout)
            {
                layout.Children.Remove(EmptyView);
            }
        }

        /// <summary>
        /// 是否所有选中
        /// </summary>
        public bool AllSelect
        {
            // Reading always gives false; only the setter has an effect, applying the value to
            // every row.
            get
            {
                return false;
            }
            set
            {
                foreach (ListLayoutItemModel item in Items)
                {
                    item.IsSelected = value;
                }
            }
        }

        public int PageIndex { get; set; } = 1;

        public int PageSize { get; set; } = 15;

        /// <summary>
        /// Waits for Items, checking once a second for up to 30 tries. An explicit value is applied
        /// to all rows. With no value it toggles: when every row is selected, all are deselected,
        /// otherwise all are selected. For example, 3 of 5 selected selects all 5. An empty list
        /// matches 0 == 0 and changes nothing.
        /// </summary>
        public virtual async void SelectAll(bool? value = null)
        {
            int countDelay = 0;
            while (Items.IsNull() && countDelay++ < 30)
            {
                await Task.Delay(1000);
            }
            if (value != null)
            {
                Items.Each(delegate (ListLayoutItemModel i)
                {
                    i.IsSelected = value.Value;
                });
                return;
            }
            int count = 0;
            Items.Each(delegate (ListLayoutItemModel i)
            {
                if (i.IsSelected)
                {
                    count++;
                }
            });
            if (count == Items.Count)
            {
                Items.Each(delegate (ListLayoutItemModel i)
                {
                    i.IsSelected = false;
                });
            }
            else
            {
                Items.Each(delegate (ListLayoutItemModel i)
                {
                    i.IsSelected = true;
                });
            }
        }

        public virtual void DeleteSelected()
        {
            Items.Each(delegate (ListLayoutItemModel i)
            {
                if (i.IsSelected)
                {
                    Items.Remove(i);
                }
            });
        }

        public List<Dictionary<string, string>> SelectedDatas { get => this.Model.SelectedDatas; }
        public string OnSelectedControlName { get; set; }

        public string MessageName { get; set; }
        /// <summary>
        /// Created once per list. Rows point to it as their Parent, and it points back through
        /// Layout, so row views reach the list through it.
        /// </summary>
        public virtual ListLayoutModel Model { get; } = new ListLayoutModel();

        /// <summary>
        /// Links the Model back to this list and stores an empty Fields list, which leaves the
        /// first real Fields assignment free to apply.
        /// </summary>
        public IListLayout()
        {
            Model.Layout = this;
            Fields = new List<FieldSettings>();
        }

        public virtual List<DataTemplate> ItemExtraViewTemplates { get; } = new List<DataTemplate>();

        public virtual bool IsAutoLoad { get; set; } = true;

        public virtual Color ItemBackgroundColor { get; set; } = Color.White;

        public virtual Color ItemBorderColor { get; set; } = Color.Transparent;

        public virtual Color ItemSpaceColor { get; set; } = GlobalStyle.SpaceColor;

        public virtual double FontSize { get; set; } = -1d;

        public ControlMapList ItemClickMaps { get; } = new ControlMapList();

        public List<Color> IndexColors { get; } = new List<Color>();

        /// <summary>
        /// Does nothing when the view is detached. When auto-loading, it waits for the load to
        /// finish and then calls SetPaging on the main thread. This order matters because LoadDatas
        /// may turn on IsLocalPaging, which SetPaging checks. IndexColors is filled from a
        /// comma-separated hex setting only when no colours were added beforehand.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                return;
            }
            CustomViewExtend.SetCustomView(this);
            if (IsAutoLoad)
            {
                LoadDatas(null, null).ContinueWith(t => Xamarin.Forms.Device.BeginInvokeOnMainThread(SetPaging));
            }
            else
            {
                SetPaging();
            }
            if (IndexColors.Count == 0)
            {
                string setting = Common.ControlXaml.GetSetting("IndexColors", null, null);
                if (setting != null)
                {
                    foreach (string value in setting.Split(','))
                    {
                        IndexColors.Add(Color.FromHex(value));
                    }
                }
            }
        }

        /// <summary>
        /// Busy flag used by LoadDatas, NextPage, ShowEmptyView and the scroll handler to keep
        /// loads from overlapping.
        /// </summary>
        public bool IsLoading;

        /// <summary>
        /// Polls every 500 ms until any earlier load has finished, then claims the flag. When there
        /// is no API, or IsCheckDuplicate is set and CheckApi returns true, it returns at once. The
        /// finally block still runs AfterLoad, so OnLoaded and the load triggers fire even then.
        /// </summary>
        public virtual async Task LoadDatas(Dictionary<string, string> data = null, int? pageIndex = null)
        {
            while (IsLoading)
            {
                await Task.Delay(500);
            }
            IsLoading = true;
            try
            {
                if (ApiSettingExtend.GetApi(this).IsNull())
                {
                    return;
                }
                if (data == null)
                {
                    // When no data is passed, the request uses QueryData, which already includes
                    // the parent page data.
                    data = QueryData;
                }
                ApiSettingRequest req = new ApiSettingRequest
                {
                    Data = data,
                    PageIndex = pageIndex,
                    PageSize = PageSize
                };
                if (IsCheckDuplicate && this.CheckApi(req))
                {
                    return;
                }
                // A first-page or unpaged request clears the rows before the fetch and resets
                // PageIndex. Later pages append to the rows already shown.
                if (pageIndex == null || pageIndex == 1)
                {
                    Clear();
                    PageIndex = 1;
                }
                MessageBox.OpenProgress(null, "LoadDatas");
                List<Dictionary<string, string>> datas = await ApiSettingExtend.GetListAsync(this, req);
                // For every fetched row, each BlendApis address is formatted with that row's
                // values and requested in turn. The answer is merged into the row with Replace
                // mode, so blended keys overwrite the fetched ones.
                if (BlendApis?.Count > 0 && datas != null)
                {
                    foreach (Dictionary<string, string> item in datas)
                    {
                        foreach (ApiBuilder apibuilder in BlendApis)
                        {
                            if (apibuilder.Parent == null)
                            {
                                apibuilder.Parent = this;
                            }
                            string api = await apibuilder.GetApiAsync();
                            Dictionary<string, string> blendData = await ObdeTec.A.Request.GetDataAsync(StringFormat.Format(api, item, null), false);
                            item.Blend(blendData, BlendMode.Replace, false);
                        }
                    }
                }
                // Large results switch to local paging. For example, 40 rows with PageSize 15 are
                // above both 30 and 15, so rows 0 to 14 are bound and the rest wait in LocalDatas.
                // With 20 rows, all 20 are bound and IsEndPage stays false since 20 is not below
                // 15. With 10 rows, IsEndPage becomes true. A null result gives false.
                if (datas?.Count > 30 && datas.Count > PageSize)
                {
                    IsLocalPaging = true;
                    LocalDatas = datas;
                    IsEndPage = false;
                    BindDatas(datas.GetRange(0, PageSize));
                }
                else
                {
                    int? count = datas?.Count;
                    int pageSize = PageSize;
                    IsEndPage = (count.GetValueOrDefault() < pageSize && count != null);
                    IsLocalPaging = false;
                    LocalDatas = null;
                    BindDatas(datas);
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                AfterLoad();
                MessageBox.CloseProgress("LoadDatas");
                IsLoading = false;
            }
        }

        /// <summary>
        /// 绑定数据集合.
        /// </summary>
        public virtual void BindDatas(List<Dictionary<string, string>> datas)
        {
            // With Distinct set, its parsed format builds a key from each existing row and each
            // incoming row. An incoming row whose key was already seen, either in the list or
            // earlier in this batch, is removed from the caller's datas list. The loop walks a
            // copy, so these removals are allowed.
            if (datas != null)
            {
                if (!Distinct.IsNull())
                {
                    List<string> list = new List<string>();
                    string format = Distinct.SignParse(true);
                    foreach (ListLayoutItemModel model in Items)
                    {
                        list.Add(StringFormat.Format(format, model.Data, null));
                    }
                    foreach (Dictionary<string, string> item in datas.ToList())
                    {
                        string text = StringFormat.Format(format, item, null);
                        if (list.Contains(text))
                        {
                            datas.Remove(item);
                        }
                        else
                        {
                            list.Add(text);
                        }
                    }
                }
                // Changed triggers run only when at least one row survives, and they receive the
                // filtered list.
                if (datas.Count > 0)
                {
                    foreach (Dictionary<string, string> item in datas)
                    {
                        AddItem(item);
                    }
                    MyTriggers.RunTriggersAsync(TriggerType.Changed, datas);
                }
            }
            if (Items.Count == 0)
            {
                ShowEmptyView();
            }
        }

        /// <summary>
        /// Does nothing while IsLoading is set, when EmptyView is null, or when Content is not a
        /// Layout&lt;View&gt;. After a 100 ms wait, it adds EmptyView only if the layout has no
        /// children, and any exception from the add is swallowed.
        /// </summary>
        private async void ShowEmptyView()
        {
            if (!IsLoading)
            {
                if (EmptyView != null)
                {
                    View content = base.Content;
                    if (content is Layout<View> layout)
                    {
                        await Task.Delay(100);
                        System.Collections.Generic.IList<View> children = layout.Children;
                        if (children.Count == 0)
                        {
                            try
                            {
                                children.Add(EmptyView);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        public event EventHandler OnLoaded;

        /// <summary>
        /// Called from LoadDatas' finally block after every load attempt, including failed or
        /// skipped ones.
        /// </summary>
        protected virtual void AfterLoad()
        {
            OnLoaded?.Invoke(this, null);
            MyTriggers.RunTriggersAsync(TriggerType.AfterApiLoad);
            Maps.SetMapValueStateAsync(ControlMapState.Loaded, this);
        }

        /// <summary>
        /// AddItem calls this without data and sets Data afterwards, so overrides should not rely
        /// on the data argument.
        /// </summary>
        public virtual ListLayoutItemModel CreateItem(Dictionary<string, string> data = null)
        {
            return new ListLayoutItemModel
            {
                Data = data
            };
        }

        /// <summary>
        /// Appends the row when index is negative or greater than Count. Otherwise it inserts the
        /// row there and renumbers every row with RefreshIndex. Index is 1-based and set before
        /// insertion. For example, with 3 rows, an appended row gets Index 4. SetItem is started
        /// before the row joins the collection and is not awaited.
        /// </summary>
        public virtual void AddItem(Dictionary<string, string> data, int index = -1)
        {
            try
            {
                if (IsBlendPageData)
                {
                    // With IsBlendPageData set, the parent page's data is merged into the row with
                    // Replace mode.
                    data = data.Blend(AppExtend.ParentContentPageData(this), BlendMode.Replace, true);
                }
                ListLayoutItemModel listLayoutItemModel = CreateItem();
                listLayoutItemModel.Parent = Model;
                listLayoutItemModel.Data = data;
                listLayoutItemModel.Index = Model.Items.Count + 1;
                SetItem(listLayoutItemModel);
                if (index < 0 || index > Model.Items.Count)
                {
                    Model.Items.Add(listLayoutItemModel);
                }
                else
                {
                    Model.Items.Insert(index, listLayoutItemModel);
                    Model.RefreshIndex();
                }
                listLayoutItemModel.SetSpaceColor();
                // Any added row means the list is no longer empty, so EmptyView is taken out of
                // its layout.
                if (((Xamarin.Forms.Element)EmptyView)?.Parent is Layout<View> layout)
                {
                    layout.Children.Remove(EmptyView);
                }
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
        }

        /// <summary>
        /// Replaces the data of an existing row and rebuilds its view. An index at or beyond Count
        /// is ignored.
        /// </summary>
        public virtual void SetItem(Dictionary<string, string> data, int index)
        {
            if (Model.Items.Count <= index)
            {
                return;
            }
            ListLayoutItemModel listLayoutItemModel = Model.Items[index];
            listLayoutItemModel.Data = data;
            SetItem(listLayoutItemModel);
        }

        /// <summary>
        /// The row stays in Model.Items and keeps its Index; only its visibility is announced.
        /// </summary>
        public virtual void HideItem(int index)
        {
            if (Model.Items.Count <= index)
            {
                return;
            }
            ListLayoutItemModel listLayoutItemModel = Model.Items[index];
            listLayoutItemModel.IsVisible = false;
            listLayoutItemModel.OnPropertyChanged("IsVisible");
        }

        public virtual void ShowItem(int index)
        {
            if (Model.Items.Count <= index)
            {
                return;
            }
            ListLayoutItemModel listLayoutItemModel = Model.Items[index];
            listLayoutItemModel.IsVisible = true;
            listLayoutItemModel.OnPropertyChanged("IsVisible");
        }

        /// <summary>
        /// Looks up the row and then the cell. When either is missing, it returns without a change.
        /// Exceptions are written out instead of being thrown.
        /// </summary>
        public void SetCell(int rowIndex, int cellIndex, string propertyName, object value)
        {
            try
            {
                ListLayoutItemModel listLayoutItemModel = Model.Items.Get(rowIndex, null);
                ListLayoutCellModel listLayoutCellModel = listLayoutItemModel?.Cells.Get(cellIndex, null);
                if (listLayoutCellModel == null)
                {
                    return;
                }
                listLayoutCellModel.SetProperty(propertyName, value);
            }
            catch (Exception err)
            {
                WelretraCommon.Essentials.Common.WriteLine(err);
            }
        }

        /// <summary>
        /// Sets a named property on the row at rowIndex. A missing row is skipped, and exceptions
        /// are written out.
        /// </summary>
        public void SetItem(int rowIndex, string propertyName, object value)
        {
            try
            {
                ListLayoutItemModel listLayoutItemModel = Model.Items.Get(rowIndex, null);
                listLayoutItemModel?.SetProperty(propertyName, value);
            }
            catch (Exception err)
            {
                WelretraCommon.Essentials.Common.WriteLine(err);
            }
        }

        public virtual void RemoveItemAt(int index)
        {
            Model.Items.RemoveAt(index);
        }

        public virtual void RemoveItem(ListLayoutItemModel item)
        {
            Model.Items.Remove(item);
        }

        /// <summary>
        /// 点击列表项的触发
        /// </summary>
        public virtual void OnItemClicked(ListLayoutItemModel m)
        {
            ItemClicked?.Invoke(this, m);
            ClickCommand?.Execute(m);
            ItemClickMaps.SetMapValue(m.CurrentView ?? this, null, m.Data);
        }

        /// <summary>
        /// 刷新整个 ListView 的数据
        /// </summary>
        public virtual void Refresh()
        {
            // Starts a reload with the current QueryData without awaiting it; overlapping calls
            // queue behind IsLoading.
            LoadDatas(null, null);
        }

        /// <summary>
        /// 刷新当前行的数据
        /// </summary>
        public virtual Task RefreshCurrent(Dictionary<string, string> data)
        {
            try
            {
                if (data != null)
                {
                    if (Model.CurrentItem == null)
                    {
                        AddItem(data, 0);
                    }
                    else
                    {
                        Model.CurrentItem.SetItem(data);
                    }
                }
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
            return Task.CompletedTask;
        }

        public virtual void Clear()
        {
            Model.Items.Clear();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Publishes this instance through the OneWayToSource ListLayout binding each time the
            // binding context changes.
            ListLayout = this;
        }


        public bool IsEndPage { get; set; }

        /// <summary>
        /// Holds the full result while local paging is on. NextPage reads page slices from it, and
        /// it is cleared when a load returns a result small enough to bind at once.
        /// </summary>
        private List<Dictionary<string, string>> LocalDatas;

        /// <summary>
        /// A NextPageCommand, when set, takes over paging completely. Otherwise nothing happens
        /// while loading or after the last page.
        /// </summary>
        protected void NextPage(ScrollView sv)
        {
            if (NextPageCommand != null)
            {
                NextPageCommand.Execute(sv);
                return;
            }
            if (IsLoading || IsEndPage)
            {
                return;
            }
            if (IsLocalPaging && LocalDatas != null)
            {
                // With 40 local rows and PageSize 15, page 2 adds rows 15 to 29 and leaves start
                // at 29, which is not the last row. Page 3 caps end at 40, adds rows 30 to 39, and
                // start + 1 equals 40, so IsEndPage is set.
                int pageIndex = ++PageIndex;
                int start = (pageIndex - 1) * PageSize;
                int end = start + PageSize;
                if (end > LocalDatas.Count)
                {
                    end = LocalDatas.Count;
                }
                for (int i = start; i < end; i++)
                {
                    AddItem(LocalDatas[i]);
                    start = i;
                }
                if (start + 1 == LocalDatas.Count)
                {
                    IsEndPage = true;
                    return;
                }
            }
            else
            {
                // 加载下一页数据
                int pageIndex = ++PageIndex;
                // Server paging. LoadDatas appends this page and sets IsEndPage when it returns
                // fewer than PageSize rows.
                LoadDatas(null, pageIndex);
            }
        }

        /// <summary>
        /// Paging is hooked only when it is explicitly on, when local paging is active, or when the
        /// request layer reports the API as paged. Once the parent content page is set, reaching
        /// the end of the nearest parent ScrollView calls NextPage, unless a load is already
        /// running.
        /// </summary>
        protected virtual void SetPaging()
        {
            if (IsPaging || IsLocalPaging || ObdeTec.A.Request.IsPaging(ApiSettingExtend.GetApi(this)))
            {
                AppExtend.OnParentContentPageSet(this, delegate
                {
                    ScrollView sv = AppExtend.Parent<ScrollView>(this);
                    sv?.OnScrollToEnd(delegate
                    {
                        if (!IsLoading)
                        {
                            NextPage(sv);
                        }
                    }, this);
                });
            }
        }
    }
}
