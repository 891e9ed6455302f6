/*
 * Shows rows fetched from an API either as grouped views or as one current row at a time. LoadData
 * and Refresh fill Datas; its setter builds a new DataLayoutModel whose Init runs the data
 * collations, builds ItemModels, and either creates one GroupTemplate view per group key or sets
 * the current row through Data. The Data setter rebuilds the current row's view on the main
 * thread, using DataTemplate or the first matching CheckTemplate, binds all children to Model, and
 * then pushes the row into Maps. DataIndex, with Prev, Next, RemoveCurrent and FindData, moves the
 * current row inside Datas.
 */
using ObdeTec.Models;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 根据明细数据生成界面
    /// </summary>
    public class DataLayout : StackLayoutBase, IApiSetting, IDataCollation, IControlMap
    {
        #region Model
        /// <summary>
        /// Binding context for the layout's children; holds the full row list, one ItemModel per
        /// row or per group, and Compute for column totals.
        /// </summary>
        public class DataLayoutModel : IModel
        {
            private DataLayout Parent;
            public DataLayoutModel(DataLayout Layout, List<Dictionary<string, string>> datas = null)
            {
                Parent = Layout;
                Datas = datas;
                Items = new List<ItemModel>();
            }

            public List<Dictionary<string, string>> Datas { get; set; }

            public List<ItemModel> Items { get; }
            /// <summary>
            /// Async void, so it finishes after the Datas setter has returned; collations are
            /// awaited before Items is rebuilt from scratch.
            /// </summary>
            public async void Init()
            {//初始化数据
                await Parent.DataCollations?.Collation(Datas);
                this.Items.Clear();
                var groupFormat = Parent.GroupFormat;
                var groupTemplate = Parent.GroupTemplate;
                // Grouping needs both GroupTemplate and GroupFormat; with either one missing the
                // rows stay flat.
                if (groupTemplate != null && groupFormat != null)
                {//分组
                    // All children are cleared, including any view built earlier for a single row.
                    Parent.Children.Clear();
                    if (Datas != null)
                    {
                        groupFormat = groupFormat.SignParse();
                        var gDatas = new Dictionary<string, List<Dictionary<string, string>>>();
                        foreach (var d in Datas)
                        {
                            // Rows whose formatted key strings are equal land in the same group
                            // list, which GetOrNew creates on first use of a key.
                            var k = StringFormat.Format(groupFormat, d);
                            gDatas.GetOrNew(k).Add(d);
                        }

                        // Group indexes start at 1 and drive the alternating BackgroundColor.
                        int ix = 1;
                        foreach (var k in gDatas.Keys)
                        {
                            var m = new ItemModel(Parent)
                            {
                                Index = ix++,
                                Datas = gDatas[k],
                                Text = k
                            };
                            // Each group view is bound to its ItemModel, whose Items property
                            // expands the group's rows for the template.
                            var view = groupTemplate.CreateView();
                            view.BindingContext = m;
                            Items.Add(m);
                            Parent.Children.Add(view);
                        }
                    }
                }
                else
                {
                    if (Datas != null)
                    {
                        for (var i = 0; i < Datas.Count; i++)
                        {
                            // Flat mode creates no views here; rows get 1-based indexes, and the
                            // current row is shown through the Data setter below.
                            Items.Add(new ItemModel(Parent) { Index = i + 1, Data = Datas[i] });
                        }
                    }

                    // Only flat mode sets the current row; grouped mode leaves Data unchanged.
                    Parent.Data = Datas.One();
                }
            }

            /// <summary>
            /// A new ComputeValue is created on every read, so the field chosen by the indexer
            /// lives only within one expression such as Compute["qty"].Sum.
            /// </summary>
            public ComputeValue Compute => new ComputeValue(Items);
            public class ComputeValue
            {
                public ComputeValue(List<ItemModel> items)
                {
                    this.Items = items;
                }
                private List<ItemModel> Items;
                private string Field;
                /// <summary>
                /// 字段
                /// </summary>
                public ComputeValue this[string field]
                {
                    get
                    {
                        this.Field = field;
                        return this;
                    }
                }

                /// <summary>
                /// 合计
                /// </summary>
                public string Sum
                {
                    get
                    {
                        // Returns null without a field or items; values that do not parse as
                        // double are skipped, so "1.5", "x" and "2" give "3.5".
                        if (!Field.IsNull() && Items?.Count > 0)
                        {
                            double sum = 0;
                            foreach (var item in Items)
                            {
                                if (double.TryParse(item.Data.Get(Field), out var val))
                                    sum += val;
                            }

                            return sum.ToString();
                        }
                        return default;
                    }
                }
            }
        }

        /// <summary>
        /// One row, or one group when Datas and Text are set, within a DataLayout.
        /// </summary>
        public class ItemModel : IModel
        {
            private DataLayout Parent;
            public ItemModel(DataLayout Layout)
            {
                this.Parent = Layout;
            }

            /// <summary>
            /// 1-based position within its list.
            /// </summary>
            public int Index;

            public string Text { get; set; }

            /// <summary>
            /// Odd indexes use ItemColor and even ones SpaceColor: item 1 gets ItemColor and item 2
            /// gets SpaceColor.
            /// </summary>
            public Color BackgroundColor => Index % 2 == 0 ? Parent.SpaceColor : Parent.ItemColor;

            public List<Dictionary<string, string>> Datas { get; set; }

            /// <summary>
            /// Rebuilt on every read as new child models carrying the group's Text and 1-based
            /// indexes; empty when Datas is null.
            /// </summary>
            public List<ItemModel> Items
            {
                get
                {
                    var items = new List<ItemModel>();
                    if (Datas != null)
                    {
                        int ix = 1;
                        foreach (var data in Datas)
                        {
                            items.Add(new ItemModel(Parent) { Data = data, Text = Text, Index = ix++ });
                        }
                    }

                    return items;
                }
            }
        }
        #endregion 

        public DataLayoutModel Model { get; set; }

        public string Api { get; set; }

        public ApiBuilder ApiBuilder { get; set; }

        /// <summary>
        /// Passed to CheckApi in LoadData for the duplicate-request check.
        /// </summary>
        public string CheckFormat { get; set; }

        /// <summary>
        /// Tried in order by SetTemplate; the first match wins.
        /// </summary>
        public List<CheckTemplate> CheckTemplates { get; } = new List<CheckTemplate>();

        #region Datas
        public static readonly BindableProperty DatasProperty = Common.BindableProperty("Datas", typeof(List<Dictionary<string, string>>), typeof(DataLayout), null, BindingMode.TwoWay);

        private List<Dictionary<string, string>> _Datas;
        /// <summary>
        /// 数据
        /// </summary>
        public List<Dictionary<string, string>> Datas
        {
            get { return _Datas; }
            set
            {
                // Null is ignored, leaving the previous rows and model in place.
                if (value == null) return;

                _Datas = value;
                // A new list starts at its first row, so navigation state is reset before the
                // model is rebuilt.
                DataIndex = 0;
                Model = new DataLayoutModel(this, Datas);
                Model.Init();
            }
        }
        #endregion

        /// <summary>
        /// View created from DataTemplate for the current row; kept so the next SetData can remove
        /// it before adding its replacement.
        /// </summary>
        public View DataView;

        private Dictionary<string, string> _Data;
        public Dictionary<string, string> Data
        {
            get { return _Data; }
            // SetData is not awaited, so the assignment returns before the view is rebuilt;
            // failures in the main-thread part are caught inside.
            set { SetData(value); }
        }

        private async Task SetData(Dictionary<string, string> value)
        {
            _Data = value;

            // Dictionaries compare by reference here, so the row counts as last only if it is the
            // same object as the list's last element; Next relies on this flag.
            IsLastData = Datas.IsNull() || Data == Datas?.Last();
            
            if (!Data.IsNull())
            {
                await Common.MainInvokeAsync(() =>
                {
                    try
                    {
                        // Created here when Data is set before any Datas, since Model would
                        // otherwise be null.
                        Model ??= new DataLayoutModel(this);
                        // The model receives the row combined with QueryData in Complement mode,
                        // not the row itself.
                        Model.Data = Data.Blend(QueryData, BlendMode.Complement);

                        if (base.BindingContext is IModel m)
                            Model.ParentModel = m;

                        if (this.DataTemplate != null)
                        {
                            // Only the previous DataView is removed; other children stay.
                            if (DataView != null)
                                base.Children.Remove(DataView);

                            DataView = DataTemplate.CreateView();
                            DataView.BindingContext = Model;
                            Children.Add(DataView);
                        }
                        else
                        {
                            // Without DataTemplate, CheckTemplates choose the view from the row.
                            SetTemplate(Data, Model);
                        }

                        // Every child, including ones declared in markup, is rebound to the shared
                        // Model.
                        foreach (var c in this.Children)
                        {
                            if (c.BindingContext != Model)
                                c.BindingContext = Model;
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.ToString().WriteLine();
                    }
                });
            }
            // Runs after the main-thread work completes, and also when Data is null, so Maps
            // receive an empty dictionary in that case.
            SetMapValue();
        }

        #region QueryData
        public static readonly BindableProperty QueryDataProperty =
            Common.BindableProperty("QueryData", typeof(Dictionary<string, string>), typeof(DataLayout), null, BindingMode.TwoWay);

        private Dictionary<string, string> _QueryData;

        public Dictionary<string, string> QueryData
        {
            // Combined on each read with the parent content page's data in ComplementEmpty mode.
            get { return _QueryData.Blend(this.ParentContentPageData(), BlendMode.ComplementEmpty); }
            set
            {
                // Replaces the stored query outright, then reloads without awaiting.
                _QueryData = value;
                LoadData();
            }
        }
        #endregion

        /// <summary>
        /// 是否最后一条数据
        /// </summary>
        public bool IsLastData { get; set; }

        /// <summary>
        /// 是否检查数据重复
        /// </summary>
        public bool IsCheckDuplicate { get; set; } = true;

        public Color SpaceColor { get; set; }

        public Color ItemColor { get; set; }

        /// <summary>
        /// 空界面模板设置
        /// </summary>
        public DataTemplate EmptyTemplate { get; set; }
        /// <summary>
        /// 作为明细显示模板
        /// </summary>
        public DataTemplate DataTemplate { get; set; }
        /// <summary>
        /// 分组显示模板
        /// </summary>
        public DataTemplate GroupTemplate { get; set; }
        /// <summary>
        /// 分组格式
        /// </summary>
        public string GroupFormat { get; set; }

        public bool IsAutoLoad { get; set; } = true;
        /// <summary>
        /// 加载延迟时间
        /// </summary>
        public int LoadDelay { get; set; }

        public bool IsOpenProgress { get; set; }
        /// <summary>
        /// 载入数据，查询条件默认为this.QueryData，界面必须存在或显式设置ApiBuilder
        /// </summary>
        /// <param name="queryData">查询条件</param>
        public async Task LoadData(Dictionary<string, string> queryData = null)
        {
            try
            {
                if (IsOpenProgress)
                    MessageBox.OpenProgress();

                if (queryData == null)
                    queryData = this.QueryData;

                if (!this.IsApiNull())
                {
                    // LoadDelay is in milliseconds, as Task.Delay takes them.
                    if (LoadDelay > 0)
                        await Task.Delay(LoadDelay);

                    // When duplicate checking is on and CheckApi reports true, loading stops with
                    // current rows untouched.
                    if (IsCheckDuplicate && this.CheckApi(queryData, CheckFormat))
                        return;

                    DataIndex = 0;

                    // A null result becomes an empty list, because the Datas setter ignores null
                    // and would keep stale rows.
                    Datas = (await this.GetListAsync(queryData)) ?? new List<Dictionary<string, string>>();
                    if (Datas.IsNull())
                    {
                        // When Datas.IsNull() holds, an EmptyTemplate view, if set, becomes the
                        // Content.
                        var view = EmptyTemplate?.CreateContent() as View;
                        if (view != null)
                        {
                            this.Content = view;
                            return;
                        }
                    }

                    return;
                }

                SetTemplate(queryData);
            }
            catch (Exception e)
            {
                e.WriteError();
            }
            finally
            {
                // Runs on every exit path, including the early returns above.
                if (IsOpenProgress)
                    MessageBox.CloseProgress();
            }
        }

        /// <summary>
        /// Replaces all children with the view of the first template whose CheckData succeeds; with
        /// null data, no templates or no match, the children are left as they are.
        /// </summary>
        public void SetTemplate(Dictionary<string, string> data = null, IModel m = null)
        {
            if (data != null && CheckTemplates.Count > 0)
            {
                foreach (var t in CheckTemplates)
                {
                    if (t.CheckData(data, out var view, this, m))
                    {
                        base.Children.Clear();
                        base.Children.Add(view);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// 重新载入数据，参数会合并到每行数据，界面必须存在或显式设置ApiBuilder
        /// </summary>
        public async Task Refresh(Dictionary<string, string> data = null)
        {
            if (this.IsApiNull())
                return;

            if (LoadDelay > 0)
                await Task.Delay(LoadDelay);

            DataIndex = 0;

            // A null result becomes an empty ApiDatas so the Datas setter still runs.
            var datas = (await this.GetListAsync(QueryData)) ?? new ApiDatas();

            if (data != null)
            {
                foreach (var item in datas)
                {
                    // Each row is blended with the given values in Complement mode.
                    item.Blend(data, BlendMode.Complement, false);
                }
            }

            Datas = datas;

            if (Datas.IsNull())
            {
                var view = EmptyTemplate?.CreateContent() as View;
                if (view != null)
                {
                    this.Content = view;
                }
            }
        }

        /// <summary>
        /// Runs on every parent change, including removal; the 100 ms wait comes before LoadData,
        /// which is not awaited.
        /// </summary>
        protected async override void OnParentSet()
        {
            base.OnParentSet();
            await Task.Delay(100);
            if (IsAutoLoad)
                LoadData();
        }

        #region 行数据相关
        /// <summary>
        /// Position of Data within Datas; reset to 0 for new lists and updated by Prev, Next and
        /// FindData.
        /// </summary>
        private int DataIndex;

        public bool Prev()
        {
            // Returns false at the first row or with no rows.
            if (Datas == null || DataIndex < 1)
                return false;

            DataIndex--;
            Data = Datas[DataIndex];
            return true;
        }

        public bool Next()
        {
            // Bounds are judged by IsLastData, set in SetData, not by DataIndex against Count.
            if (Datas == null || IsLastData)
                return false;

            DataIndex++;
            Data = Datas[DataIndex];
            return true;
        }

        /// <summary>
        /// DataIndex is kept, so the following row slides into that position and becomes current:
        /// with rows A, B, C and B current at index 1, removing B makes C current. Returns false
        /// when the removed row was the last one.
        /// </summary>
        public bool RemoveCurrent()
        {
            if (Datas == null || Data == null)
                return false;

            Datas.Remove(Data);
            if (IsLastData)
                return false;

            if (Datas.Count > DataIndex)
            {
                Data = Datas[DataIndex];
                return true;
            }

            return false;
        }

        public bool FindData(string id)
        {
            if (Datas == null)
                return false;

            for (int i = 0; i < Datas.Count; i++)
            {
                // Exact string match on the "id" field; the first matching row becomes current.
                if (Datas[i].Get("id") == id)
                {
                    DataIndex = i;
                    Data = Datas[i];
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Maps
        public ControlMapList Maps { get; } = new ControlMapList();

        public void SetMapValue()
        {
            // The map key is "End" on the last row, otherwise the row count as text, or null when
            // Datas is null.
            var key = IsLastData ? "End" : Datas?.Count.ToString();

            this.Maps.SetMapValue(this, key, Data ?? new Dictionary<string, string>());
        }
        #endregion

        /// <summary>
        /// Run at the start of DataLayoutModel.Init, before items are built.
        /// </summary>
        public DataCollationList DataCollations { get; set; } = new DataCollationList();
    }
}
