/*
 * Resolves a program id into a Xamarin.Forms page and shows it, either through the home screen or
 * by pushing it onto a navigation stack. GetPage works out the program type, from home data or
 * else a menu request, and loads settings through InitPro. It then builds a page class chosen by
 * that type and hands it the settings, control maps and page id. Open, OpenPage and OpenFormId
 * wrap this in a progress box closed in finally, and they log exceptions and return null instead
 * of throwing. InitPro writes Common.CurrentPro, which later steps read. PushNotification waits
 * until the home screen is ready before opening.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using ObdeTec.Controls;
using ObdeTec.Views;
using ObdeTec.Views.Api;
using ObdeTec.Views.Special;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;

namespace ObdeTec.Models
{
    /// <summary>
    /// 程序配置
    /// </summary>
    public class Program
    {
        public string ProID;
        /// <summary>
        /// Selects the page class in GetPage; when null it is looked up from home data, then from
        /// the menu service.
        /// </summary>
        public string ProType;
        /// <summary>
        /// When set, it is passed to the built page through SetPageID, and in OpenFormId it picks
        /// the display page settings.
        /// </summary>
        public string PageID;
        public string Field;
        /// <summary>
        /// True routes pages to Common.Home.OpenProgram and records the program as most recent;
        /// false pushes them on Navigation.
        /// </summary>
        public bool IsOpenOnMain = true;
        /// <summary>
        /// Values overlaid on the query page defaults in InitPro; null skips the defaults lookup
        /// entirely.
        /// </summary>
        public Dictionary<string, string> QueryParameters;
        /// <summary>
        /// Loaded settings; GetPage calls InitPro only while this is null, so a preset instance is
        /// reused.
        /// </summary>
        public ProgramSettings Pro;

        public Program(string proid = null)
        {
            ProID = proid;
        }

        public event EventHandler<ValueEventArgs<Page>> BeforeOpen;


        public ControlMapList Maps { get; set; }

        public DataState State { get; set; }

        public INavigation Navigation
        { 
            // With nothing assigned, falls back to the navigation of the last page recorded in
            // Common.PageInfo.
            get => _Navigation ?? ((NavigableElement)Common.PageInfo.LastPage).Navigation; 
            set => _Navigation = value; 
        }
        INavigation _Navigation;


        public static ApiPermission GetApiPermission(string proid)
        {
            // Reads the userPermission entry from the home model's data for this program; a null
            // home, model or program model passes null to ApiPermission.
            return new ApiPermission( Common.Home?.Model?.GetProModel(proid)?.Data.Get("userPermission"));
        }

        public virtual async Task<Page> GetPage() 
        {
            try
            {
                MessageBox.OpenProgress();
                // Type lookup goes cheapest first: the home screen's cached data, then a request
                // to the menu service with the id as url.
                if (ProType.IsNull() && Common.Home != null)
                {
                    ProType = Common.Home.GetData(ProID).Get("proType");
                }

                if (ProType.IsNull())
                {
                    var d = await Request.GetDataAsync("baseinfo/menu/getAll?url=" + ProID);
                    ProType = d.Get("proType");
                }

                if (Pro == null)
                {
                    await InitPro(ProID);
                }

                Page page = null;

                switch (ProType)
                {
                    case "Tree":
                        page = new TreeErectPage(Pro);
                        break;
                    case "Tree2":
                        page = new TreePage(Pro);
                        break;
                    case "Xaml":
                        page = new XmlTemplatePage(Pro);
                        break;
                    case "Xaml2":
                        // The path comes from settings, else from the list page's NextPageID, and
                        // is split on dots, so "Orders.Detail" gives view Orders and template
                        // Detail; with no path the switch leaves page null.
                        var path = Pro.Path;
                        if (path.IsNull()) path = Pro.GetPageSetting(PageIDType.List)?.NextPageID;
                        if (path.IsNull()) break;
                        var ns = path.Split('.');
                        page = new SimpleTemplatePage(ns.Get(0), ns.Get(1), null);
                        break;
                    case "Schedule":
                        page = new SchedulePage3(Pro);
                        break;
                    case "OnlyNew":
                        // Uses Common.CurrentPro rather than Pro, opens its head page in New state
                        // and stores it as ReturnPage; with no head page null is returned at once,
                        // and finally still closes the progress box.
                        var p1 = Common.CurrentPro?.GetPageSetting(PageIDType.Head);
                        if (p1==null) return null;
                        p1.State = DataState.New;
                        var ip1 = p1.GetPage();
                        ip1.Pro = Common.CurrentPro;
                        page =  Common.CurrentPro.ReturnPage = ip1;
                        break;
                    case "Special":
                        path = Pro.Path;
                        if (path.IsNull()) path = Pro.GetPageSetting(PageIDType.List)?.NextPageID;
                        // A bare name without a dot is qualified with the ObdeTec.Views.Special
                        // namespace before reflection; a type that is not found or is not a Page
                        // falls back to an XmlTemplatePage.
                        if (path?.IndexOf(".") == -1) path = "ObdeTec.Views.Special." + path;
                        var t = Type.GetType(path);
                        object s = null;
                        if (t != null) s = Activator.CreateInstance(t);
                        if (s is Page p) page = p;
                        else page = new XmlTemplatePage(Pro);
                        break;
                    case "Report":
                        // The query page takes the program name as title; on submit it collects
                        // the query form values and pushes a ReportPage that posts them to
                        // Pro.Path.
                        Pro.GetPageSetting(PageIDType.Query).PageName = Pro.ProName;
                        var qp = new QueryPage{ IsQueryPop = false};
                        qp.OnSubmit = () =>
                        {
                            var data = Pro.GetFormDatas(PageIDType.Query);
                            var showPage = new ReportPage { Title = Pro.ProName };
                            qp.Navigation.PushAsync(showPage);
                            showPage.PostData(Pro.Path, data);
                        };
                        page = qp;
                        break;
                    case "Table":
                        page = new TableListPage(Pro);
                        break;
                    case "Chart":
                        page = new ChartPage(Pro);
                        break;
                    // Any unlisted type, including a null one, ends up as a list page.
                    default:
                        page = new ListPage(Pro);
                        break;
                }

                // Settings are assigned after construction, so pages built by reflection also get
                // Pro; Maps already set by the page are kept.
                if (page is IContentPage ip)
                {
                    ip.Pro = Pro;
                    if (ip.Maps == null) ip.Maps = Maps;
                    if (!PageID.IsNull()) ip.SetPageID(PageID);
                }

                return page;
            }
            catch (Exception e)
            {
                // Errors are logged and the caller sees a null page.
                WelretraCommon.Essentials.Common.WriteError(e);
                return null;
            }
            finally
            {
                MessageBox.CloseProgress();
            }

        }


        public virtual async Task InitPro(string proid=null)
        {
            try
            {
                // Passing an id overwrites ProID; omitting it reuses the current one.
                if (proid == null) proid = ProID;
                else ProID = proid;

                // Page and API caches are cleared on every call, even when Pro is already loaded.
                IContentPage.ClearPages();
                ApiRequest.ClearCache();
                if (Pro == null)
                {
                    Pro = await ProgramSettings.CreateAsync(proid, true);
                }

                // Publishes the settings as the current program; GetPage's OnlyNew case and
                // OpenFormId read it.
                Common.CurrentPro = Pro;
                Pro.Clear(false);
                if (QueryParameters != null)
                {
                    // Query defaults are fetched, QueryParameters are blended over them, and the
                    // result is written back to the query page.
                    var datas = await Pro.GetDefaultValuesAsync(PageIDType.Query.ToString());
                    datas = datas.Blend(QueryParameters);
                    Pro.SetValues(datas, PageIDType.Query.ToString());
                } 
            }
            catch (Exception e)
            {
                // Failures are swallowed, so callers continue with whatever Pro holds.
                WelretraCommon.Essentials.Common.WriteError(e);
            }
        }

        /// <summary>
        /// 同一个Program只能同时打开一个程序
        /// </summary>
        /// <returns></returns>
        public virtual async Task<Page> Open()
        {
            try
            {
                MessageBox.OpenProgress();
                var page = await GetPage();
                if (page != null)
                {
                    // BeforeOpen fires only for a non-null page and before it is shown, so
                    // handlers can adjust it.
                    BeforeOpen?.Invoke(this, new ValueEventArgs<Page>(page));
                    if (page is IContentPage ip && ip.Maps == null)
                    {
                        ip.Maps = Maps;
                    }

                    if (IsOpenOnMain)
                    {
                        await Common.Home.OpenProgram(page);
                    }
                    else
                    {
                        await Navigation.PushAsync(page);
                    }
                }

                return page;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                return null;
            }
            finally
            {
                MessageBox.CloseProgress();
                // Runs even after a failure or a null page, so the id is recorded whenever
                // IsOpenOnMain holds; the name falls back to 未知.
                if (IsOpenOnMain) SetPrePro(ProID, Pro?.ProName ?? "未知");
            }
        }


        //最近应用
        public static async void SetPrePro(string proid, string name)
        {
            // Persists only the id, under the PreProid cache key; being async void, Open does not
            // wait for the write.
            await Cache.SetPropertieAsync("PreProid", proid);
        }


        public virtual async Task<Page> OpenFormId(string id)
        {
            try
            {
                // An id that IsNull reports as empty returns null before the progress box opens.
                if (id.IsNull())
                {
                    return null;
                }

                MessageBox.OpenProgress();

                if (IsOpenOnMain)
                {
                    // On main, navigation is bound to the home screen; a home that is not a
                    // NavigableElement aborts with null.
                    if (Common.Home is not NavigableElement ne) return null;
                    Navigation = ne.Navigation;
                }

                var pro = Common.CurrentPro;
                // Reuses the current settings when they belong to this program, otherwise loads
                // them, then makes them current.
                if (pro?.ProID !=ProID) pro =await ProgramSettings.CreateAsync(ProID, true);
                if (pro == null) return null;
                Common.CurrentPro = pro;

                PageSettings listPage ;
                // Picks the page whose id is used to fetch the record: the tree page for tree
                // programs, the list page otherwise.
                switch (pro.ProType)
                {
                    case ObdeTec.ProType.Tree:
                        listPage = pro.GetPageSetting(PageIDType.Tree);
                        break;
                    case ObdeTec.ProType.Special:
                        // Special programs whose page implements IDataPage show the record
                        // themselves, and null is returned.
                        if (await GetPage() is IDataPage page)
                        {
                            page.ShowData(new ShowDataRequest() { Id = id }, Navigation);
                            return null;
                        }
                        else
                        {
                            listPage = pro.GetPageSetting(PageIDType.List);
                        }
                        break;
                    default:
                        listPage = pro.GetPageSetting(PageIDType.List);
                        break;
                }
             
                var data = await Request.GetData(Pro, new Dictionary<string, string> { { "id", id } },
                    listPage.PageID);

                if (!data.IsNull())
                {
                    //拿到 id,跳转到显示页面
                    PageSettings page;
                    // Display page priority: the explicit PageID, then the list page's NextPage,
                    // then the Show page.
                    if (!PageID.IsNull())  page = pro.PageSettings.Get2<string,PageSettings>(PageID);
                    else page = listPage.NextPage;
                    if (page == null) page = pro.GetPageSetting(PageIDType.Show);

                    if (page != null)
                    {
                        // Click triggers run with the fetched record before the page is built and
                        // are not awaited.
                        listPage?.Trigger?.RunTriggersAsync(TriggerType.Click, data);
                        var ip = page.GetPage(data, false);
                        if (ip != null)
                        {
                            ip.Pro = pro;
                            if (IsOpenOnMain)
                            {
                              // On main the stack is popped to root first, so the record page sits
                              // directly above home.
                              await Navigation.PopToRootAsync();
                            }
                            await Navigation.PushAsync(ip);
                            return ip;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
            }
            finally
            {
                MessageBox.CloseProgress();
            }

            return null;
        }

         
        public virtual Task<Page> OpenFormData(Dictionary<string, string> data)
        {
            return Open();
        }

        public virtual async Task<Page> OpenPage(string pageid, DataState? state = null )
        {
            try
            {
                MessageBox.OpenProgress();
                // Settings are re-initialised on every call, which also clears page and API
                // caches, before the page is looked up by id.
                await InitPro(ProID);
                var ps = Pro.PageSettings.Get2<string, PageSettings>(pageid);
                // An unknown page id gives null and nothing is shown; a null state is passed
                // through unchanged.
                var page = ps?.GetPage(state: state);
                if (page != null)
                {
                    BeforeOpen?.Invoke(this, new ValueEventArgs<Page>(page));
                    if (IsOpenOnMain)
                    {
                        await Common.Home.OpenProgram(page);
                    }
                    else await Navigation.PushAsync(page);
                }

                return page;
            }
            catch (Exception e)
            {
                WelretraCommon.Essentials.Common.WriteError(e);
                return null;
            }
            finally
            {
                MessageBox.CloseProgress();
            }
        }


        public virtual void PushNotification(IDictionary<string, string> d)
        {
            // An empty payload is ignored.
            if (d.IsNull())
            {
                return;
            }
            // If home is not ready yet, opening is deferred to the OnHomeReady event.
            if(Common.Home?.IsReady == true) OpenFromNotification();
            else
            {
                AppEvent.OnHomeReady += OnHomeReady;
            }


            void OpenFromNotification()
            {
                //只尝试打开，失败不提示
                Common.MainInvoke(async () =>
                {
                    try
                    {
                        var proid= d.Get("proId");
                        var path = d.Get("path");
                        // The PushMap XAML can remap the target: under an element named after
                        // proId, a Path element suffixed with App.AppMode replaces the path,
                        // otherwise a Proid element with that suffix replaces the proid.
                        var xml = await Request.GetXamlAsync("PushMap");
                        if (!xml.IsNull())
                        {
                            var proEle = XDocument.Parse(xml)
                                .Root?
                                .Element(proid);
                            if (proEle !=null)
                            {
                                if (proEle.Element("Path"+App.AppMode)?.Value is { } pth)
                                {
                                    path = pth;
                                }else  if (proEle.Element("Proid"+App.AppMode)?.Value is { } pid)
                                {
                                    proid = pid;
                                }
                            }
                        }

                        // A path opens a SimpleTemplatePage directly, split into a view and an
                        // optional template, with the id passed as data; without one, the program
                        // is opened by proid, id and pageId.
                        if (! path.IsNull())
                        {
                            var ss = path.Split('.');
                            var view = ss[0];
                            string template = null;
                            if (ss.Length > 1) template = ss[1];
                            var stp = new SimpleTemplatePage(view, template, new Dictionary<string, string>{["id"]=d.Get("id")});
                            if (Common.Home is NavigableElement ne)
                            {
                                await ne.Navigation.PopToRootAsync();
                                await ne.Navigation.PushAsync(stp);
                            }
                            else Common.Home.OpenProgram(stp);
                        }
                        else
                        {
                            if (!proid.IsNull())
                            {
                                OpenProgramFromId(proid, d.Get("id"), d.Get("pageId"));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e);
                    }

                }, nameof(PushNotification));
                return;
            }

            void OnHomeReady(object s, EventArgs e)
            {
                OpenFromNotification();
            }
        }


        #region 静态方法

        /// <summary>
        /// The enum name is used as the page id.
        /// </summary>
        public static Task<Page> Open(string proid, PageIDType pageType) => Open(proid, pageType.ToString());

        /// <summary>
        /// Both static openers set PageID so GetPage can pass it on to the built page.
        /// </summary>
        public static Task<Page> Open(string proid, string pageid = null)
        {
            var program = A.Common.CreateProgram(proid);
            program.PageID = pageid;
            return program.Open();
        }

        /// <summary>
        /// Being async void, callers cannot await it or see its result; errors are logged inside
        /// OpenFormId.
        /// </summary>
        public static async void OpenProgramFromId(string proid,string id=null,string pageid=null)
        {
            var program = A.Common.CreateProgram(proid);
            program.PageID = pageid;
            await program.OpenFormId(id);
        }

        #endregion
    }
}
