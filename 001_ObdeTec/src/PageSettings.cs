/*
 * Describes one configured page of a program and builds the matching content page for it. The
 * constructor reads the page's settings from a row, while fields, sibling pages and XAML settings
 * are looked up through the owning ProgramSettings, which falls back to Common.CurrentPro. GetPage
 * reuses a cached page for the PageID or builds a new one chosen by ListType, and links it to the
 * page that was current. The data helpers fill ApiUrl from the current page's data, and
 * PagePermission and ApiPermission turn permission strings into flags.
 */
using Microsoft.CSharp.RuntimeBinder;
using ObdeTec.Views;
using ObdeTec.Views.Api;
using WelretraCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObdeTec
{
    public class PageSettings
    {

        /// <summary>
        /// 页面父标识ID
        /// </summary>
        public string Pid;

        public string CombinePage;
        /// <summary>
        /// Set only on copies made by Clone; GroupPages leaves such copies out.
        /// </summary>
        public bool IsClonePage = false;
        /// <summary>
        /// 是自定义页面
        /// </summary>
        public bool IsCustomPage = false;
        public bool HasBadge;


        ProgramSettings _Parent;

        public IContentPage ContentPage;

        public Element PageElement;

        public TriggerList Trigger;

        public List<string> MapFields;

        public IModel Model;

        public string PageID { get; set; }

        public string PageName { get; set; }
        /// 点击后执行的语句
        public string ClickSql { get; set; }

        public string NextPageID { get; set; }

        /// <summary>
        /// 执行调用的页面ID
        /// </summary>
        public string NextPageID2 { get; set; }

        /// <summary>
        /// 回退页面
        /// </summary>
        public string PrePageID { get; set; }
        public string ApiUrl { get; set; }

        public string ApiUrl2 { get; set; }

        /// <summary>
        /// 分组编码
        /// </summary>
        public string Group { get; set; }

        public string OrgPageID { get; set; }

        public bool IsRepeat { get; set; }

        public ListType ListType { get; set; }



        public ProgramSettings Parent
        {
            get
            {
                // With no parent set, or after setting null, the current program is used, so a
                // page built without a ProgramSettings resolves its fields and sibling pages
                // there.
                if (_Parent == null) return Common.CurrentPro;
                return _Parent;
            }
            set
            {
                _Parent = value;
            }
        }
        public Dictionary<string, FieldSettings> Fields
        {
            get
            {
                return Parent.Fields.GetOrNew(PageID); ;
            }
        }

        public Dictionary<string, string> Data { get; set; }

        public bool IsReturn { get; set; } = true;

        public DataState State { get; set; } = DataState.Edit;

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// 克隆页自动档
        /// </summary>
        public List<PageSettings> RepeatPages = new List<PageSettings>();

        public PagePermission Permission = new PagePermission();


        /// <summary>
        /// 一次检索的大小
        /// </summary>
        public int PageSize = -1;


        public PageSettings()
        {
            // Only this constructor marks the page as custom; pages read from a settings row keep
            // IsCustomPage false.
            IsCustomPage = true;
        }

        public PageSettings(Dictionary<string, string> row, ProgramSettings pro = null)
        {
            Parent = pro;
            // PageID is read with the dictionary indexer, so a row without that key throws
            // KeyNotFoundException, unlike the other columns read through Get.
            PageID = row["PageID"];
            PageName = row.Get("PageName");
            ClickSql = row.Get("ClickSql");
            NextPageID = row.Get("NextPageID");
            NextPageID2 = row.Get("NextPageID2");
            ApiUrl = row.Get("ApiUrl")?.Trim();
            ApiUrl2 = row.Get("ApiUrl2")?.Trim();
            Group = row.Get("Group");
            Pid = row.Get("Pid");
            CombinePage = row.Get("CombinePage");

            // Cuts ApiUrl at the first hyphen, so "api/order/list - orders" becomes
            // "api/order/list".
            if (!ApiUrl.IsNull() && ApiUrl.IndexOf("-") != -1)
            {
                ApiUrl = ApiUrl.Substring(0, ApiUrl.IndexOf("-")).Trim();
            }

            IsRepeat = row.Get("IsRepeat") == "1";
            // Inverted: a stored "1" turns returning off, and any other value, including a missing
            // one, keeps it on.
            IsReturn = row.Get("IsReturn") != "1";

            Permission = new PagePermission(row.Get("Permission"));

            // ListType keeps its default when the column is missing or is not a valid enum name.
            if (Enum.TryParse<ListType>(row.Get("ListType"), out ListType lt))
            {
                ListType = lt;
            }

            // int.TryParse writes 0 to its out argument on failure, so a missing or invalid
            // PageSize replaces the -1 default with 0.
            int.TryParse(row.Get("PageSize"), out PageSize);

            Trigger = (TriggerList)row.Get("Triggers");
            // Parent here is already the fallback program when pro was null.
            Trigger.Pro = Parent;

            var props = row.Get("MapFields");
            // MapFields stays null when the column is empty; "a,b" gives the list ["a","b"].
            if (!props.IsNull()) MapFields = new List<string>(props.Split(','));
            Properties = row.Get("Properties").ToDictionary();
        }


        public PageSettings Clone
        {
            get
            {
                // MemberwiseClone is shallow, so the copy shares Properties, RepeatPages,
                // Permission, Trigger and any cached NextPages list with the original.
                var page = this.MemberwiseClone() as PageSettings;
                page.IsClonePage = true;
                // OrgPageID records which page the copy came from; PageID itself is left
                // unchanged.
                page.OrgPageID = this.PageID;
                return page;
            }
        }


        public PageSettings NextPage
        {
            get
            {
                // Only the first id of a comma-separated NextPageID is used, so "A,B" yields page
                // A.
                return Parent.PageSettings.Get2(NextPageID?.Split(',')[0]);
            }
        }
        public PageSettings ExecutePage
        {
            get
            {
                return Parent.PageSettings.Get2(NextPageID2);
            }
        }

        List<PageSettings> _NextPages;
        public List<PageSettings> NextPages
        {
            get
            {
                // Built once and cached, so later changes to NextPageID or to the parent's pages
                // are not reflected. Ids that resolve to no page are skipped.
                if (_NextPages == null)
                {
                    _NextPages = new List<PageSettings>();
                    NextPageID?.Split(',').Each(pageid =>
                    {
                        var p = Parent.PageSettings.Get2(pageid);
                        if (p != null) _NextPages.Add(p);
                    });
                }
                return _NextPages;
            }
        }



        public bool IsInsertOrUpdate
        {
            get
            {
                // Decided only by the suffix of ApiUrl, after the constructor has cut it at any
                // hyphen.
                return ApiUrl?.EndsWith("create") == true || ApiUrl?.EndsWith("update") == true;
            }
        }
        public bool IsUpdate
        {
            get
            {
                return ApiUrl?.EndsWith("update") == true;
            }
        }
        public bool IsInsert
        {
            get
            {
                return ApiUrl?.EndsWith("create") == true;
            }
        }



        public IContentPage GetPage(Dictionary<string, string> data = null, bool allowCache = true, DataState? state = null)
        {
            // Wraps the single data row, which may be null, in a one-item list.
            return GetPage(new List<Dictionary<string, string>>() { data }, allowCache, state);
        }


        public virtual IContentPage GetPage(List<Dictionary<string, string>> datas, bool allowCache = true, DataState? state = null)
        {
            // A passed state is stored on these settings and stays in effect for later calls.
            if (state != null) State = state.Value;
            IContentPage page = null;
            // Captured before any page is built, so the cached or new page gets the page that was
            // current on entry as its ParentPage.
            var from = Common.PageInfo.CurrentPage2;
            var data = datas.One();
            if (allowCache)
            {
                var cp = IContentPage.GetPage(PageID);
                if (cp != null)
                {
                    page = cp;
                    page.IsCache = true;
                    // A cached page keeps its previous data unless new data is given.
                    if (data != null) page.Data = data;
                    page.IsOnReady();
                }
            }
            if (page == null)
            {
                // Clears each field's Control before building, so the field settings point at the
                // controls of the new page rather than a discarded one.
                Fields?.Values.Each(f => f.Control = null);


                switch (ListType)
                {
                    case ListType.Template:
                        page = new TemplatePage(Parent, PageID, data);
                        break;
                    case ListType.Score:
                        page = new ScoreListPage(Parent, PageID, data);
                        break;
                    case ListType.Selector:
                        page = new Views.Api.SelectorPage(Parent, PageID, datas);
                        break;
                    case ListType.Selector2:
                        page = new SelectorPage2(Parent, PageID, datas);
                        break;
                    case ListType.XmlTemplate:
                        // Several rows use the list constructor; one row or none uses the
                        // single-row form.
                        if (datas?.Count > 1)
                            page = new XmlTemplatePage(Parent, PageID, datas);
                        else
                            page = new XmlTemplatePage(Parent, PageID, data);
                        break;
                    case ListType.SimpleTemplate:
                        var stp = new SimpleTemplatePage() { Data = data };
                        // The view markup is the first node under the XAML element named after
                        // PageID; any missing link in that chain passes null to LoadView.
                        stp.LoadView(Parent?.Xaml?.Root?.Element(PageID)?.FirstNode?.ToString());
                        page = stp;
                        break;
                    case ListType.List:
                    case ListType.Table:
                        page = new SimpleListPage(this, data);
                        break;
                    case ListType.ListEdit:
                        page = new ListEditPage(this, data) { Datas = datas };
                        break;
                    case ListType.Chart:
                        {
                            page = new ChartPage(this, data);
                            break;
                        }
                    default:
                        // For any other list type an edit page is built, and the program-wide
                        // setting "UseEdit2" set to "true" picks the second editor.
                        if (Common.Xaml?.GetSetting("UseEdit2") == "true")
                            page = new EditApiPage2(Parent, PageID, data);
                        else
                            page = new EditApiPage(Parent, PageID, data);
                        break;
                }
                // Only freshly built pages are marked to keep; a cached page keeps whatever flag
                // it already had.
                page.IsKeep = true;
            }
            page.ParentPage = from;
            ContentPage = page;
            return page;
        }



        public async Task<ApiDatas> GetDatasAsync(Dictionary<string, string> query = null)
        {
            // Without an ApiUrl, or when it is an update API, no request is made and the current
            // page's data is returned wrapped in ApiDatas.
            if (ApiUrl.IsNull() || ApiUrl.IsUpdateApi()) return new ApiDatas() { Data = Common.PageInfo.CurrentPage2?.Data };

            if (query == null) query = Common.PageInfo.CurrentPage2?.Data;

            // Placeholders in ApiUrl are filled from the query, which defaults to the current
            // page's data.
            string url = StringFormat.Format(ApiUrl, query);

            return (ApiDatas)await A.Request.GetAsync(url);
        }

        /// <summary>
        /// 获取页面的指定字段
        /// </summary>
        public FieldSettings GetField(string field, string pageid = null)
        {
            // Searches the requested page's fields first; if that page has no field map at all, it
            // returns null without trying the group.
            if (pageid == null) pageid = PageID;
            var fss = Parent.Fields.Get2(pageid);
            if (fss == null) return null;
            if (fss.ContainsKey(field)) return fss[field];

            FieldSettings fs = null;

            // Otherwise it scans the other group pages that have fields, and a later match
            // overwrites an earlier one, so the last group page holding the field wins.
            GroupPages.Each(p =>
            {
                if (p.PageID == pageid || !Parent.Fields.ContainsKey(p.PageID) == true) return;
                fss = Parent.Fields[p.PageID];
                if (fss.ContainsKey(field))
                {
                    fs = fss[field];
                }
            });
            return fs;
        }


        public Dictionary<string, string> GetFormDatas(bool allData = false, bool isUtcDate = false)
        {
            return Parent?.GetFormDatas(PageID, allData, isUtcDate);
        }
        /// <summary>
        /// 所有该组页面
        /// </summary>
        public List<PageSettings> GroupPages
        {
            get
            {
                // An ungrouped page forms a group of one.
                if (Group.IsNull()) return new List<PageSettings>(1) { this };
                var pages = new List<PageSettings>();
                Parent.PageSettings.Values.Each(p =>
                {
                    // Collects pages with the same Group in the parent's page order, leaving out
                    // Clone copies, so a clone is not in its own list but its original is.
                    if (p.Group == Group && !p.IsClonePage) pages.Add(p);
                });
                return pages;
            }
        }

        /// <summary>
        /// 组顶端页面
        /// </summary>
        public PageSettings TopGroupPage
        {
            get
            {
                // Falls back to this page when no non-clone page shares the group.
                if (GroupPages.Any()) return GroupPages[0];
                return this;
            }
        }



        /// <summary>
        /// 执行当前动作
        /// </summary>
        public List<string> RunCustomEvents(EventType et, Dictionary<string, string> data)
        {
            // A null data becomes an empty dictionary before the URLs are built.
            if (data == null) data = new Dictionary<string, string>();
            var results = new List<string>();
            Parent.Xaml.GetEvents(PageID, et.ToString()).Each(d =>
            {
                string sql = "";
                string env = "";
                try
                {
                    // Each event entry is read dynamically for its api and method members; any
                    // exception while reading or building is logged and only that entry is
                    // skipped, so later events still run.
                    sql = ((dynamic)d).api;
                    env = ((dynamic)d).method;


                    // Entries with an empty api add nothing, so the results can be shorter than
                    // the event list.
                    if (!sql.IsNull())
                    {
                        var url = A.Request.RequestUrl(sql, data, env);
                        // Collects whatever RequestUrl returns for each entry, in event order.
                        results.Add(url);
                    }
                }
                catch (Exception e)
                {
                    WelretraCommon.Essentials.Common.WriteError(e);
                }
            });
            return results;

        }


        public void SetValues(Dictionary<string, string> data, bool isAll = true)
        {
            Parent?.SetValues(data, PageID, isAll);
        }

        public async Task<Dictionary<string, string>> GetApiQueryDataAsync(Dictionary<string, string> data = null)
        {
            if (ApiUrl.IsNull()) return null;
            data = data ?? Common.PageInfo.CurrentPage2?.Data;
            // After the placeholders are filled from data, which defaults to the current page's
            // data, the URL is parsed into key/value pairs.
            var url = StringFormat.Format(ApiUrl.SignParse(), data);


            var dictionary = url.GetUrlDictionary();
            // The query page is found by name: a Pid of "Order" looks up "OrderQuery", whose
            // default values are blended into the parameters.
            if (!Pid.IsNull() && Parent?.PageSettings.Get2(Pid + "Query") is PageSettings p)
            {
                dictionary = dictionary.Blend(await Parent.GetDefaultValuesAsync(p.PageID, data));
            }

            // Sorting taken from this page's fields is added last.
            A.Request.AddSorting(dictionary, Fields.Values);
            return dictionary;
        }

        public string GetPageProperty(string name, string def = null)
        {
            // Looks first in this page's own Properties, then in the page's XAML setting, then
            // falls back to def.
            return Properties.Get(name) ?? Parent?.Xaml?.Get(PageID, name) ?? def;
        }

        /// <summary>
        /// 保存缓存
        /// </summary>
        public void SaveCaches(Dictionary<string, string> data)
        {
            Fields?.Values?.Each(field =>
            {
                // Only fields whose default comes from the cache are saved, under their CacheName.
                if (field.DefaultType == DefaultType.Cache)
                {
                    var val = data.Get(field.Field);
                    // Null or empty values are not written, so a blank field leaves the earlier
                    // cached value in place.
                    if (val != null && val.Length > 0)
                    {
                        WelretraCommon.Essentials.Cache.SetPropertieAsync(field.CacheName, val);
                    }
                }
            });
        }
    }

    /// <summary>
    /// 页面操作权限
    /// </summary>
    public class PagePermission
    {
        /// <summary>
        /// 是否允许新建
        /// </summary>
        public bool AllowNew = true;
        /// <summary>
        /// 是否允许你编辑
        /// </summary>
        public bool AllowEdit = true;
        /// <summary>
        /// 是否允许删除
        /// </summary>
        public bool AllowDelete = true;


        public PagePermission() { }
        public PagePermission(string set)
        {
            // The flags come from comma-separated codes: "1" allows new, "2" edit and "3" delete.
            // With "1,3" editing is off; a null or empty string turns all three off, unlike the
            // parameterless constructor, which allows all three.
            var lst = new List<string>((set?.Split(',')) ?? new string[0]);


            if (!lst.Contains("1")) AllowNew = false;
            if (!lst.Contains("2")) AllowEdit = false;
            if (!lst.Contains("3")) AllowDelete = false;
        }
    }

    /// <summary>
    /// 操作权限
    /// </summary>
    public class ApiPermission
    {
        /// <summary>
        /// 允许添加
        /// </summary>
        public bool AllowAdd;
        /// <summary>
        /// 允许修改
        /// </summary>
        public bool AllowUpd;

        public bool AllowView;

        /// <param name="json">[{permit:'add'},{permit:'upd'}]</param>
        public ApiPermission(string json = null)
        {
            // Null or empty JSON leaves every flag false, including AllowView; any non-empty list
            // grants viewing.
            if (json.IsNull()) return;
            AllowView = true;
            json.ConvertList().Each(p =>
            {
                // Only "add" and "upd" are recognised and other permit values are ignored, so
                // [{permit:'add'}] gives AllowAdd true and AllowUpd false.
                switch (p["permit"])
                {
                    case "add":
                        AllowAdd = true;
                        break;
                    case "upd":
                        AllowUpd = true;
                        break;
                }
            });
        }
    }
}
