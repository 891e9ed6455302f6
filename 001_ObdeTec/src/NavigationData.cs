/*
 * Describes one navigation request, which can be configured by an XElement whose children Name,
 * Target, NoCache, Api, State, Template, Title, SetValues, PageID and RefreshCurrent steer it.
 * Push first awaits Init, which fills a missing Name and Target from the element, loads rows from
 * an Api address formatted with the data, and applies the template's data formatting. It then
 * chooses the page to open by Target and pushes it on the given or current navigation stack.
 * Exceptions raised anywhere in Push are written to the error log instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Reflection;
using Xamarin.Forms;
using WelretraCommon;
using ObdeTec.Views;
using ObdeTec.Views.Api;

namespace ObdeTec
{
    public class NavigationData
    {
        public string Target;
        public Dictionary<string, string> Data;
        public List<Dictionary<string, string>> Datas;
        public string Name;
        public string PageID;
        public bool IsNoCache;
        private XamlSettings _Xaml;
        public XamlSettings Xaml
        {
            // Without settings of its own, the current project's settings are used.
            get { return _Xaml ?? Common.CurrentPro?.Xaml; }
            set { _Xaml = value; }
        }
        private XmlTemplate _Xt;
        public XmlTemplate Xt
        {
            get => _Xt;
            // Assigning a template also takes over its Xaml settings.
            set { _Xt = value; Xaml = _Xt.Xaml; }
        }
        /// <summary>
        /// Write-only: copies the model's data dictionary, and a null model sets Data to null.
        /// </summary>
        public DynamicModel Model { set { Data = value?.Data; } }
        public INavigation Navigation { get; set; }
        public XElement Element;
        public async Task Init()
        {
            var el = Element;
            // Without an element, the fields set directly are used as they are and no data
            // formatting runs.
            if (el == null) return;
            if (Name.IsNull())
                Name = el.Element("Name")?.Value;
            if (Target.IsNull())
                Target = el.Element("Target")?.Value;

            // Only the presence of a NoCache child counts; its content is ignored.
            IsNoCache = el.Element("NoCache") != null;
            var api = el.Element("Api")?.Value;
            if (!api.IsNull())
            {
                // The Api text is formatted with the navigation data when it exists, otherwise
                // with the template page model's data.
                if (!Data.IsNull())
                    api = StringFormat.Format(api, Data);
                else
                    api = StringFormat.Format(api, Xt?.PageModel.Data);

                List<Dictionary<string, string>> ds = null;
                // The request runs through Common.TaskRun, and the rows are passed back by
                // assignment inside the lambda.
                await Common.TaskRun(() =>
                {
                    ds = A.Request.GetList(api);
                });
                // More than one row goes to Datas for a list page; otherwise Data is taken from
                // ds.One().
                if (ds.Count > 1)
                    Datas = ds;
                else
                    Data = ds.One();
            }
            // Formatting runs on a DynamicModel wrapper and its Data is written back afterwards.
            var model = new DynamicModel() { Data = Data };
            Xt?.DataFormat(el, model);
            Data = model.Data;
        }
        public DataState? State
        {
            get
            {
                var v = Element?.Element("State")?.Value;
                DataState? state = null;
                // State must be a DataState name; when it is missing or cannot be parsed the
                // result is null, and the target pages keep their own state.
                if (!v.IsNull() && Enum.TryParse<DataState>(v, out var vs))
                    state = vs;
                return state;
            }
        }
        public async Task Push()
        {
            try
            {
                await Init();
                if (!Target.IsNull())
                {
                    // Falls back to the current page's navigation when none was given.
                    Navigation = Navigation ?? Common.PageInfo.CurrentPage.Navigation;
                    var state = State;
                    switch (Target)
                    {
                        case "LoginPage":
                            await Navigation.PushAsync(new LoginPage());
                            break;
                        case "XmlTemplate":
                            var fn = Element.Element("Template")?.Value;
                            XmlTemplatePage xtpage;
                            // Template names a child of the Xaml root. When that child exists the
                            // page is built from it, otherwise from Name.
                            if (!fn.IsNull() && Xaml?.Root.Element(fn) != null)
                                xtpage = new XmlTemplatePage(Xaml.Root.Element(fn), Data);
                            else
                                xtpage = new XmlTemplatePage(Name, Data);
                            xtpage.Title = Element.Element("Title")?.Value.Format(Data);
                            // Multiple Api rows are handed to the template and bound before the
                            // page is pushed.
                            if (Datas != null)
                            {
                                xtpage.Template.Datas = Datas;
                                xtpage.Template.BindingDatas();
                            }
                            await Navigation.PushAsync(xtpage);
                            break;
                        case "NextPage":
                            var pager = Common.CurrentPro.PageSetting.NextPage;
                            if (pager == null) break;
                            // The refresh handler is registered before the next page is built.
                            RefreshCurrent(pager.PageID);
                            if (state != null)
                                pager.State = state.Value;

                            var ppage = pager.GetPage(Data, IsNoCache);
                            var sets = Element?.Element("SetValues")?.Value;
                            if (!sets.IsNull())
                            {
                                // SetValues is formatted with Data, deserialized, and applied only
                                // when the next page is an EditApiPage.
                                if (ppage is EditApiPage apage)
                                    apage.Pro.SetValues(sets.Format(Data).Deserialize(), true);
                            }
                            await Navigation.PushAsync(ppage);
                            break;
                        case "ProPage":
                            var pages = Common.CurrentPro.PageSettings;
                            var pid = Element?.Element("PageID")?.Value;
                            var page = pages.Get2(pid);
                            if (page == null) break;
                            if (state != null)
                                page.State = state.Value;
                            RefreshCurrent(page.PageID);
                            var ppage2 = page.GetPage(Data, IsNoCache);
                            var sets2 = Element?.Element("SetValues")?.Value;
                            var data = Data;
                            if (!sets2.IsNull())
                                data = Data.Blend(sets2.Format(Data).Deserialize());
                            ppage2?.Pro?.SetValues(data, page.PageID);
                            await Navigation.PushAsync(ppage2);
                            break;

                        default:
                            // Any other Target is treated as a type name in this assembly; only
                            // instances that are Pages are pushed, and anything else is ignored.
                            if (Assembly.GetExecutingAssembly().CreateInstance(Target) is Xamarin.Forms.Page tpage)
                                await Navigation.PushAsync(tpage);
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        private void RefreshCurrent(string pageid)
        {
            var fresh = Element?.Element("RefreshCurrent");
            var cp = Common.PageInfo.CurrentPage2;
            var pro = Common.CurrentPro;
            // Does nothing unless the element has RefreshCurrent and both a current page and a
            // current project exist.
            if (pro == null || cp == null || fresh == null)
                return;

            // Registers an AfterSave handler for the target page ID, marked IsSingle.
            Common.CurrentPro.Event.AddEvent(EventType.AfterSave, new ProEvents.ProEventData()
            {
                PageID = pageid,
                IsSingle = true,
                Action = () =>
                {
                    // cp is captured now, so the page that was current when navigating is the one
                    // reloaded with its data after the target saves.
                    cp.RefreshCurrent(cp.Data);
                }
            });
        }
    }
}
