/*
 * Builds a tabbed control in which each tab holds a table or list layout made from page settings,
 * and exposes the data of the selected tab. Init splits the field's Name into tab titles and its
 * NextField into page ids, then adds one tab per page id that has a page setting and keeps each
 * layout in Lists. Selecting a tab sets CurrentList through TabChanged. When a layout finishes
 * binding, its tab's Count is updated, and for the selected layout the field's triggers run.
 */
namespace ObdeTec.Controls
{
    using Syncfusion.XForms.ComboBox;
    using ObdeTec.Models;
    using ObdeTec.Models.Tab;
    using WelretraCommon;
    using System.Collections.Generic;
    using Xamarin.Forms;
    public class TabList : Tab, IDataList, IDatas
    {
        private IDataList CurrentList;
        /// <summary>
        /// The setter discards assignments, and the value stays null until a tab whose content is
        /// an IDataList has been selected.
        /// </summary>
        public List<Dictionary<string, string>> Datas { get => CurrentList?.Datas; set { } }
        public int Count => Datas?.Count ?? 0;
        public readonly List<IDataList> Lists = new List<IDataList>();
        public TabList(FieldSettings field) : base(field)
        {
            TabChanged += TabList_TabChanged;
        }
        private void TabList_TabChanged(object sender, TabItemModel e)
        {
            // Tab content that is not an IDataList leaves the previous CurrentList in place.
            if (e?.TabItem?.Content is IDataList dataList)
                CurrentList = dataList;
        }
        protected override void Init()
        {
            base.Init();
            if (Field == null)
                return;
            var tabNames = Field.Name?.Split(',') ?? new string[] { };
            // tabIndex advances only for page ids that have a page setting, so titles pair with
            // created tabs: with Name "A,B" and NextField "p1,p2,p3", where p2 has no setting, p1
            // gets "A" and p3 gets "B".
            var tabIndex = 0;
            var pageids = Field.NextField?.Split(',');
            pageids?.Each(pageid =>
            {
                var pagesetting = Field.Parent?.PageSettings.Get2(pageid);
                if (pagesetting != null)
                {
                    // Tabs beyond the number of titles take the page name.
                    var item = new TabItem() { Text = tabNames.Length > tabIndex ? tabNames[tabIndex].Default(pagesetting.PageName) : pagesetting.PageName, Value = pagesetting.PageID, Count = 0 };
                    if (pagesetting.ListType == ListType.Table)
                    {
                        var tl = new TableLayout(pagesetting) { Field = Field };
                        // The handler captures this tab and its layout, so each tab's Count
                        // follows its own list.
                        tl.OnBingDatased += (s, e) => OnBingDatased(item, tl);
                        tl.LoadDatas();
                        item.Content = tl;
                        Lists.Add(tl);
                    }
                    else
                    {
                        var ll = new ListLayout(pagesetting);
                        ll.OnBingDatased += (s, e) => OnBingDatased(item, ll);
                        ll.Init();
                        item.Content = ll;
                        Lists.Add(ll);
                    }
                    Items.Add(item);
                    tabIndex++;
                }
            });
        }
        private void OnBingDatased(TabItem item, IDataList list)
        {
            item.Count = list.Count;
            // Only a data change in the selected list runs the triggers.
            if(CurrentList == list)
                Field?.Triggers?.RunTriggersAsync();
        }
        public void Refresh()
        {
            foreach (var l in Lists)
                l.Refresh();
        }
    }
}
