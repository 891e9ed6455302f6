/*
 * Builds the home menu from the user's menu tree and layers favorites, badges, text search and
 * barcode launching on top of it. InitMenuSource reads the tree from cache or server and fills
 * both the grouped Source list and the flat Items lookup keyed by ProID. InitFavoriteSource,
 * ShowFavorites, ChangeMode, the badge methods and Scan all resolve programs through those two
 * collections. Search binds the page to filtered copies of the model, and Org keeps the full model
 * so later searches and scans still work on the complete menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ObdeTec.Controls;
using ObdeTec.Interface;
using ObdeTec.Spec;
using ObdeTec.Views;
using Newtonsoft.Json.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public partial class MenuPageModel : IModel, IHomeModel
    {
        /// <summary>
        /// Resolves to Common.Home as a ContentPage, or null if Home is some other type; Search
        /// swaps its BindingContext and Scan navigates through it.
        /// </summary>
        public ContentPage Parent { get { return Common.Home as ContentPage; } }

        /// <summary>
        /// One entry per ProID, filled by InitMenuSource through the indexer, so a ProID listed in
        /// two groups keeps only the last one here; Contains, GetProModel, UpdateBadge and
        /// InitFavoriteSource all look programs up here.
        /// </summary>
        public Dictionary<string, MenuItemModel> Items = new Dictionary<string, MenuItemModel>();
        /// <summary>
        /// Server-side favorites keyed by ProID, rebuilt by InitFavoriteSource; in AppMode "2"
        /// ChangeMode marks items by whether their ProID is a key here.
        /// </summary>
        public Dictionary<string, MenuItemModel> Favorites = new Dictionary<string, MenuItemModel>();
        /// <summary>
        /// The favorites group that ShowFavorites inserts at the top of Source; it is kept so the
        /// next call can remove it before building a new one.
        /// </summary>
        public MenuModel FavoriteMenu;
        public MenuItemModel CurrentItem;

        public MyObservableCollection<MenuModel> Source { get; set; } = new MyObservableCollection<MenuModel>();
        public System.Collections.ObjectModel.ObservableCollection<MenuModel> FavoriteSource { get; set; } = new System.Collections.ObjectModel.ObservableCollection<MenuModel>();
        public Command FavoriteCommand { get { return new Command(ChangeMode); } }

        public string ModeButtonText { get; set; }
        public ImageSource ModeButtonIcon { get; set; }
        public bool IsFavoriteMode { get; set; } = false;
        /// <summary>
        /// InitMenuSource sets this to true as soon as it holds a response string, before parsing
        /// it.
        /// </summary>
        public bool IsSuccess = false;
        public bool IsLoading = false;
        /// <summary>
        /// Upper limit for the total app badge in UpdateBadge; the constructor replaces it with the
        /// "BadgeMax" setting when that setting parses as an int.
        /// </summary>
        public int BadgeMax = 99;
        /// <summary>
        /// One-shot flag: LoadServer sets it before re-running InitMenuSource, and InitMenuSource
        /// reads and clears it at the start, so that rerun does not start another background
        /// LoadServer.
        /// </summary>
        bool _SkipServerLoad = false;
        bool _IsNotifyVisible = false;

        string ApiUrl
        {
            get
            {
                // companyId and tenantId come from the user data and AppMode is sent as menuId;
                // the values are inserted as they are, with no URL escaping.
                return $"baseinfo/menuSetting/getUserTree?companyId={Common.UD.Datas.Get("companyId")}" +
                    $"&tenantId={Common.UD.Datas.Get("tenantId")}" +
                    $"&menuId={App.AppMode}";
            }
        }
        /// <summary>
        /// The key varies by user, company, host and mode, so switching any of them reads a
        /// different cached tree; user U1, company C1, host h and mode 1 give
        /// "U1_C1_h_MenuCache_1".
        /// </summary>
        string CacheName { get { return $"{Common.UD.NO_USER}_{Common.UD.NO_COMP}_{ApiRequest.Host}_MenuCache_{App.AppMode}"; } }

        public MenuPageModel()
        {
            // Every group added to Source gets this model as its Parent, including groups that
            // Search adds to a filtered copy, which point at that copy.
            Source.ChildAdded += (s, e) => { e.Parent = this; };
            // If Common.Xaml is null, TryParse gets null and fails, so BadgeMax stays at 99; a
            // non-numeric setting leaves it at 99 as well.
            if (int.TryParse(Common.Xaml?.GetSetting("BadgeMax", "99"), out int m))
            {
                BadgeMax = m;
            }
        }
        public async Task InitXaml()
        {
            // AppMode "2" loads the "UserHome" layout and every other mode loads "Home".
            var xaml = await XamlSettings.LoadFromCacheAsync(App.AppMode == "2" ? "UserHome" : "Home");
            Xaml = xaml;
        }
        public async Task InitMenuSource()
        {
            try
            {
                // The flag is copied and cleared before any await, so only this run skips the
                // background reload and the next call behaves normally.
                var skipServerLoad = _SkipServerLoad;
                _SkipServerLoad = false;
                IsLoading = true;
                Items.Clear();
                Source.Clear();
                // In AppMode "2" the mode button is reset to its non-favorite state on every
                // reload.
                if (App.AppMode == "2")
                {
                    ModeButtonIcon = "icon_bookmark";
                    ModeButtonText = "新增最愛";
                }
                var c_result = "";
                // When online with a cached tree, the cached data is shown at once and LoadServer
                // runs in the background without being awaited. When there is no cache, or the
                // device is offline, the method waits for LoadServer(false), which never triggers
                // a rerun.
                if (Common.IsOnline)
                {
                    c_result = await Cache.GetPropertieAsync(CacheName);
                    if (c_result.IsNull())
                    {
                        c_result = await LoadServer(false);
                    }
                    else
                    {
                        if (!skipServerLoad) _ = LoadServer();
                    }
                }
                else
                {
                    c_result = await LoadServer(false);
                }
                IsSuccess = true;
                // The response must be a JSON object with a "result" array; if it fails to parse,
                // the catch logs the error and Source stays cleared.
                var menus = JObject.Parse(c_result)["result"] as JArray;
                if (menus == null || menus.Count == 0)
                {
                    MessageBox.Show("無法取得到您的使用者資訊，請檢查權限或聯繫管理員");
                    return;
                }
                // An empty pid on the first node marks it as a single root, and its children
                // become the groups; [{pid:"", children:[A,B]}] yields the groups A and B.
                if (menus[0]["pid"].ToString().IsNull())
                {
                    menus = menus[0]["children"] as JArray;
                }
                // Top-level nodes with no "children" array are skipped, and so are nodes whose
                // "hidden" parses as true; values that are not booleans count as visible.
                menus.Each(jt =>
                {
                    var c_children = jt["children"] as JArray;
                    if (c_children == null || Boolean.TryParse(jt.GetValue("hidden"), out bool c_hidden) && c_hidden)
                    {
                        return;
                    }
                    var c_menu = new MenuModel { Title = jt["title"].Value() };
                    Source.Add(c_menu);
                    c_children.Each(cjt =>
                    {
                        if (Boolean.TryParse(cjt.GetValue("hidden"), out bool cc_hidden) && cc_hidden)
                        {
                            return;
                        }
                        var item = new MenuItemModel { Data = cjt.ToDictionary() };
                        // The notification program is not listed; it only switches the notify
                        // button on, and this method never sets it back to false.
                        if (item.ProID == "App_UserNotify")
                        {
                            IsNotifyVisible = true;
                            return;
                        }
                        c_menu.Items.Add(item);
                        // Assigning through the indexer means a duplicate ProID does not throw and
                        // the later item replaces the earlier one in Items.
                        Items[item.ProID] = item;
                    });
                    // A group whose children were all hidden, or held only the notify entry, is
                    // removed so no empty heading is shown.
                    if (c_menu.Items.Count == 0)
                    {
                        Source.Remove(c_menu);
                    }
                });
                // Modes other than "2" rebuild the locally cached favorites group here; mode "2"
                // loads server favorites through InitFavoriteSource instead.
                if (App.AppMode != "2")
                {
                    ShowFavorites();
                }
                // SetDebugMenus inserts at index 0, above the favorites group; for "devuser" it
                // inserts only after its cache await, which can be after SetBadge below has run.
                if (Common.IsDebug) SetDebugMenus(Source);
                SetBadge(Source);
            }
            catch (Exception ex) { Common.WriteError(ex); }
            finally
            {
                // Runs on every path, including the early return when the tree is empty, so
                // IsLoading cannot stay true.
                IsLoading = false;
            }
        }
        public async Task InitFavoriteSource()
        {

            try
            {
                Favorites.Clear();
                FavoriteSource.Clear();
                var count = 0;
                // Favorites are matched against Items, so the method polls up to 30 times at 500
                // ms (about 15 s) for InitMenuSource to fill it; if Items is still empty, every
                // favorite is dropped.
                while (Items.Count == 0 && count < 30)
                {
                    await Task.Delay(500);
                    count++;
                }
                // Each record's "menuId" holds a program object whose "url" is the ProID that is
                // looked up in Items.
                var favs = await A.Request.GetListAsync("baseinfo/userFavorite/getList?userId=" + Common.UD.Id, ApiMethod.NONE);
                var c_menu = new MenuModel { Title = "我的最愛" };
                favs.Each(d =>
                {
                    var c_program = d.Get("menuId").ToDictionary();
                    var c_extend = Items.Get(c_program.Get("url"))?.Data;
                    if (c_extend == null)
                    {
                        return;
                    }
                    // The server record id is stored as "fid" in the item's data next to the menu
                    // fields.
                    c_extend["fid"] = d.Get("id");
                    var item = new MenuItemModel { Data = c_extend };
                    // Favorites.ContainsKey drops repeated server records for the same program, so
                    // each ProID appears once in the group.
                    if (Items.ContainsKey(item.ProID) && !Favorites.ContainsKey(item.ProID))
                    {
                        c_menu.Items.Add(item);
                        Favorites[item.ProID] = item;
                    }
                });
                // The group is added even when no favorite matched, so FavoriteSource always ends
                // with exactly one group.
                FavoriteSource.Add(c_menu);
                SetBadge(FavoriteSource);
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }
        /// <summary>
        /// Returns the raw response; a response that fails CheckResult is returned without being
        /// cached, and the caller then tries to parse it.
        /// </summary>
        private async Task<string> LoadServer(bool hasCache = true)
        {
            var c_result = await A.Request.GetAsync(ApiUrl, "GET");
            if (!c_result.CheckResult())
            {
                return c_result;
            }
            if (Common.IsOnline)
            {
                // The cache write is not awaited.
                Cache.SetPropertieAsync(CacheName, c_result, "MenuCache");
            }
            // hasCache is true only for the background call made after cached data was shown. If
            // MenuLoadedRefresh is on, the menu is rebuilt from the cache with _SkipServerLoad
            // set, so the rebuild does not call LoadServer again.
            if (hasCache)
            {
                if (Common.Xaml.GetSetting("MenuLoadedRefresh").IsTrue())
                {
                    _SkipServerLoad = true;
                    InitMenuSource();
                }
            }
            return c_result;
        }
        /// <summary>
        /// An exception from any item stops the remaining items and is logged once.
        /// </summary>
        private void SetBadge(IList<MenuModel> sources)
        {
            try
            {
                sources.Each(m =>
                {
                    m.Items.Each(mi => mi.SetBadge());
                });
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }
        /// <summary>
        /// Builds a debug group with two fixed entries. For the "devuser" account it adds one entry
        /// per key of the cached "PreProid" dictionary, then inserts the group at the top of the
        /// given list.
        /// </summary>
        private async void SetDebugMenus(IList<MenuModel> sources)
        {
            var c_debugMenu = new MenuModel
            {
                Title = "特殊組",
                Items =
                 {
                     new MenuItemModel{ Title="特殊作業", PageType=typeof(TestPage) },
                     new MenuItemModel{ Title="前次程式", Handler=async ()=>
                     {
                         // Reads "PreProid" from the cache each time the entry is tapped and opens
                         // that program outside the main view.
                         var c_cmd = A.Common;
                         var c_proid = await Cache.GetPropertieAsync("PreProid");
                         var c_pro = c_cmd.CreateProgram(c_proid);
                         c_pro.IsOpenOnMain = false;
                         c_pro.Open();
                     } },
                 }
            };
            if (Common.UD?.NO_USER?.ToLower() == "devuser")
            {
                // The cached value is read as a dictionary of program id to title; each key
                // becomes one menu entry.
                var preProids = (await Cache.GetPropertieAsync("PreProid")).ToDictionary();
                if (preProids != null)
                {
                    foreach (var key in preProids.Keys)
                    {
                        c_debugMenu.Items.Add(new MenuItemModel
                        {
                            Title = preProids[key],
                            Handler = () =>
                            {
                                var c_cmd = A.Common;
                                var c_pro = c_cmd.CreateProgram(key);
                                c_pro.IsOpenOnMain = false;
                                c_pro.Open();
                            }
                        });
                    }
                }
            }
            sources.Insert(0, c_debugMenu);
        }
        /// <summary>
        /// Toggles favorite-edit mode. In AppMode "2", entering marks items from the server
        /// Favorites, and leaving restores badge display, reloads server favorites and calls
        /// Refresh. Other modes mark items from a locally cached ProID list and rebuild the
        /// favorites group when leaving.
        /// </summary>
        public async void ChangeMode()
        {
            try
            {
                IsFavoriteMode = !IsFavoriteMode;
                if (App.AppMode == "2")
                {
                    if (IsFavoriteMode)
                    {
                        ModeButtonIcon = "save";
                        ModeButtonText = "存檔";
                        Source.Each(m =>
                        {
                            m.Items.Each(mi => mi.SetFavorite(Favorites.ContainsKey(mi.ProID)));
                        });
                    }
                    else
                    {
                        ModeButtonIcon = "icon_bookmark";
                        ModeButtonText = "新增最愛";
                        Source.Each(m =>
                        {
                            m.Items.Each(mi =>
                            {
                                mi.IsBadgeTextVisible = true;
                                mi.IsBadgeIconVisible = false;
                                mi.BadgeBackgroundColor = Color.Red;
                                // The badge shows again only for items that have badge text, and
                                // it is drawn as a red text badge.
                                mi.IsBadgeVisible = !mi.BadgeText.IsNull();
                                mi.OnPropertyChanged("IsBadgeTextVisible", "IsBadgeIconVisible", "IsBadgeVisible", "BadgeBackgroundColor");
                            });
                        });
                        await InitFavoriteSource();
                        Refresh();
                    }
                    OnPropertyChanged("ModeButtonIcon", "ModeButtonText");
                    return;
                }
                var favs = await Cache.GetPropertieAsync(MenuModel.FavoriteCacheName);
                // A cached value that is not a list gives an empty list, so no item is marked as a
                // favorite.
                var proids = favs.IsList() ? favs.DeserializeObject<List<string>>() : new List<string>();
                foreach (var m in Source)
                {
                    foreach (var mi in m.Items)
                    {
                        // Entering the mode hides every badge and shows the favorite marker
                        // instead. Leaving shows the badge again only when Badge is above 0, so
                        // items at 0 stay hidden from the entry step.
                        if (IsFavoriteMode)
                        {
                            mi.IsBadgeVisible = false;
                            mi.SetFavorite(proids.Contains(mi.ProID));
                        }
                        else
                        {
                            mi.IsBadgeIconVisible = false;
                            if (mi.Badge > 0)
                            {
                                mi.IsBadgeVisible = true;
                            }
                            mi.OnPropertyChanged("IsBadgeIconVisible");
                        }
                        mi.OnPropertyChanged("IsBadgeVisible");
                    }
                }
                if (!IsFavoriteMode)
                {
                    // The list read above is passed in, so ShowFavorites does not read the cache a
                    // second time.
                    ShowFavorites(proids);
                }
                OnPropertyChanged("IsFavoriteMode");
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }
        /// <summary>
        /// Sums Badge over Items, so each ProID counts once even if it sits in several groups. With
        /// counts 60 and 70 the sum is 130, which is capped to BadgeMax (99) before going to the
        /// platform badge.
        /// </summary>
        public void UpdateBadge()
        {
            try
            {
                var count = 0;
                Items.Values.Each(i => { count += i.Badge; });
                var c_cmd = DependencyService.Get<CommonInterface>();
                if (count > BadgeMax)
                {
                    count = BadgeMax;
                }
                c_cmd.SetBadge(count);
            }
            catch (Exception ex) { Common.WriteError(ex); }
        }
        /// <summary>
        /// Favorite entries are separate MenuItemModel objects, so the program's item in Items and
        /// its copy in Favorites each need their own SetBadge.
        /// </summary>
        public void UpdateItemBadge(string proid)
        {
            if (proid.IsNull()) return;
            Items?.Get(proid)?.SetBadge();
            Favorites?.Get(proid)?.SetBadge();
        }
        /// <summary>
        /// Removes any earlier favorites group first, so repeated calls do not stack groups. When
        /// favs is null the cache is awaited, and because the method is async void, callers carry
        /// on before the group appears.
        /// </summary>
        public async void ShowFavorites(List<string> favs = null)
        {
            if (FavoriteMenu != null)
            {
                Source.Remove(FavoriteMenu);
                FavoriteMenu = null;
            }
            if (favs == null)
            {
                var fs = await Cache.GetPropertieAsync(MenuModel.FavoriteCacheName);
                favs = fs.IsList() ? fs.DeserializeObject<List<string>>() : new List<string>();
            }
            if (favs.IsNull()) return;
            FavoriteMenu = new MenuModel { Title = "我的最愛" };
            // FavoriteMenu was removed above, so its copies are not matched again. A ProID listed
            // in several groups adds one copy per occurrence.
            foreach (var m in Source)
            {
                foreach (var mi in m.Items)
                {
                    if (favs.Contains(mi.ProID))
                    {
                        FavoriteMenu.Items.Add(new MenuItemModel { Data = mi.Data });
                    }
                }
            }
            // The group is inserted at the top only when something matched; otherwise FavoriteMenu
            // is cleared so the next call has nothing to remove.
            if (FavoriteMenu.Items.Count > 0)
            {
                Source.Insert(0, FavoriteMenu);
            }
            else
            {
                FavoriteMenu = null;
            }
        }
        public bool Contains(string proid)
        {
            return Items.ContainsKey(proid);
        }
        public IModel GetProModel(string proid)
        {
            return Items.Get(proid);
        }
        /// <summary>
        /// The setter always raises a change notification so the notify button binding updates.
        /// </summary>
        public bool IsNotifyVisible
        {
            get => _IsNotifyVisible;
            set
            {
                _IsNotifyVisible = value;
                OnPropertyChanged("IsNotifyVisible");
            }
        }
        /// <summary>
        /// The full, unfiltered model: the original sets it to itself on first use, and filtered
        /// copies receive it when created, so every search filters the complete menu instead of the
        /// last result.
        /// </summary>
        MenuPageModel Org;
        public Command Search
        {
            get
            {
                return new Command(async (o) =>
                {
                    // When Common.TimeLimit(500, "Search") returns true, the call is dropped
                    // before doing anything.
                    if (await Common.TimeLimit(500, "Search"))
                    {
                        return;
                    }
                    try
                    {
                        if (Org == null)
                        {
                            Org = this;
                        }
                        // The command parameter must be a MyEntry; any other value causes a
                        // NullReferenceException, which the catch logs.
                        var name = (o as MyEntry).Text;
                        var parent = Parent;
                        // Empty text switches the page back to the full model, but only if it is
                        // not already bound.
                        if (name.IsNull())
                        {
                            if (parent.BindingContext != Org)
                            {
                                parent.BindingContext = Org;
                            }
                        }
                        else
                        {
                            var newModel = new MenuPageModel { Org = Org };
                            Org.Source.Each(s =>
                            {
                                var model = new MenuModel();
                                s.Items.Each(i =>
                                {
                                    // IndexOf(string) compares case-sensitively with the current
                                    // culture, so "Order" matches "Sales Order" but not "sales
                                    // order"; a match on Title or Title2 is enough.
                                    if (i.Title?.IndexOf(name) >= 0 || i.Title2?.IndexOf(name) >= 0)
                                    {
                                        model.Items.Add(i);
                                    }
                                });
                                // Only groups with at least one match are kept. They get no title,
                                // and they hold the same item objects as the full model.
                                if (model.Items.Count > 0)
                                {
                                    newModel.Source.Add(model);
                                }
                            });
                            // With no match at all the binding is left as it is, so the previous
                            // list stays on screen.
                            if (newModel.Source.Count == 0)
                            {
                                return;
                            }
                            parent.BindingContext = newModel;
                        }
                    }
                    catch (Exception ex) { Common.WriteError(ex); }

                });
            }
        }
        public Command Scan
        {
            get
            {
                return new Command(() =>
                {
                    Common.GetBarcode(async r =>
                    {
                        if (Org == null)
                        {
                            Org = this;
                        }
                        // The callback checks Org as well, so a scan works the same whether or not
                        // Search has run.
                        if (r.IsNull() || Org.Source == null)
                        {
                            return;
                        }
                        // The scanned text is turned into JSON and then a dictionary, and it must
                        // carry a "proid"; without one the scan is ignored.
                        var d = r.PackJson().ToDictionary();
                        var proid = d.Get("proid");
                        if (proid.IsNull())
                        {
                            return;
                        }
                        // The program must appear in one of Org's groups (favorites and debug
                        // groups included) before anything else is done.
                        var haveProgram = false;
                        foreach (var m in Org.Source)
                        {
                            foreach (var mi in m.Items)
                            {
                                if (mi.ProID == proid)
                                {
                                    haveProgram = true;
                                    break;
                                }
                            }
                            if (haveProgram)
                            {
                                break;
                            }
                        }
                        if (!haveProgram)
                        {
                            MessageBox.Show("未找到所屬程式或沒有相關權限");
                            return;
                        }
                        // Every "Datas" element whose comma-separated ProID list contains the
                        // program is applied in document order, and each one merges more values
                        // into d.
                        var record = await A.Request.GetXamlAsync("Scan");
                        if (!record.IsNull())
                        {
                            var record_d = XDocument.Parse(record);
                            foreach (var xRecord in record_d.Root.Elements("Datas"))
                            {
                                if (xRecord.Element("ProID").Value.Split(',').Contains(proid))
                                {
                                    // The Api template is filled from the scanned values before it
                                    // is requested.
                                    var c_api = xRecord.Element("Api")?.Value.Format(d);
                                    var c_format = xRecord.Element("Format")?.Value;
                                    var c_javascript = xRecord.Element("JavaScript")?.Value;
                                    if (!c_api.IsNull())
                                    {
                                        var c_data = await A.Request.GetDataAsync(c_api);
                                        var check = xRecord.Element("Check")?.Value;
                                        // A failed Check is treated the same as no data.
                                        if (check != null && !c_data.CheckFrom(check))
                                        {
                                            c_data = null;
                                        }
                                        // With no data, a FailMessage is shown and the scan stops;
                                        // without a FailMessage the scan goes on with d unchanged.
                                        if (c_data.IsNull())
                                        {
                                            var c_fail = xRecord.Element("FailMessage")?.Value;
                                            if (c_fail != null)
                                            {
                                                MessageBox.Show(c_fail);
                                                return;
                                            }
                                        }
                                        if (!c_data.IsNull())
                                        {
                                            if (!c_format.IsNull())
                                            {
                                                // A Format template is filled from the fetched data,
                                                // parsed and merged into d; without a Format the raw
                                                // data is merged.
                                                d = d.Blend(c_format.PackJson().Format(c_data).ToDictionary());
                                            }
                                            else
                                            {
                                                d = d.Blend(c_data);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!c_format.IsNull())
                                        {
                                            // Without an Api, the Format text is merged into d as
                                            // it is.
                                            d = d.Blend(c_format);
                                        }
                                    }
                                    if (!c_javascript.IsNull())
                                    {
                                        // The script gets d as its Data, with the raw scanned text
                                        // under "result"; only a JSON return value is merged back.
                                        var js = new MyJavaScript { Data = d };
                                        d["result"] = r;
                                        var c_result = js.Execute(c_javascript);
                                        if (c_result.IsJson())
                                        {
                                            var new_d = c_result.ToDictionary();
                                            d = d.Blend(new_d);
                                        }
                                    }
                                }
                            }
                        }
                        // A JSON "query" opens the program with its Query page fields pre-filled.
                        // Otherwise a "pageid" pushes that page directly, and anything that does
                        // not finish either route falls through to Program.Open.
                        var query = d.Get("query");
                        if (query != null && query.IsJson())
                        {
                            var prog = await ProgramSettings.CreateAsync(proid, true);
                            Common.CurrentPro = prog;
                            var page = prog.PageSettings.Get("Query");
                            if (page != null && page.Fields != null)
                            {
                                var new_d = query.ToDictionary();
                                foreach (var f in page.Fields.Values)
                                {
                                    var v = new_d.Get(f.Field);
                                    // Only non-empty scanned values replace a field's configured
                                    // default; every other field keeps its own.
                                    if (v != null && v.Length > 0)
                                    {
                                        f.DefaultType = DefaultType.Content;
                                        f.DefaultValue = v;
                                    }
                                }
                            }
                            var c_pro = A.Common.CreateProgram(proid);
                            c_pro.Pro = prog;
                            var nav = Parent.Navigation;
                            var view = await c_pro.GetPage();
                            // The push is not awaited, and the callback returns right away.
                            nav.PushAsync(view);
                            return;
                        }
                        else
                        {
                            var pageId = d.Get("pageid");
                            if (pageId != null)
                            {
                                var prog = await ProgramSettings.CreateAsync(proid, true);
                                var setting = (Common.CurrentPro = prog).PageSettings.Get(pageId);
                                if (setting != null)
                                {
                                    DataState? state = null;
                                    // "state" is parsed with Enum.TryParse, which accepts a member
                                    // name (case-sensitive) or a number. A "Head" page without a
                                    // valid state opens as New.
                                    if (Enum.TryParse(d.Get("state"), out DataState ds))
                                    {
                                        state = ds;
                                    }
                                    if (pageId == "Head" && state == null)
                                    {
                                        state = DataState.New;
                                    }
                                    var c_parent = Parent.Navigation;
                                    if (setting.Fields?.Count > 0)
                                    {
                                        foreach (var f in setting.Fields.Values)
                                        {
                                            var v = d.Get(f.Field);
                                            if (v != null && v.Length > 0)
                                            {
                                                f.DefaultType = DefaultType.Content;
                                                f.DefaultValue = v;
                                            }
                                        }
                                    }
                                    var c_page = setting.GetPage(d, state: state);
                                    await c_parent.PushAsync(c_page);
                                    var pageTitle = d.Get("pageTitle");
                                    if (pageTitle != null)
                                    {
                                        c_page.Title = pageTitle;
                                    }
                                    // Form data is applied 1.5 s after the push. If the page is
                                    // not an XmlTemplatePage, or has no IForm view, d is not
                                    // applied.
                                    await Task.Delay(1500);
                                    if (c_page is XmlTemplatePage xmlPage)
                                    {
                                        var content = xmlPage.Content.FindView<IForm>();
                                        content?.SetFormData(d);
                                    }
                                    Common.WriteLine("Scan Data:", d);
                                    return;
                                }
                            }
                        }
                        // Reached when there was no query and no pageid, or when the pageid is not
                        // among the program's page settings.
                        Program.Open(proid);
                    });
                });
            }
        }
        public Command Notify
        {
            get
            {
                return new Command(() =>
                {
                    // Opens the "PushNotification" page through Home; nothing happens when Home is
                    // null.
                    Common.Home?.OpenProgram(new SimpleTemplatePage("PushNotification"));
                });
            }
        }
    }
}
