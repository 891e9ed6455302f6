/*
 * Hosts a Jint JavaScript engine and gives scripts a set of global functions for working with the
 * surrounding Xamarin.Forms page. Scripts can read and write data dictionaries, find controls and
 * change their properties, call API requests, show dialogs and navigate. The constructor registers
 * every global once, through Init. ExecuteObject and Execute then run script text against that
 * same engine, so anything a script defines stays for later calls. Data, Datas, Model, PageSetting
 * and CurrentPage are worked out from the Element the script is attached to, unless a caller sets
 * them first. Callbacks that touch the UI go through Common.MainInvoke.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using Jint;
using Jint.Native;
using Newtonsoft.Json;
using Syncfusion.ListView.XForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZXing.Common;
using Xamarin.Forms;
using System.Dynamic;
using Xamarin.Essentials;

namespace ObdeTec
{
    /// <summary>
    /// Subclasses Element and also holds a separate Element property. All context lookups start
    /// from that property, not from this object's own place in a visual tree.
    /// </summary>
    public class MyJavaScript : Element
    {
        /// <summary>
        /// The one engine behind every script run by this instance. Globals registered in Init and
        /// functions that scripts define stay on it between calls.
        /// </summary>
        public Engine JsEngine;

        public FieldSettings Field {
            get;
            set;
        }

        ProgramSettings _Pro;
        public ProgramSettings Pro
        {
            get
            {
                // Not cached. While nothing has been assigned, each read returns whatever
                // Common.CurrentPro is at that moment.
                return _Pro ?? Common.CurrentPro;
            }
            set
            {
                _Pro = value;
            }
        }

        public IContentPage CurrentPage
        {
            get
            {
                return Element.ParentIContentPage();
            }
        }

        PageSettings _PageSetting;
        public PageSettings PageSetting
        {
            get
            {
                // Cached lazily. If both Field and the current program give null, the lookup is
                // tried again on the next read. Once a non-null value is found, it is kept until
                // the setter replaces it.
                if (_PageSetting == null)
                {
                    _PageSetting = Field?.PageSetting ?? Common.CurrentPro?.PageSetting;
                }
                return _PageSetting;
            }
            set
            {
                _PageSetting = value;
            }
        }

        Dictionary<string, string> _Data;
        public Dictionary<string, string> Data
        {
            get
            {
                // Worked out again on each read, in this order: an explicit value, the first entry
                // of Datas, the model's Data, and then the data of the parent content page. So the
                // script globals get and set act on whichever dictionary wins at call time.
                return _Data ?? Datas.Get(0) ?? Model?.Data ?? Element.ParentContentPageData();
            }
            set
            {
                _Data = value;
            }
        }

        List<Dictionary<string, string>> _Datas;

        public List<Dictionary<string, string>> Datas
        {
            get
            {
                // Cached once a page is found. If the page has no Datas list, a one-element list
                // holding the page's single Data dictionary is built instead. Without a page this
                // stays null and the lookup is tried again later.
                if (_Datas == null)
                {
                    var page = this.CurrentPage;
                    if (page != null)
                    {
                        _Datas = page.Datas.IsNull() ? new List<Dictionary<string, string>>(1) { CurrentPage?.Data } : page.Datas;
                    }
                }
                return _Datas;
            }
            set
            {
                _Datas = value;
            }
        }

        IModel _Model;

        public IModel Model
        {
            get
            {
                if (_Model != null)
                {
                    return _Model;
                }
                // Without an assigned model, the Element's BindingContext is used when it
                // implements IModel. Any other binding context gives null.
                var model = Element?.BindingContext as IModel;
                if (model != null)
                {
                    return model;
                }
                return null;
            }
            set
            {
                _Model = value;
            }
        }

        public Action Action { get; set; }
        public Element Element { get; set; }

        public MyJavaScript()
        {
            Init();
        }

        /// <summary>
        /// Registers the globals as one chained SetValue call on a new Engine. The offline block
        /// that follows registers some names again, which replaces the first ones.
        /// A.Common.JavaScriptInit runs last, after all of these are in place.
        /// </summary>
        void Init()
        {
            JsEngine = new Engine()
                .SetValue("pop", new Action(() => {
                    // Popping navigation must happen on the UI thread, so it is sent through
                    // Common.MainInvoke rather than run on the calling thread.
                    Common.MainInvoke(() =>
                    {
                        Common.PageInfo.CurrentPage.Navigation.PopAsync();
                    });
                }))
                .SetValue("setCache", new Action<string, string>((key, value) =>
                    {
                        Cache.SetPropertie(key, value);
                    })
                 )
                .SetValue("getCache", new Func<string, string>((key) =>
                {
                    return Cache.GetPropertie(key);
                })
                 )
                .SetValue("openProgress", new Action<string>((msg) =>
                {
                    MessageBox.OpenProgress(msg);
                })
                 )
                .SetValue("closeProgress", new Action(() =>
                {
                    MessageBox.CloseProgress();
                })
                 )
                .SetValue("alert", new Action<object, string>((msg, title) =>
                {
                    MessageBox.Show(msg, title);
                })
                 )
                 .SetValue("toast", new Action<string>((msg) =>
                 {
                     MessageBox.Toast(msg);
                 })
                 )
                .SetValue("getSession", new Func<string, string>((name) =>
                {
                    return Common.UD.Datas.Get(name);
                })
                  )
                .SetValue("getUserData", new Func<string>(() =>
                {
                    return Common.UD.Datas.Serialize();
                })
                  )
                .SetValue("get", new Func<string, string, object>((key, type) =>
                    {
                        // Reads the raw string from Data, then converts it using the optional type
                        // hint. For example, get('Date','dt') gives a local DateTime, and get('x')
                        // with no type gives the string unchanged.
                        var s = Data.Get(key);
                        return this.GetValue(s, type);
                    })
                )
                .SetValue("set", new Action<string, string>((key, value) =>
                    {
                        // Writes into whatever dictionary the Data getter resolves to right now.
                        // This may be the page's own data rather than a private copy held by this
                        // object.
                        Data[key] = value;
                    })
                )
                .SetValue("getData", new Func<string, object>((type) =>
                    {
                        // A missing type becomes null, which falls to the default case. So
                        // getData() gives serialized Data. "page" gives the serialized page data,
                        // while "d" and "pd" give the dictionaries themselves, not JSON.
                        switch (type?.ToLower())
                        {
                            case "page":
                                var p = CurrentPage;
                                if (p == null)
                                {
                                    return null;
                                }
                                return p.Data.Serialize();
                            case "d":
                                return Data;
                            case "pd":
                                var p1 = CurrentPage;
                                if (p1 == null)
                                {
                                    return null;
                                }
                                return p1.Data;
                            default:
                                return Data.Serialize();
                        }


                    })
                )
                .SetValue("getDatas", new Func<string, object>((pageid) =>
                    {
                        // "Parent" checks only the nearest parent page. Any other id walks up the
                        // ParentPage chain until an IContentPage with that PageID is found. If
                        // nothing matches, or pageid is empty, this instance's own Datas are
                        // serialized.
                        if (!pageid.IsNull())
                        {
                            if (pageid == "Parent")
                            {
                                var ppage = CurrentPage?.ParentPage;
                                if (ppage != null)
                                {
                                    return ppage.Datas.Serialize();
                                }
                            }
                            else
                            {
                                var ppage = CurrentPage?.ParentPage;
                                while (ppage != null)
                                {
                                    if (ppage is IContentPage)
                                    {
                                        var tp = ppage as IContentPage;
                                        if (tp.PageID == pageid)
                                        {
                                            return tp.Datas.Serialize();
                                        }
                                    }
                                    ppage = ppage.ParentPage;
                                }
                            }
                        }
                        return (Datas ?? CurrentPage?.Datas).Serialize();

                    })
                )
                .SetValue("getFormData", new Func<string, string, object>((pageid, type) =>
                    {
                        // If Field or its Parent is null, the null-conditional chain stops before
                        // GetFormDatas and its arguments are evaluated, so pp is null. A missing
                        // pageid falls back to Field.PageID through Default.
                        var pp = Field?.Parent?.GetFormDatas(pageid.Default(Field.PageID), false, false);
                        // Any non-null type gives the raw form data object. When the script leaves
                        // type out, it gets a JSON string.
                        return type != null ? (object)pp : pp.Serialize();
                    })
                )
                 .SetValue("setPageValue", new Action<string, string>((key, value) =>
                 {
                     // Does nothing when there is no current page. Unlike set, this always writes
                     // to the page's Data, never to an explicitly assigned dictionary.
                     var d = CurrentPage?.Data;
                     if (d != null)
                     {
                         d[key] = value;
                     }
                 })
                 )
                .SetValue("getPageValue", new Func<string, string, object>((key, type) =>
                    {
                        var s = CurrentPage?.Data.Get(key);
                        return this.GetValue(s, type);
                    })
                )
                .SetValue("requestApi", new Func<string, object, string>((api, pars) =>
                {
                    // The script passes parameters as a JS object. They are turned into a
                    // dictionary before the request is made.
                    var pp = pars.ToDictionary();
                    return A.Request.Get<string>(api, pp);
                })
                )
                .SetValue("requestApiData", new Func<string, object, object, object>((api, pars, type) =>
                {
                    var pp = pars.ToDictionary();
                    var ss = A.Request.GetList(api, pp).One();
                    // Same pattern as getFormData: leaving type out gives a serialized string, and
                    // passing any value gives the object itself.
                    return type == null ? ss.Serialize() : (object)ss;
                })
                )
                .SetValue("requestApiDatas", new Func<string, object, object, object>((api, pars, type) =>
                {
                    var pp = pars.ToDictionary();
                    var ss = A.Request.GetList(api, pp);
                    return type == null ? ss.Serialize() : (object)ss;
                })
                )
                .SetValue("postApi", new Func<string, object, string, string>((api, data, method) =>
                {
                    // UPDATE is used only when IsNull treats method as missing. Otherwise the
                    // upper-cased text goes to Enum.TryParse, which on failure writes
                    // default(ApiMethod) into me. For example, "insert" is tried as "INSERT".
                    var me = ApiMethod.UPDATE;
                    if (!method.IsNull())
                    {
                        method = method.ToUpper();
                        Enum.TryParse<ApiMethod>(method, out me);
                    }
                    var d = data.ToDictionaryObject();
                    return A.Request.Post<object>(api, me, d);
                })
                )
                .SetValue("setControlProperty", new Action<string, string, string>(SetControlProperty))
                .SetValue("getControlProperty", new Func<string, string, string, object>((field, name, type) =>
                {
                    // Resolved with FindView, so "this", "ParentPage" and field names all work
                    // here.
                    var view = FindView(field);
                    var s = view?.GetProperty(name);
                    if (s != null)
                    {
                        // A non-null type returns the raw property value. Otherwise strings are
                        // returned as they are, other IEnumerable values (lists, dictionaries) as
                        // JSON, and anything else through ToString. For example, an int 5 becomes
                        // "5".
                        if (type != null) return s;
                        if (s is string)
                        {
                            return s;

                        }
                        else if (s is System.Collections.IEnumerable)
                        {
                            return s.Serialize();
                        }
                        else
                        {
                            return s?.ToString();
                        }
                    }
                    return null;
                }))
                 .SetValue("getControl", new Func<string, object>((field) => {
                     return FindView(field);
                 }))
                .SetValue("setChildProperty", new Action<string, string, string>(SetChildProperty))
                .SetValue("getChildProperty", new Func<string, string, object>(GetChildProperty))
                .SetValue("findView", new Func<string, object>((field) =>
                {
                    // Unlike getControl, this searches from Element through its children or
                    // parents instead of through page settings and the model.
                    return AppExtend.FindViewByChildrenOrParent(Element, field);
                }))
                .SetValue("setControlValue", new Action<string, string>((field, value) =>
                    {
                        var view = FindView(field);
                        if (view != null)
                        {
                            // Tries the assignment straight away on the calling thread. Only if
                            // SetProperty reports failure is the same assignment tried again
                            // inside Common.MainInvoke.
                            var sw = view.SetProperty("Value", value);
                            if (!sw)
                            {
                                Common.MainInvoke(() =>
                                {
                                    view.SetProperty("Value", value);
                                });
                            }
                        }
                    })
                )
                .SetValue("getControlValue", new Func<string, string>((field) =>
                {
                    // With no field name, the value of this script's own Element is read.
                    var ele = field.IsNull() ? Element : FindView(field);
                    return ele?.GetProperty("Value")?.ToString();
                })
                )
                .SetValue("setFieldSetting", new Action<string, string, string, object>((pageid, field, property, value) =>
                {
                    // The program comes from the Pro of the enclosing content page when there is
                    // one, and otherwise from Common.CurrentPro. Field settings are looked up by
                    // page id and then by field name, and unknown ids do nothing.
                    var pro = Element?.ParentIContentPage()?.Pro ?? Common.CurrentPro;
                    var fs = pro?.Fields.Get(pageid)?.Get(field);
                    if (fs != null)
                    {
                        // For "Properties", a value that converts to a dictionary is merged into
                        // the existing Properties. Any other value, or any other property name, is
                        // assigned by name through SetProperty.
                        if (property == "Properties")
                        {
                            var dicv = value.ToDictionary();
                            if (dicv != null)
                            {
                                fs.Properties.Merge(dicv);
                                return;
                            }
                        }
                        fs.SetProperty(property, value);
                    }

                })
                )
                .SetValue("setPageSetting", new Action<string, string, object>((pageid, property, value) =>
                {
                    var pro = Element?.ParentIContentPage()?.Pro ?? Common.CurrentPro;
                    var fs = pro?.PageSettings.Get(pageid);
                    if (fs != null)
                    {
                        if (property == "Properties")
                        {
                            var dicv = value.ToDictionary();
                            if (dicv != null)
                            {
                                // Unlike setFieldSetting, page Properties are blended with
                                // BlendMode.Replace and the result is assigned back to the
                                // property, rather than merged in place.
                                fs.Properties = fs.Properties.Blend(dicv, BlendMode.Replace);
                                return;
                            }
                        }
                        fs.SetProperty(property, value);

                    }
                })
                )
                .SetValue("invokeMethod", new Func<string, string, object, object>(InvokeMethod))
                .SetValue("model", new Func<string, object>((field) =>
                 {
                     // Gives the binding context of the resolved view, or null when no view is
                     // found.
                     return FindView(field)?.BindingContext;
                 })
                  )
                .SetValue("now", new Func<string>(() =>
                {
                    return A.Request.Now().ToUtcString();
                })
                  )
                .SetValue("autoId", new Func<string, bool, string>((sign, isUpdate) =>
                {
                    // Asks for an automatic id for sign with an empty parameter dictionary.
                    // isUpdate is passed through unchanged.
                    return A.Request.GetAutoID(sign, new Dictionary<string, string>(), isUpdate);
                }))
                .SetValue("autoId", new Func<string, bool, string>((sign, isUpdate) =>
                {
                    return A.Request.GetAutoID(sign, new Dictionary<string, string>(), isUpdate);
                }))
                .SetValue("openProgram", new Action<string, string, string>((proid, id, pageid) =>
                {
                     Common.MainInvoke(() =>
                     {
                         // Without a record id the program is opened plainly. With one, the
                         // program is opened at that id and page. Both run on the UI thread.
                         if (id.IsNull())
                         {
                             Models.Program.Open(proid, null);
                         }
                         else
                         {
                             Models.Program.OpenProgramFromId(proid, id, pageid);
                         }
                     });
                 }))
                .SetValue("confirm", new Action<string, string>((msg, fun) =>
                {
                    MessageBox.Confirm(null, msg, () =>
                    {
                        // fun is the name of a global function, not code. It is called in this
                        // same engine after the user confirms, so it must still be defined at that
                        // time.
                        JsEngine.Invoke(fun);
                    });
                }))
                .SetValue("refresh", new Action<string>((msg) =>
                {
                    Common.MainInvoke(() =>
                    {
                        // Refreshes the current item of the list page and then of the current
                        // content page, both on the UI thread.
                        Common.PageInfo.ListPage.RefreshCurrent();
                        CurrentPage?.RefreshCurrent();
                    });
                }))
                .SetValue("refreshList", new Action<string>((msg) =>
                {
                    Common.MainInvoke(() =>
                    {
                        Common.PageInfo.ListPage.RefreshData();
                    });
                }))
                .SetValue("convert", new Func<string, string, string, object>((value, type, format) =>
                {
                    // For "date", text that does not parse gives null. With no format the result
                    // is a UTC string, and with a format it is local time formatted by that
                    // pattern. Every other type goes to GetValue, which keeps the raw string when
                    // it cannot convert.
                    if (type == "date")
                    {
                        if (DateTime.TryParse(value, out var v))
                        {
                            if (format.IsNull())
                            {
                                return v.ToUtcString();
                            }
                            else
                            {
                                return v.ToLocalTime().ToString(format);
                            }
                        }
                    }
                    else
                    {
                        return GetValue(value, type);
                    }
                    return null;
                }))
                .SetValue("navigation", new Action<string, string>((pageid, json)=>
                {
                    Common.MainInvoke(() =>
                    {
                        // The target page setting is always looked up in Common.CurrentPro, not in
                        // the enclosing page's program. An unknown pageid makes the whole call do
                        // nothing.
                        var pp = Common.CurrentPro?.PageSettings.Get(pageid);
                        if (pp == null)
                        {
                            return;
                        }
                        var ele = Element;
                        // Prefers the navigation of the page that contains Element. It falls back
                        // to the app's current page when Element is not on a page.
                        var nav = ele?.ParentContentPage()?.Navigation;
                        if (nav == null)
                        {
                            nav = Common.PageInfo.CurrentPage.Navigation;
                        }
                        Page p;
                        // The new page's data comes from json when it is a JSON object, from a
                        // converted list when it is a JSON list, and otherwise from the current
                        // page's Data.
                        if (json.IsJson())
                        {
                            p = pp.GetPage(json.ToDictionary());
                        }else if (json.IsList())
                        {
                            p = pp.GetPage(json.ConvertList());
                        }
                        else
                        {
                            p = pp.GetPage(CurrentPage?.Data);
                        }
                        nav.PushAsync(p);
                    });
                }))
                .SetValue("copyToClipboard", new Action<string>((text) =>
                {
                    // The returned task is not awaited, so the script goes on before the clipboard
                    // write has finished.
                    Clipboard.SetTextAsync(text);
                }))
                .SetValue("runAction", new Action(() =>
                {
                    Common.MainInvoke(() =>
                    {
                        // Runs the Action supplied by the host on the UI thread. Nothing happens
                        // when none was set.
                        Action?.Invoke();
                    });
                }))
                .SetValue("format", new Func<string, string, object , string>((field, sign, data) =>
                {
                    // Builds a single placeholder from the field and sign and formats it against
                    // data. For example, field "Amount" and sign "N2" give the template
                    // "@@Amount#N2@@".
                    return StringFormat.Format("@@"+field+"#"+sign+"@@", data.ToDictionary());
                }))
                .SetValue("getNetDate", new Func<object>(() =>
                {
                    return A.Request.Now(true);
                }))
                .SetValue("apiRequest", A.Request)
                .SetValue("encrypt", new Func<string,string>((text) =>{ return WelretraCommon.Essentials.Common.Encrypt(text, "ENCRYPTION_KEY_PLACEHOLDER"); }))
                .SetValue("decrypt", new Func<string,string>((text) =>{ return WelretraCommon.Essentials.Common.Decrypt(text, "ENCRYPTION_KEY_PLACEHOLDER"); }))
                .SetValue("element", new Func<object>(() =>
                {
                  return Element;
                }))
                ;
            // In offline mode getProDatas is added, and requestApiData and requestApiDatas are
            // registered again. Because SetValue overwrites a global of the same name, scripts
            // then always get serialized strings, with no type argument.
            if (OffLine.IsOffLine)
            {
                JsEngine.SetValue("getProDatas", new Func<string, string>((api) => {
                    // Gets the rows from the offline query store for the current program. If that
                    // lookup gives null, the script gets null.
                    var v = OffLine.GetQueryDatas(api, Common.CurrentPro);
                    return v?.Datas.Serialize();
                    }))
                         .SetValue("requestApiData", new Func<string, object, string>((api, pars) =>
                         {
                             var pp = pars.ToDictionary();
                             var ss = A.Request.GetList(api, pp).One();
                             return ss.Serialize();
                         }
                        )
                          )
                         .SetValue("requestApiDatas", new Func<string, object, string>((api, pars) =>
                         {
                             var pp = pars.ToDictionary();
                             var ss = A.Request.GetList(api, pp);
                             return ss.Serialize();
                         }
                        )
                          )
                    ;
            }
            A.Common.JavaScriptInit(this);
        }
        /// <summary>
        /// Gives null for empty input. Any exception, including script errors, is written out
        /// through WriteLine and gives null instead of being thrown. Scripts run in the shared
        /// engine, so globals they create persist.
        /// </summary>
        public object ExecuteObject(string javascript)
        {
            if (javascript.IsNull())
            {
                return null;
            }
            object result = null;
            string f=null;
            try
            {
                // The script text is first run through StringFormat.Format with the current Data.
                // This happens before parsing, so the JavaScript source is whatever text that call
                // returns.
                f = StringFormat.Format(javascript, Data);
                if (!f.Trim().StartsWith("function"))
                {
                    // A plain body is wrapped in a global function js and called, so its value
                    // must come from a return statement. For example, "return 1+2" gives the
                    // string "3". Each call replaces the previous js.
                    var sc = JsEngine.Execute("function js() { " + f + " }").Invoke("js");
                    result = GetValue(sc);
                }
                else
                {
                    // Text that starts with "function" is run as declarations, and the global
                    // result is read. If that is undefined or null, which GetValue turns into
                    // null, the same text is evaluated again and its completion value is used.
                    var engine = JsEngine.Execute(f);
                    result = GetValue(engine.GetValue("result"));
                    if (result == null)
                    {
                        result = GetValue(engine.Evaluate(f));
                    }

                }
            }
            catch (Exception ex)
            {
                ex.ToString().WriteLine();
            }
            return result;
        }
        /// <summary>
        /// Strings are returned as they are. Other objects are tried as dictionaries and serialized
        /// when that gives a non-empty result. Anything left over falls back to ToString. Because
        /// GetValue turns JS numbers and booleans into strings, mostly script objects reach the
        /// dictionary step.
        /// </summary>
        public string Execute(string javascript)
        {
            var sc = ExecuteObject(javascript);
            if (sc is string)
            {
                return (string)sc;
            }
            else if (sc != null)
            {
                var s = sc.ToDictionary();
                if (!s.IsNull())
                {
                    return s.Serialize();
                }
            }
            return sc?.ToString();
        }
        object GetValue(string value, string type)
        {
            // The type is matched case-insensitively. "datetime"/"dt" parse to local time, and
            // text that fails to parse is returned unchanged. "d" converts to a dictionary. Any
            // other or missing type returns the string as it is.
            switch (type?.ToLower())
            {
                case "datetime":
                case "dt":
                    if (DateTime.TryParse(value, out var v))
                    {
                        return v.ToLocalTime();
                    }
                    break;
                case "d":
                    return value.ToDictionary();
                default:
                    break;
            }
            return value;
        }
        Element FindView(string name)
        {
            // "this" gives Element only when it is a View, so a Page element gives null.
            // "ParentPage" gives the enclosing content page.
            switch (name)
            {
                case "this":
                    return Element as View;
                case "ParentPage":
                    return Element.ParentContentPage();
            }
            var f = PageSetting?.Fields.Get(name);
            // Lookup order: the control recorded in this page's field settings, then the model's
            // named views, then a search of the current page's content. The first non-null value
            // wins, but a value that is not an Element still gives null.
            object view = (object)f?.Control ??
                Model?.Views.Get(name) ??
                (Common.PageInfo.CurrentPage == null ? null : AppExtend.FindView(Common.PageInfo.CurrentPage.Content, name));
            if (view is Element)
            {
                return view as Element;
            }
            return null;
        }
        void SetControlProperty(string field, string name, string value)
        {
            // A parent page takes the property directly. If there is no parent page, the call
            // falls through and treats "ParentPage" as an ordinary field name.
            if (field == "ParentPage")
            {
                var ppage = Element?.ParentContentPage();
                if (ppage != null)
                {
                    ppage.SetProperty(name, value);
                    return;
                }
            }
            // The field setting is found on the calling thread. Only the property writes below are
            // sent to the UI thread.
            var fs = PageSetting?.Fields.Get(field);
            Common.MainInvoke(() =>
                {
                    if (fs != null)
                    {
                        // IsAllowBlank is stored as a real bool on the settings when the text
                        // parses. The code does not return there, so the same string value is
                        // still passed on to the model, layout and control.
                        if (name == "IsAllowBlank" && bool.TryParse(value, out var v))
                        {
                            fs.SetProperty(name, v);
                        }
                        // The model takes the value only when its runtime type has a property with
                        // exactly this name. Layout and control are always tried when present.
                        if (fs.Model?.GetType().GetProperty(name) != null)
                        {
                            fs.Model.SetProperty(name, value);
                        }

                        if (fs.Layout != null)
                        {
                            Common.SetProperty(fs.Layout, name, value);
                        }
                        var control = fs.Control;
                        if (control != null)
                        {
                            Common.SetProperty(control, name, value);
                        }
                    }
                    else
                    {
                        // Without field settings, the property is set by name on whatever FindView
                        // finds. Unknown names are ignored.
                        var c = FindView(field);
                        if (c == null)
                        {
                            return;
                        }
                        c.SetProperty(name, value);
                    }
                }
                , "SetControlProperty"
                );
        }
        void SetChildProperty(string field, string name, string value)
        {
            // The search starts from Element and goes through children or parents. Nothing is
            // scheduled unless the match is an Element.
            var view = AppExtend.FindViewByChildrenOrParent(Element, field);
            var c = view as Element;
            if (c != null)
            {
                Common.MainInvoke(() =>
                {
                    FieldSettings fs = null;
                    Controls.IControl lay = view as Controls.IControl;
                    // Field settings are used only when the found view is an IControl whose Field
                    // has a non-empty field name. Otherwise the else branch looks the name up
                    // again with FindView.
                    if (lay != null && lay.Field != null && !lay.Field.Field.IsNull())
                    {
                        fs = lay.Field;
                    }
                    if (fs != null)
                    {
                        if (name == "IsAllowBlank" && bool.TryParse(value, out var v))
                        {
                            fs.SetProperty(name, v);
                        }
                        if (fs.Model?.GetType().GetProperty(name) != null)
                        {
                            fs.Model.SetProperty(name, value);
                        }

                        if (fs.Layout != null)
                        {
                            Common.SetProperty(fs.Layout, name, value);
                        }
                        var control = fs.Control;
                        view = control as View;
                        if (control != null)
                        {
                            Common.SetProperty(control, name, value);
                        }
                    }
                    else
                    {
                        view = FindView(field);
                        view?.SetProperty(name, value);
                    }
                }
                , "SetChildProperty"
                );
            }
        }
        object GetChildProperty(string field, string name)
        {
            // Only Views can be read, so a match that is not a View gives null.
            var view = AppExtend.FindViewByChildrenOrParent(Element, field) as View;
            return view?.GetProperty(name);
        }
        object InvokeMethod(string field, string name, object value)
        {

            var control = FindView(field);
            if (control == null)
            {
                return null;

            }
            object[] pars = null;
            // A JS object reaches .NET as an ExpandoObject, and its values become the arguments in
            // property order. For example, {a:1,b:'x'} gives (1,'x'). An object[] is used as it
            // is. Any other non-null value becomes a single argument, and null means no arguments.
            switch (value)
            {
                case ExpandoObject exo:
                    pars = exo.Select(p => p.Value).ToArray();
                    break;
                case object[] objs:
                    pars = objs;
                    break;
                default:
                    if (value != null)
                    {
                        pars = new object[] { value };
                    }
                    break;
            }
            object res = null;
            try
            {
                // The call is tried first on the calling thread. Any exception leads to a retry
                // inside Common.MainInvoke.
                res = control.InvokeMethod(name, pars);
            }
            catch
            {
                Common.MainInvoke(() =>
                {
                    // res is returned as soon as MainInvoke returns. The retry's result reaches
                    // the script only if the lambda has already run by then.
                    res = control.InvokeMethod(name, pars);
                }, "InvokeMethod"
                );
            }
            return res;
        }

        object GetValue(Jint.Native.JsValue jv)
        {
            object result = null;
            if (jv != null)
            {
                // Strings, booleans and numbers all come back as .NET strings, so true becomes
                // "true" and 2.5 becomes "2.5". Objects and arrays are turned into .NET objects by
                // ToObject. Undefined, null and every other type give null.
                switch (jv.Type)
                {
                    case Jint.Runtime.Types.String:
                    case Jint.Runtime.Types.Boolean:
                    case Jint.Runtime.Types.Number:
                        result = jv.ToString();
                        break;
                    case Jint.Runtime.Types.Object:
                        result = jv.ToObject();
                        break;
                    default:
                        break;
                }
            }
            return result;
        }
    }
}
