/*
 * Loads named XML configuration documents and answers lookups against them: XAML fragments,
 * settings, colors, texts, icons, events and typed values. The XML comes from A.Request or from a
 * property cache. The parsed XDocument is kept in Doc, and Root usually points at the child named
 * after ApiRequest.Host. Loading by name goes through Refresh or CreateAsync. Both first reuse an
 * instance held by an open IContentPage or the static XamlCaches list, unless the system setting
 * AlwaysNewXaml is true. LoadFromCacheAsync returns a cached copy at once and, when online,
 * refreshes that same object in the background, then posts "<name>_XamlLoaded" through
 * MessagingCenter. SystemSettings loads the "System" document, copies its values into static API
 * and style settings, and then loads the Pages, Controls and package documents into Common.
 * XamlSettingsExtend builds Views from an element's child XAML, rewriting it for binding or
 * formatting first.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec
{
    /// <summary>
    /// 程序配置类
    /// <para>程序可配置的操作都可封装在此类</para>
    /// 可直接转换成String 是xaml初始化数据
    /// 
    /// </summary>
    public class XamlSettings
    {
        #region 其它配置参数

        #region 保存大部分需要引用对像


        /// <summary>
        /// Xaml格式
        /// when Refresh isXMLPage waring
        /// </summary>
        public XDocument Doc;

        /// <summary>
        /// 载入的xaml名称
        /// </summary>
        public string XamlName;

        /// <summary>
        /// Result of the last load. Refresh sets it from Parse, or to true on reuse. CreateAsync
        /// sets it from the response length. LoadFromCacheAsync and LoadSystem set it to true when
        /// XML was found.
        /// </summary>
        public bool IsSuccess;

        /// <summary>
        /// 是否使用本地缓存 默认使用
        /// </summary>
        public bool IsCacheLoaded;

        /// <summary>
        /// Explicit root; while null the getter falls back to the whole document root.
        /// </summary>
        XElement _Root;
        /// <summary>
        /// 初始化的Xaml<para> 如 新闻 RootName为Cat根节点</para>
        /// </summary>
        public XElement Root { 
            set { _Root = value; }
            get
            {
                // Assigning null, as Refresh does when Doc has no element named after the host,
                // makes every lookup run against Doc.Root instead, or return nothing when Doc is
                // null too.
                return _Root ?? Doc?.Root;
            }
        }

        #endregion
        /// <summary>
        /// 允许使用缓存 缓存生命周期存在于app周期
        /// </summary>
        public bool IsAllowCache = true;

        #endregion
        /// <summary>
        /// 创建每个界面的配置类
        /// </summary>
        public XamlSettings()
        {

        }
        /// <summary>
        /// 使用加密xml创建
        /// </summary>
        /// <param name="name"></param>
        public XamlSettings(string name,bool isAllowCache=true)
        {
            // XamlName must be set before Refresh, which does nothing for an empty name.
            this.XamlName = name;
            // Set before Refresh so the cache check inside it sees the caller's choice.
            IsAllowCache = isAllowCache;
            // Runs a synchronous request inside the constructor when no reusable instance is
            // found.
            Refresh();
        }
        /// <summary>
        /// 可以直接转成string 即是xaml配置
        /// </summary>
        /// <param name="xml"></param>
        public static implicit operator XamlSettings(string xml)
        {
            // Null or empty input yields a null settings object rather than an empty one.
            XamlSettings set = null;
            if (!xml.IsNull())
            {
                // Trimming lets XML with leading whitespace still be recognised by its first '<'.
                xml = xml.Trim();
                if (xml.StartsWith("<"))
                {
                    // Inline XML is parsed without choosing a host child, so Root stays unset and
                    // lookups use the document root, for example "<Root><Main>…</Main></Root>".
                    set = new XamlSettings();
                    set.Parse(xml);
                }
                else
                {
                    // Any other text is taken as a document name such as "Pages" and loaded
                    // through Refresh.
                    set = new XamlSettings(xml);
                }
            }
            return set;
        }
        /// <summary>
        /// 刷新 根据缓存和net取回数据 置 Doc值
        /// </summary>
        /// <returns></returns>
        public bool Refresh()
        {
            try
            {
                if (!XamlName.IsNull())
                {
                    if (IsAllowCache)//先获取本镜像路径 若没有才取缓存下的
                    {
                        // Returns an instance already held by an open page or by XamlCaches; see
                        // GetLocalXamlSettings for when this is skipped.
                        var set = GetLocalXamlSettings(XamlName); //get cache
                        if (set != null)
                        {
                            // Doc and Root are copied by reference, so both instances share one
                            // XDocument and a SetSetting on either is seen by both.
                            Doc = set.Doc;
                            Root = set.Root;
                            return IsSuccess = true;
                        }
                    }
                    // Network fetch runs only when no reusable instance was found or caching is
                    // disabled.
                    string xml = A.Request.GetXaml(XamlName);
                    if (!xml.IsNull())
                    {
                        // Parse leaves Doc unchanged on failure, so IsSuccess is the only sign
                        // that this response was rejected.
                        IsSuccess = Parse(xml);
                        // Selects the section for the current API host, e.g. Doc.Root/<Host>. A
                        // missing section leaves Root falling back to the document root.
                        Root = Doc?.Root?.Element(ApiRequest.Host);
                        // Registers this instance for reuse by later loads of the same name.
                        AddCache();
                        return IsSuccess;
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            // Empty name, empty response and any exception all end here with IsSuccess reset to
            // false.
            return IsSuccess = false;
        }
        /// <summary>
        /// 获取指定名称的xaml 用于生成ui界面
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetXaml(string name)
        {
            if (!name.IsNull())
            {
                // Looks only at direct children of Root, not deeper descendants.
                XElement e = Root?.Element(name);
                if (e != null)
                {
                    // With child elements, only the first child node is taken, so sibling nodes
                    // after it are ignored.
                    if (e.HasElements)
                    {
                        // XamlParse adds the Forms, XAML and my namespace declarations the stored
                        // fragment may omit.
                        return XamlParse(e.FirstNode.ToString());
                    }
                    else
                    {
                        // Without child elements, the element's text is used, e.g. XAML stored as
                        // escaped text or CDATA. XamlParse returns text not starting with '<'
                        // unchanged.
                        return XamlParse(e.Value);
                    }
                }
            }
            // Empty name, missing element or unparsable fragment all give null.
            return null;
        }
        /// <summary>
        /// 获取页面xaml
        /// </summary>
        /// <param name="name">名称</param>
        /// <returns>Xaml</returns>
        public string GetPageXaml(string name)
        {
            string xml = GetXaml(name);
            // Falls back to the shared Pages document when this document has no such entry.
            if (xml.IsNull()) xml = Common.PageXaml?.GetXaml(name);
            return xml;
        }
        /// <summary>
        /// 获取页面xaml的XML节点对像
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public XElement GetPageElement(string name)
        {
            XElement e= Root?.Element(name);
            // Same fallback as GetPageXaml, but returns the element itself so callers can read its
            // attributes.
            if (e == null) e= Common.PageXaml?.Root?.Element(name);
            return e;
        }
        /// <summary>
        /// 获取指定名称的xaml模板 用于数据资料处理
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public DataTemplate XamlTemplate(string name)
        {
            try
            {
                // Only the element's first child node becomes the template XAML.
                string xaml = Root?.Element(name)?.FirstNode?.ToString();
                if (!xaml.IsNull())
                {
                    // The XAML string is captured, and the factory parses it again each time the
                    // template creates content. Errors raised then are outside this try block.
                    return new DataTemplate(() =>
                    {
                        return AppExtend.XamlView(xaml);
                    });
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return null;
        }
        /// <summary>
        /// 获取指定名称的界面view
        /// </summary>
        /// <param name="name">界面名称 不传则取Main</param>
        /// <returns>界面对像</returns>
        public View XamlView(string name=null, Dictionary<string, string> data = null,bool isBindingData=false,bool isNotFormat=false)
        {
            XElement el;
            if (name.IsNull())
            {
                // Without a name, the Main child is used, or the whole root when Main is missing.
                el = Root?.Element("Main") ?? Root;
            }
            else if (name.Length > 50 || (name.Trim()[0] == '<'))
            {
                // Literal XAML is wrapped, formatted with data and built directly. Screen
                // orientation is not applied on this path.
                return AppExtend.XamlView(StringFormat.Format(XamlParse(name), data));
            }
            else
            {
                el = Root?.Element(name);
            }
            // Async void: the orientation change may finish after the view is returned when a
            // Delay attribute is set.
            ScreenOrientationPage(el);
            // A missing element is passed on as null, and the extension then returns null.
            return el.XamlView(data, isBindingData,isNotFormat);
        }

        /// <summary>
        /// 控制屏幕旋转
        /// </summary>
        /// <param name="el"></param>
        async void ScreenOrientationPage(XElement el)
        {
            // Acts only when the element carries a ScreenOrientation attribute that parses as the
            // enum; otherwise nothing changes.
            if (Enum.TryParse(el?.Attribute("ScreenOrientation")?.Value, out ObdeTec.Interface.ScreenOrientation so))
            {
                // Delay is read as milliseconds; a missing or non-numeric value skips the wait.
                if(int.TryParse(el.Attribute("Delay")?.Value,out int ms))//必要延时
                {
                    await Task.Delay(ms);
                }
                // The current page is read after the delay, so it is the page active at that
                // moment.
                var cp = Common.PageInfo.CurrentPage;
                if (cp != null)
                {
                    cp.Appearing -= (sender, e) => Common.CrossCommon.Orientation(so);
                    // Each appearance of the page reapplies the requested orientation.
                    cp.Appearing += (sender, e) => Common.CrossCommon.Orientation(so);
                    cp.Disappearing -= (sender, e) => Common.CrossCommon.Orientation(so==0?(ObdeTec.Interface.ScreenOrientation)1: (ObdeTec.Interface.ScreenOrientation)0);
                    // On leaving the page, orientation 0 is switched to 1 and any other value to
                    // 0.
                    cp.Disappearing += (sender, e) => Common.CrossCommon.Orientation(so == 0 ? (ObdeTec.Interface.ScreenOrientation)1 : (ObdeTec.Interface.ScreenOrientation)0);
                    // Also applied at once, because the page may already be showing and Appearing
                    // would not fire again.
                    Common.CrossCommon.Orientation(so);
                }
            }
        }
        /// <summary>
        /// 获取指定的节点控件
        /// </summary>
        /// <param name="name">节点名称</param>
        /// <param name="names">节点名称列表</param>
        /// <returns>界面</returns>
        public View XamlView(string name,string name2, params string[] names)
        {
            // Walks a path of child names, e.g. XamlView("Page1", "List") reads Root/Page1/List.
            XElement el = Root;
            List<string> nodes= new List<string> {name,name2};
            if(names!=null && names.Length > 0) nodes.AddRange(names);
            foreach (string node in nodes)
            {
                // An empty segment, or a missing element before the next step, stops the walk with
                // null.
                if (el == null || node.IsNull()) return null;
                el = el.Element(node);
            }
            // A missing final element gives null here too, through the extension's null check.
            return el.XamlView();
            
        }
        /// <summary>
        /// 获取图标查询
        /// </summary>
        /// <param name="name">图标名称</param>
        /// <returns></returns>
        public string GetIcon(string name,string def=null)
        {
            // Names starting with a digit get the "Icon" prefix, because XML element names cannot
            // begin with a digit: "3g" is looked up as Icons/Icon3g.
            return GetNodeValue("Icons", name, "Icon",def,null);
        }
        /// <summary>
        /// 获取颜色设置
        /// </summary>
        /// <param name="name">Name=color</param>
        /// <returns>颜色值 如#FFFFFFFF</returns>
        public string GetColor(string name, string def = null)
        {
            // Same prefix rule under Colors, e.g. "1" is read from Colors/Color1.
            return GetNodeValue("Colors", name, "Color", def, null);
        }
        /// <summary>
        /// 获取Texts文本
        /// </summary>
        /// <param name="name"></param>
        /// <param name="def"></param>
        /// <returns></returns>
        public string GetText(string name,string def=null)
        {
            // Texts entries get no prefix, so names must already be valid element names.
            return GetNodeValue("Texts", name,null, def, null);
        }
        /// <summary>
        /// 获取Settings值
        /// </summary>
        /// <param name="name"></param>
        /// <param name="def"></param>
        /// <param name="xt">获取类型</param>
        /// <returns></returns>
        public string GetSetting(string name, string def = null, XamlType? xt = null)
        {
            if (xt == null)
            {
                // Without a source type, the lookup stays in this document and returns def when
                // Settings or the entry is missing.
                return Root?.Element("Settings")?.Element(name)?.Value ?? def;
            }
            else
            {
                // With a source type, an empty local value falls back to the matching shared
                // document through GetNodeValue.
                return GetNodeValue("Settings", name, null, def, xt);
            }
        }
        /// <summary>
        /// 设置配置项 非xaml对 是原生项
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SetSetting(string name,string value)
        {
            // Nothing is written when this document has no Settings element.
            XElement el = Root?.Element("Settings");
            if (el == null) return;
            XElement setting = el.Element(name);
            if (setting == null)
            {
                // Missing entries are created, so a later GetSetting finds the value.
                el.Add(setting = new XElement(name)); //没有则新建
            }
            // Changes only the in-memory document; nothing here writes it back to the cache.
            setting.Value = value;
        }

        /// <summary>
        /// 获得xaml节点
        /// </summary>
        /// <param name="parent">父节点</param>
        /// <param name="name">节点名称</param>
        /// <returns>节点XElement</returns>
        public XElement GetNode(string parent, string name = null)
        {
            XElement el = Root?.Element(parent);
            if (el != null)
            {
                // An empty name returns the parent element itself.
                if (name.IsNull()) return el;
                return el.Element(name);
            }
            return null;
        }
        /// <summary>
        /// 获取指定节点内容 当NodeA.NodeB形种类型查询 
        /// </summary>
        /// <param name="name">格式：NodeA.NodeB</param>
        /// <param name="def"></param>
        /// <returns></returns>
        public string GetValue(string name,string def=null)
        {
            
            if (!name.IsNull())
            {
                // Walks a dotted path from Root, e.g. "Settings.Retry" reads Root/Settings/Retry.
                XElement el = Root;
                string[] strs = name.Split('.');
                foreach (string n in strs)
                {
                    // The null-conditional lets a missing segment carry null to the end instead of
                    // throwing.
                    el = el?.Element(n);
                }
                // A missing element gives def, while an element that is present but empty gives
                // its empty text.
                return el?.Value ?? def;
            }
            return def;
        }
        /// <summary>
        /// 获取组  若没有值 则返回一个空组防止报错
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<string> GetValues(string name)
        {
            List<string> ls = new List<string>();
            if (!name.IsNull())
            {
                // Collects same-named direct children of Root, e.g. every <Item> under the root.
                var vs = Root?.Elements(name);
                if (vs != null)
                    foreach (var v in vs)
                    {
                        // Entries with empty text are skipped, so the list may be shorter than the
                        // element count.
                        if (!v.Value.IsNull())
                            ls.Add(v.Value);
                    }
            }
            // Never null: an empty name or no matches gives an empty list.
            return ls;
        }
        /// <summary>
        /// 获取配置节点值
        /// </summary>
        /// <param name="parent">父节点</param>
        /// <param name="name">节点名称</param>
        /// <param name="per">前缀数字前自动添加</param>
        /// <param name="def">当没有返回默认值 null</param>
        /// <returns>string节点值</returns>
        public string GetNodeValue(string parent, string name, string per = null, string def = null, XamlType? xt=null)
        {
            // An empty name returns def without any lookup.
            if (name.IsNull()) return def;
            // The prefix is added only when the first character parses as a number. With per
            // "Icon", "5" becomes "Icon5" and "home" stays unchanged.
            if (!per.IsNull() && double.TryParse(name[0] + "", out double num))
            {//首字母为数字 自动加入数字前缀
                name = per + name;
            }
            // GetNode returns the parent itself if name ended up empty, but name is non-empty
            // here.
            string value = GetNode(parent, name)?.Value;
            // Fallback happens only when a source type was given and this document has no value.
            if (xt !=null && value.IsNull())
            {
                switch (xt)
                {
                    case XamlType.Control:
                        // Fallback calls pass no source type, so the search goes at most one
                        // document further. The name is already prefixed, so "Icon5" is not
                        // prefixed again. A null shared document gives null rather than def.
                        return Common.ControlXaml?.GetNodeValue(parent, name, per, def);
                    case XamlType.Page:
                        return Common.PageXaml?.GetNodeValue(parent, name, per, def);
                    case XamlType.System:
                        return Common.Xaml?.GetNodeValue(parent, name, per, def);
                    case XamlType.Pro:
                        return Common.CurrentPro?.Xaml?.GetNodeValue(parent, name, per, def);
                    default:
                        return value ?? def;
                }
            }
            // Without fallback, a missing node or parent gives def.
            return value ?? def;
        }

        /// <summary>
        /// 获取事件
        /// </summary>
        /// <param name="pageid">界面ID,Events/{pageid}/{eventName}</param>
        /// <param name="eventName">事件名称</param>
        /// <returns>方法名称,参数</returns>
        public List<object> GetEvents(string pageid, string eventName)
        {
            List<object> result = new List<object>();
            //事件节点
            Root?.Element("Events")?.Element(pageid)?.Elements(eventName)?.Each(e =>
            {
                var m = e.Attribute("Method");
                // Each entry is an anonymous object: api is the element text, and method is its
                // Method attribute or null.
                result.Add(new { api = e.Value, method = m?.Value });
            });
            // Never null: a missing node gives an empty list.
            return result;
        }

        /// <summary>
        /// 用于启动加载用获取配置 
        /// 1.先取本地缓存文件
        /// 2.如果有则从网络获取最新配置
        /// 3.写入缓存
        /// 4.需要注意的是运行中需应用的改变如notify 将另外发送一个MessageCenter通知 eg:File_XamlLoaded
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public async static Task<XamlSettings> LoadFromCacheAsync(string name)
        {
            XamlSettings set = null;
            try
            {
                // The cache key is the document name with a "Xaml_" prefix, e.g. "Xaml_Pages".
                string key = "Xaml_" + name;
                string xml = await Cache.GetPropertieAsync(key);
                if (!xml.IsNull())
                {//是否有缓存  但不知管当前xaml是否最新
                    // Marked successful as soon as cached text exists, before checking whether it
                    // parses.
                    set = new XamlSettings() { IsSuccess = true};//缓存加载成功 
                    set.Parse(xml);
                    // Uses the same host section as Refresh and CreateAsync.
                    set.Root = set.Doc?.Root?.Element(ApiRequest.Host);
                    if (Common.IsOnline)
                    {
                        // The cached instance is returned without waiting; the newer version
                        // replaces its content in the background.
                        Task.Run(async () =>{
                            try
                            {
                                // Skipped when offline mode is on, even though the online check
                                // above passed.
                                if(OffLine.IsOffLine) return;
                                xml = await A.Request.GetXamlAsync(name);
                                // Responses of 10 characters or fewer are ignored and the cached
                                // content stays.
                                if (xml?.Length > 10)
                                {//取到更新则不需要重新加载
                                    // The same object is updated, so holders see the new Doc and
                                    // Root. Elements they read earlier still belong to the old
                                    // document.
                                    set.Parse(xml);
                                    set.Root = set.Doc?.Root?.Element(ApiRequest.Host);
                                    set.IsCacheLoaded = true;
                                    // The cache write is not awaited.
                                    Cache.SetPropertieAsync(key, xml, "XamlCache");//更新本地缓存
                                    // The sender is the updated settings object and the message
                                    // name is e.g. "Pages_XamlLoaded"; subscribers must reread any
                                    // values they hold.
                                    MessagingCenter.Send(set, name + "_XamlLoaded");//发送通知   事件or窗体对所有xaml属性或节点有引用的必须在收到通知后更新
                                }
                            }
                            catch(Exception e)
                            {
                                Common.WriteLine(e.ToString(),false);
                            }
                        });//end task
                    }
                }
                else
                {
                    // With no cached text, CreateAsync is used, which may still reuse an instance
                    // in memory.
                    set = await XamlSettings.CreateAsync(name);//刷新获取数据
                    if (set.IsSuccess)//加载配置成功
                    {
                       // Only successful loads are stored, and this write is not awaited either.
                       Cache.SetPropertieAsync(key, set.Doc.ToString(), "XamlCache");//写入本地缓存
                    }
                }
                // Set on both paths so later Refresh calls and reuse lookups find this instance by
                // name.
                set.XamlName = name;
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return set;
        }
        #region public async static Task<XamlSettings> CreateAsync(string name)
        /// <summary>
        /// 创建通过名称指定的Xaml 不使用缓存
        /// </summary>
        /// <param name="name">xaml名称</param>
        /// <returns>Xaml配置对像</returns>
        public async static Task<XamlSettings> CreateAsync(string name)
        {
            // Reuses an in-memory instance unless AlwaysNewXaml is set, so the network is only
            // used when none is found.
            XamlSettings x = GetLocalXamlSettings(name);
            if (x == null)
            {
                try
                {
                    x = new XamlSettings() { XamlName = name };
                    string xml = await A.Request.GetXamlAsync(name);
                    // Null or very short responses mean no usable document; IsSuccess is false and
                    // Doc stays null.
                    if (xml.IsNull() || xml.Length < 10) //none data
                    {
                        x.IsSuccess = false;
                    }
                    else
                    {
                        x.IsSuccess = true;
                        x.Parse(xml);
                    }
                    // Root is set even after a failed load, and the getter then falls back to
                    // Doc.Root.
                    x.Root = x.Doc?.Root?.Element(ApiRequest.Host);
                }
                catch (Exception e)
                {
                    Common.WriteError(e);
                }
            }
            return x;
        }
        #endregion

        #region private void AddCache()
        /// <summary>
        /// 永缓存Xaml
        /// </summary>
        private void AddCache()
        {
            // Only instances with a usable root are cached.
            if (Root != null)
            {
                foreach (IContentPage page in IContentPage.Pages)
                {
                    // Not added when an open page already holds an instance with this name,
                    // because the reuse lookup searches pages first.
                    if (page.Xaml?.XamlName == XamlName)
                    {
                        return;
                    }
                }
                // Entries are added only here, and nothing in this class removes them.
                XamlCaches.Add(this);
            }
        }
        #endregion

        /// <summary>
        /// Process-wide list shared by all instances; searched after open pages in
        /// GetLocalXamlSettings.
        /// </summary>
        public static List<XamlSettings> XamlCaches { get; } = new List<XamlSettings>();

        #region public static XamlSettings GetLocalXamlSettings(string name)

        /// <summary>
        /// 使用本地缓存
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static XamlSettings GetLocalXamlSettings(string name)
        {
            // Reuse is turned off only when the system document's AlwaysNewXaml setting is true.
            // With no system document loaded, the comparison is still not true, so reuse proceeds.
            if (Common.Xaml?.GetSetting("AlwaysNewXaml").IsTrue() != true)
            {
                // Open pages are searched before XamlCaches, so a page's instance wins over a
                // cached one with the same name.
                foreach (IContentPage page in IContentPage.Pages)
                {
                    if (page.Xaml?.XamlName == name)
                    {
                        return page.Xaml;
                    }
                }
                foreach (XamlSettings x in XamlCaches)
                {
                    // The first match in insertion order is returned.
                    if (x?.XamlName == name)
                    {
                        return x;
                    }
                }
            }
            return null;
        }
        #endregion


        /// <summary>
        /// 解析xaml配置 并转换成XDocument对像
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public bool Parse(string xml)
        {
            try
            {
                // Text of 10 characters or fewer is rejected without parsing.
                if (xml?.Length > 10)
                {
                    // Doc is replaced only after a successful parse, so a failed parse keeps the
                    // previous document.
                    Doc = XDocument.Parse(xml);
                    return true;
                }
            }
            catch
            {
                // Malformed XML is logged with the document name and reported as false rather than
                // thrown.
                Common.WriteError("Xaml Parse Error:" + XamlName);
            }
            return false;
        }
        #region 数据中心
        public static string BindingData(string xaml, Dictionary<string, string> data)
        {
            // Without data, the XAML is returned untouched, with no binding and no formatting.
            if (data == null) return xaml;
            string result = xaml;
            try
            {
                int i = 0;
                // The current page's Data receives the same values so the generated bindings can
                // resolve against it.
                var cdata = Common.PageInfo.CurrentPage2?.Data;
                // Global.BindingDataPattern decides which parts of the XAML are turned into
                // bindings.
                var ms = System.Text.RegularExpressions.Regex.Matches(result, Global.BindingDataPattern);
                if (ms?.Count > 0)
                foreach (var m in ms)
                { 
                    var match = m.ToString();
                    // Keys restart at sys_data0 on every call, so a later call overwrites earlier
                    // values under the same keys.
                    var key = "sys_data"+(i++);
                    // The first and last characters of the match are removed before formatting
                    // with data.
                    var value = StringFormat.Format(match.Substring(1, match.Length - 2), data);
                    // The caller's dictionary is modified: each computed value is stored under its
                    // generated key.
                    data[key] = value;
                    if(cdata!=null)cdata[key] = value;
                    // The second match, for example, is replaced by "{Binding Data[sys_data1]}" in
                    // double quotes. Identical match texts are replaced together.
                    result = result.Replace(match, "\"{Binding Data[" + key + "]}\"");
                }
                else
                    result = StringFormat.Format(result, data);
            }
            catch (Exception e)
            {
                // On an error, the partly rewritten XAML is still returned.
                Common.WriteError(e);
            }
            return result;
        }
        #endregion
        /// <summary>
        /// 设置Colors中的颜色到界面资源 在Setting中有设置 则取
        /// </summary>
        /// <param name="cp"></param>
        public void SetPageColor(ContentPage cp,string pageid)
        {
            try
            {
                // Reads an element named after the page id plus "Colors", e.g. "HomeColors" for
                // page id "Home".
                var ec =Root?.Element(pageid + "Colors");
                if (ec == null || !ec.HasElements) return;
                ec.Elements().Each((e) =>
                {
                    // Only children whose text is JSON are used; other children are skipped.
                    if (e.Value.IsJson())
                    {
                        //页面定义只影响当前页面
                        var setcolor = e.Value.ToDictionary();
                        var colordic = new Dictionary<string, Color>();
                        foreach (var key in setcolor.Keys)
                        {
                            // Each JSON value must be a hex color; an invalid one throws into the
                            // catch and stops the remaining children.
                            colordic[key] = Color.FromHex(setcolor[key]);
                        }
                        // A child <Btn> holding {"Normal":"#FF0000"} becomes
                        // Resources["BtnColor"], a dictionary mapping "Normal" to that Color.
                        cp.Resources[e.Name?.ToString()+"Color"] = colordic;
                    }
                });
               
            }
            catch(Exception e)
            {
                Common.WriteError(e);
            }
        }
        /// <summary>
        /// xaml解析成 一组元素
        /// </summary>
        /// <param name="xaml"></param>
        /// <returns></returns>
        public static string XamlParse(string xaml)
        {
            if (xaml.IsNull()) return null;
            string xmls = xaml;
            try
            {
                // Text that does not start with '<' is returned unchanged as plain content.
                if (!xmls.Trim().StartsWith("<")) return xaml;
                //添加跟节点
                xmls = "<Root xmlns='http://xamarin.com/schemas/2014/forms' xmlns:x='http://schemas.microsoft.com/winfx/2009/xaml' xmlns:my='clr-namespace:ObdeTec.Controls;assembly=ObdeTec'>" + xaml + "</Root>";
                // Only the first node is kept, and LINQ to XML writes the inherited namespace
                // declarations into its string.
                return XDocument.Parse(xmls).Root.FirstNode.ToString();
            }
            catch
            {
                // Unparsable XAML is logged with the wrapped text and gives null.
                Common.WriteError("XamlParse Error:" + xmls);
                return null;
            }
        }

        
        /// <summary>
        /// 可对如 SubmitableSource NodeA.NodeB进行获取新Xaml参数方式
        /// </summary>
        /// <param name="nodeNames">节点树</param>
        /// <returns>文档内容</returns>
        public string Get(params string[] nodeNames)
        {
            var nd = this.Root;
            // Without any root, null is returned instead of calling the extension.
            if (nd == null) return null;
            return nd.Get(nodeNames);
        }

        /// <summary>
        /// 获取xaml Settings节点
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <returns></returns>
        public T? GetSettingStruct<T>(string name) where T : struct { 
            // Reads Settings/<name> as a struct value.
            return GetStruct< T> ("Settings" ,  name);
        }
        /// <summary>
        /// 用于配置选项的struct获取
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="nodeNames"></param>
        /// <returns></returns>
        public T? GetStruct<T>(params string[] nodeNames) where T : struct
        {
            string value;
            try
            {
                // The value is read with the Get extension along the given node path from Root.
                value = this.Root?.Get(nodeNames);
                // Only int, bool and double are handled; any other T gives null.
                if (typeof(T) == typeof(int))
                {
                    if (int.TryParse(value, out int v))
                    {
                        // The boxing round trip is what lets the generic method return an int as
                        // T.
                        return (T)(object)v;
                    }
                }
                else if (typeof(T) == typeof(bool))
                {
                    // Bool never reports a parse failure: any value IsTrue does not accept becomes
                    // false.
                    return (T)(object)value.IsTrue();
                }
                else if (typeof(T) == typeof(double))
                {
                    // double.TryParse uses the current culture, so the decimal separator follows
                    // the device settings.
                    if (double.TryParse(value, out double v))
                    {
                        return (T)(object)v;
                    }
                }
            }
            catch { }
            // A missing or unparsable value, or an exception, gives null.
            return null;
        }

        /// <summary>
        /// 设置新区域的内容
        /// </summary>
        /// <param name="pro"></param>
        public void HostSettings(ProgramSettings pro)
        {
            //<HostName_Settings>
            //  <ChannelNews_Fields>
            //      <Cover><ShowChat>false</ShowChat>
            var hostSettings = Root?.Element(ApiRequest.Host + "_Settings");
            // Uses the <Host>_Settings element; without children nothing is changed.
            if (hostSettings?.HasElements ==true)
            {
                foreach (var fieldElement in hostSettings.Elements())
                {
                    var pageid = fieldElement.Name.ToString();
                    // Only children ending in "_Fields" are applied; other children are ignored.
                    if (pageid.EndsWith("_Fields")){
                        // The page key is the text before the first underscore, e.g.
                        // "ChannelNews_Fields" gives "ChannelNews".
                        var keys = pageid.Split('_')[0];
                        var pset = pro.PageSettings.Get2(keys);
                        if(pset != null)
                        {
                            var fields = pset.Fields;
                            foreach (var field in fieldElement.Elements())
                            {
                                var fieldSet = fields.Get2(field.Name.ToString());
                                // Each child of a field element is a property name/value pair,
                                // e.g. Cover/ShowChat=false sets ShowChat on the Cover field.
                                // Unknown fields are skipped.
                                if(fieldSet!=null)   foreach (var nf in field.Elements()){
                                        fieldSet.SetProperty(nf.Name.ToString(), nf.Value);
                                    }                            
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取xaml配置对像
        /// </summary>
        /// <typeparam name="T">必须是class 泛型类</typeparam>
        /// <param name="name"></param>
        /// <returns></returns>
        public T GetClass<T>(string name) where T : class, new()
        {
            // Builds the full list first, then takes one item from it with One.
            return GetClassList<T>(name).One();
        }
        /// <summary>
        /// 获取xaml的对像集合
        /// </summary>
        /// <typeparam name="T">必须是class 泛型类</typeparam>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<T> GetClassList<T>(string name) where T : class, new()
        {
            var list = new List<T>();
            try
            {
                if (!name.IsNull())
                {
                    // The dotted name is a path, e.g. "Lists.Item": every segment except the last
                    // is walked from Root.
                    string[] names = name.Split('.');
                    var pel = Root;
                    for (int i=0;i< names.Length - 1; i++)
                    {
                        pel = pel?.Element(names[i]);
                    }
                    
                    // A missing parent makes this call throw; the catch then returns an empty
                    // list.
                    var el = pel.Elements(names.Last());
                    if (!el.IsNull())
                    {
                        // One object is created for each same-named element under the parent.
                        foreach (var item in el)
                        {
                            var t = new T();
                            // Properties come from the child elements of the element that One
                            // picks among the item's children.
                            foreach (var p in item.Elements().One().Elements())
                            {
                                t.SetProperty(p.Name.ToString(), p.Value);
                            }
                            list.Add(t);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Objects built before an error stay in the returned list.
                Common.WriteError(e);
            }
            return list;
        }
        /// <summary>
        /// 获取XamlList
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetList(string name)
        {
            var nd = Root?.Element(name);
            // Each list entry has the keys "Value" and "Text", filled from the attributes of the
            // same names.
            string KeyName = "Value";
            string TextName = "Text";
            // Null, not an empty list, when the element is missing or has no children.
            return nd?.HasElements == true
                                    ? nd.Elements().Select(e => new Dictionary<string, string> { 
                                        { KeyName, e.Attr(KeyName) },
                                        { TextName, e.Attr(TextName) }
                                    }).ToList()
                                    : null;
        }
        /// <summary>
        /// 延时加载
        /// </summary>
        /// <param name="name">Setting节点名称</param>
        /// <returns></returns>
        public async Task Delay(string name = "NavigationDelay")
        {
            int ms;
            // The delay comes from Settings/<name> in milliseconds; a missing or non-numeric
            // setting means no wait.
            if (GetSettingStruct<int>(name) is int v1)
            {
                // Zero or negative values also skip the wait.
                if ((ms = v1) > 0) await Task.Delay(ms);
            }
        }

        /// <summary>
        /// 获取配置值的来源
        /// </summary>
        public enum XamlType
        {
            /// <summary>
            /// Common.Xaml is the fallback for this source type.
            /// </summary>
            System,
            /// <summary>
            /// Common.PageXaml is the fallback for this source type.
            /// </summary>
            Page,
            /// <summary>
            /// Common.ControlXaml is the fallback for this source type.
            /// </summary>
            Control,
            /// <summary>
            /// Common.CurrentPro.Xaml is the fallback for this source type.
            /// </summary>
            Pro
        }
    }
    /// <summary>
    /// 系统配置类
    /// </summary>
    public class SystemSettings : XamlSettings
    {
        #region 字段参数属性

        #region 打包Xaml配置

        /// <summary>
        /// 打包时的配置
        /// </summary>
        public XDocument PackDoc;

        #endregion

        #endregion

        #region 加载载统配置System.xaml文件

        #region public async static Task<bool> LoadSystem()


        /// <summary>
        /// 从网络加载系统配置 这里取不到值 程序无法运行
        /// </summary>
        /// <returns></returns>
        public async static Task<bool> LoadSystem()
        {
            // Tries the network first when online, then falls back to the cached "SystemSettings"
            // property.
            try
            {
                string xml = null;
                if(Common.IsOnline){
                    xml = await A.Request.GetXamlAsync("System");
                }
                if (xml.IsNull())//取本地缓存
                {
                    xml = await Cache.GetPropertieAsync("SystemSettings");
                }
                else
                {//取到有效值设置本地缓存
                    // The cache write is not awaited and only happens after a non-empty network
                    // result.
                    Cache.SetPropertieAsync("SystemSettings", xml, "Settings");//更新本地缓存
                }
                if (!xml.IsNull())
                {
                    // Common.Xaml is replaced before any setting is read. Root is not set, so
                    // lookups run against the whole document.
                    var x = Common.Xaml=new SystemSettings()
                    {
                        Doc = XDocument.Parse(xml),
                        IsSuccess = true,
                        XamlName = "System"
                    };
                    //网络Api异常 强制使用本地获取
                    if(bool.TryParse(x.GetHostValue("IsApiRequestClient"), out bool b))  ApiRequest.IsApiRequestClient = b;
                    // ControlHeight is read from Settings; an absent or non-numeric value leaves
                    // GlobalStyle unchanged.
                    if(double.TryParse(x.GetSetting("ControlHeight"), out double chv)) GlobalStyle.ControlHeight = chv;
                    // File caching is turned on by the presence of an IsUseFileCache element
                    // directly under the root, whatever its text.
                    ApiFile.IsUseCache = x.Root.Element("IsUseFileCache") != null;
                    // Retry values are read directly under the root, not under Settings. Defaults
                    // are 10 retries, 500 for RetryTime and 300000 for ApiTimeout.
                    ApiRequest.Retry = int.Parse(x.Root.Element("Retry")?.Value ?? "10");
                    ApiRequest.RetryTime = int.Parse(x.Root.Element("RetryTime")?.Value ?? "500");
                    ApiRequest.Timeout = int.Parse(x.Root.Element("ApiTimeout")?.Value ?? "300000");
                    // The log API comes from Settings; a missing entry assigns null.
                    WelretraCommon.Models.Log.Api = x.GetSetting("LogApi");
                    //加载界面配置
                    Common.TaskRun(async () =>{
                        Common.PageXaml = await LoadFromCacheAsync("Pages");
                        Common.ControlXaml = await LoadFromCacheAsync("Controls");
                        // The package document is loaded last and is named by the app's package
                        // name.
                        var packxaml = await LoadFromCacheAsync(Xamarin.Essentials.AppInfo.PackageName);
                        // PackDoc stays null when the package document could not be loaded.
                        x.PackDoc = packxaml?.Doc;
                    });
                    return true;
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Reads HostSetting/&lt;Host&gt;/&lt;name&gt;, a per-host section separate from the
        /// &lt;Host&gt; section Root points to in other documents.
        /// </summary>
        public string GetHostValue(string name,string def=null)
        {
            return this.Root?.Element("HostSetting")?.Element(ApiRequest.Host)?.Element(name)?.Value ?? def;
        }

        /// <summary>
        /// 获取打包后的值
        /// </summary>
        /// <param name="name"></param>
        /// <param name="def"></param>
        /// <returns></returns>
        public string GetPackValue(string name, string def = null)
        {
            // Reads a direct child of the package document's root, or def before that document has
            // loaded.
            return this.PackDoc?.Root?.Element(name)?.Value ?? def;
        }
        #endregion
    }

    public static class XamlSettingsExtend
    {
        /// <summary>
        /// A null element, or one without child elements, gives null.
        /// </summary>
        public static View XamlView(this XElement el, Dictionary<string, string> data = null, bool isBindingData = false, bool isNotFormat = false)
        {
            string xml = string.Empty;
            try
            {
                var hasElms = el != null && el.HasElements;
                if (!hasElms)
                {
                    return null;
                }
                // A NotFormat attribute, or the isNotFormat argument, disables formatting with
                // data.
                var isFormat = el.Attribute("NotFormat") == null;
                if (isNotFormat) isFormat = false;
                // A NotBind attribute disables binding even when the caller asked for it.
                if (el.Attribute("NotBind") != null) isBindingData = false;
                // From here on el is the child picked by One, and its name is passed on below.
                el = el.Elements().One();
                xml = el.ToString();

                if (!xml.IsNull())
                {
                    if (isBindingData)
                    {
                        // Binding runs before formatting, so the generated binding expressions are
                        // in place before the remaining placeholders are filled.
                        xml = XamlSettings.BindingData(xml, data);
                    }  
                    if (isFormat)
                    {
                        xml = StringFormat.Format(xml, data);
                    }
                }
                string name = el.Name.ToString();
                // The child element's name goes to AppExtend.XamlView together with the XAML text.
                return AppExtend.XamlView(xml, name);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
                // The XAML being built is logged, which may be empty if the error came before it
                // was read.
                Common.WriteLine("Error Xaml: " + xml,false);
                return null;
            }
        }

        /// <summary>
        /// 根据xaml配置文件创建对像
        /// </summary>
        /// <param name="xaml">xaml配置 格式如 Xaml配置里的</param>
        /// <param name="datas">二次格式化数据 如string.format(xaml,datas)</param>
        /// <param name="values">对应 {0}..{n}参数</param>
        /// <returns></returns>
        public static StackLayout LoadXaml(this string xaml, Dictionary<string, string> datas, params string[] values)
        {
            try
            {
                // Positional values {0}..{n} are applied first, then named values from datas.
                if (values.Length > 0)  xaml = string.Format(xaml, values); //已被二次格式化
                if (datas != null) xaml = StringFormat.Format(xaml, datas);
                return new StackLayout().LoadFromXaml(xaml);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                // On an error, an empty StackLayout is returned rather than null.
                return new StackLayout();
            }
        }
        /// <summary>
        /// 使用控件命名去写一个 ContentView对像
        /// 这个方法可保证不重复加载
        /// </summary>
        /// <param name="cv"></param>
        /// <param name="name"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public static bool LoadXamlView(this ContentView cv,string name=null,object model=null)
        {
            try
            {
                if (cv != null)
                {
                    // By default the view is looked up by the control's runtime type name in the
                    // shared Controls document.
                    if (name == null) name = cv.GetType().Name;
                    var view = Common.ControlXaml?.XamlView(name);
                    if (view != null)
                    {
                        // BindingContext is set only when a model is given, so the view otherwise
                        // inherits the control's context.
                        if (model != null) view.BindingContext = model;
                        // Replaces the content, and false is returned without changes when no view
                        // is found.
                        cv.Content = view;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return false;
        }
        public static bool LoadXamlView(this ContentPage page)
        {
            try
            {
                if (page != null)
                {
                    View view = null;
                    if (page is IContentPage icp && !icp.PageID.IsNull())
                    {
                        // Pages with a PageID look first in their own document at
                        // Root/<PageID>/<TypeName>.
                        view=icp.Xaml?.XamlView(icp.PageID,page.GetType().Name);
                    }
                    if (view == null)
                    { 
                        // Otherwise the page's type name is looked up in the shared Pages
                        // document.
                        view = Common.PageXaml?.XamlView(page.GetType().Name);
                    }
                    if (view != null)
                    {
                        page.Content = view;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return false;
        }
        public static bool LoadXamlView(this Page page)
        {
            try
            {
                if (page != null)
                {
                    // Uses the short type name in the Pages document rather than the full name
                    // that Xamarin's own loading uses.
                    string xaml = Common.PageXaml?.GetXaml(page.GetType().Name);
                    // Loads the XAML into the page itself instead of setting Content.
                    if (!xaml.IsNull() && page.LoadFromXaml(xaml) != null)
                    {//不是Xamarin默认使用的type.FullName的方式
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return false;
        }
        public static async Task<bool> LoadXamlViewAsync(this ContentPage page, string xmlName = null,string nodeName=null)
        {
            try
            {
                if (page != null)
                {
                    if (xmlName == null) xmlName = page.GetType().Name;
                    // Loads the document named after the page type by default, reusing an
                    // in-memory instance when allowed.
                    var set = await XamlSettings.CreateAsync(xmlName);
                    // A null node name selects the Main child or, failing that, the document's
                    // root.
                    var view = set.XamlView(nodeName);
                    if (view != null)
                    {
                        page.Content = view;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return false;
        }
    }
}
