/*
 * Acts as a bindable base model: it holds a string dictionary of data, the views registered
 * against it, an image and commands, and raises property changes so bindings read them again.
 * Bindings reach the data through indexer wrappers that the model builds. DataValue turns
 * field#sign paths into typed values, colors or images. JsValue runs a script taken from the Xaml
 * settings, ViewValue reads another view's properties or data, and DataModel compares fields.
 * Assigning Data or calling RefreshData drops the stored DataValue wrapper, so the next read
 * builds a fresh one.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using WelretraCommon;
using ObdeTec.Interface;

namespace ObdeTec
{
    public class IModel : IModelBase, IData
    {
        public virtual Dictionary<string, string> Data
        {
            get { return _Data; }
            // Clearing _DataValue throws away any images cached on the old wrapper; the DataValue
            // getter creates a new one on next access.
            set { _Data = value; _DataValue = null; OnDataChanged(); }
        }
        public IModel ParentModel { get; set; }
        /// <summary>
        /// 当前界面的model
        /// </summary>
        public IContentPage ContentPage
        {
            get
            {
                // Ignores this model's own views and reads the globally current page on each get.
                return Common.PageInfo.CurrentPage2;
            }
        }
        /// <summary>
        /// 当前页面的控件，主要用于处理数据状态
        /// </summary>
        public View CurrentView { get; set; }
        public Dictionary<string, View> Views { get; set; } = new Dictionary<string, View>();

        private ImageSource _Image = null;
        public virtual ImageSource Image
        {
            get { return _Image; }
            set { _Image = value; OnPropertyChanged("Image"); }
        }

        private Command _Command = null;
        public virtual Command Command
        {
            get
            {
                // When no command was assigned, the first entry of Commands is used; with an empty
                // list this yields null.
                return _Command ?? Commands.FirstOrDefault();
            }
            set { _Command = value; OnPropertyChanged("Command"); }
        }
        public List<Command> Commands { get; } = new List<Command>();
        public void AllPropertyChanged()
        {
            var type = GetType();
            List<string> ps = new List<string>();
            // These three names are left out of the notification; every other public property of
            // the runtime type is announced in a single OnPropertyChanged call.
            List<string> sp = new List<string>() { "Session", "ContentPage", "Resources" };
            foreach (var p in type.GetProperties())
            {
                if (!sp.Contains(p.Name))
                    ps.Add(p.Name);
            }
            OnPropertyChanged(ps.ToArray());
        }

        #region 刷新界面
        public virtual void Refresh()
        {
            // Each registered view is refreshed through reflection: a view is called only when its
            // type has a public Refresh method, and null views are skipped.
            this.Views.Values.Each(v => v?.GetType().GetMethod("Refresh")?.Invoke(v, null));
        }
        public virtual void RefreshData()
        {
            // The wrapper is cleared before notifying, so bindings on DataValue get a new instance
            // and drop values cached from earlier image loads.
            _DataValue = null;
            OnPropertyChanged("Data", "DataValue");
        }
        #endregion
        #region 获取控件
        /// <summary>
        /// 获取指定控件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="index">默认为第一个，大于0为指定顺序数，小于0为从后往前的顺序</param>
        /// <returns></returns>
        public T GetView<T>(int index = 0) where T : class
        {
            return GetViews<T>().Get(index);
        }
        /// <summary>
        /// 获取所有指定控件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public List<T> GetViews<T>() where T : class
        {
            // Matches are collected in the enumeration order of Views, and that is the order
            // GetView's index counts against.
            var vs = new List<T>();
            foreach (var v in this.Views.Values)
            {
                var sv = v as T;
                if (sv != null)
                    vs.Add(sv);
            }
            return vs;
        }
        #endregion

        protected XamlSettings _Xaml = null;
        public virtual XamlSettings Xaml
        {
            get
            {
                // Once resolved, the settings stay cached even if views change, until the setter
                // replaces them.
                if (_Xaml == null)
                {
                    // Lookup order: the page holding the first registered view, then that page's
                    // project, then the current project, then the current page.
                    var p = this.Views.Values.Get(0).ParentIContentPage();
                    _Xaml = p?.Xaml ?? p?.Pro?.Xaml ?? Common.CurrentPro?.Xaml ?? ContentPage?.Xaml;
                }
                return _Xaml;
            }
            set { _Xaml = value; }
        }
        #region Session 和 PageData
        public Dictionary<string, string> Session
        {
            get { return Common.UD?.Datas; }
        }
        public Dictionary<string, string> PageData
        {
            get { return Common.PageInfo.CurrentPage2?.Data; }
        }
        #endregion
        #region 数据结构
        private Dictionary<string, string> _Data = new Dictionary<string, string>();
        /// <summary>
        /// 数据
        /// </summary>
        public void OnDataChanged()
        {
            OnPropertyChanged("Data", "DataValue");
        }
        /// <summary>
        /// 运行时数据
        /// </summary>
        public class ModelDataValue
        {
            /// <summary>
            /// _Cache holds values loaded asynchronously for the img sign, keyed by field. It is
            /// checked before the data, so a loaded image takes the place of the raw value.
            /// </summary>
            IModel _Model;
            Dictionary<string, object> _Cache;
            public ModelDataValue(IModel Model)
            {
                _Model = Model;
                _Cache = new Dictionary<string, object>();
            }
            private Dictionary<string, string> _Data = null;
            public Dictionary<string, string> Data
            {
                get
                {
                    // Unless it is set to a nested JSON object or to page data, the wrapper reads
                    // the model's live dictionary.
                    return _Data ?? _Model.Data;
                }
                set { _Data = value; }
            }

            public object this[string signs]
            {
                get
                {
                    if (signs.IsNull()) return null;
                    // Example: "order][price#double" splits at '#' into field "order.price" and
                    // sign "double", because "][" is replaced with "." before lookup. A key
                    // without '#' uses the whole string as the field.
                    var fs = signs.Split('#');
                    var field = (fs.Length == 1 ? signs : fs[0]).Replace("][", ".");

                    if (_Cache.ContainsKey(field)) return _Cache[field];
                    var value = Data.Get(field, null, false);
                    // A value holding JSON comes back as a nested wrapper over the parsed
                    // dictionary before any sign is looked at, so a binding path can go on into
                    // it.
                    if (value.IsJson())
                        return new ModelDataValue(_Model) { Data = value.ToDictionary() };

                    var sign = fs.Get(1);
                    if (!sign.IsNull())
                    {
                        switch (sign.ToLower())
                        {
                            case "int":
                                int iv = 0;
                                // Text that cannot be parsed, including null, gives 0 instead of
                                // failing the binding.
                                return int.TryParse(value, out iv) ? iv : 0;
                            case "double":
                                double dv = 0;
                                return double.TryParse(value, out dv) ? dv : 0.0;
                            case "bool":
                                double dv2 = 0;
                                // Numeric text counts as true only when it is greater than zero,
                                // so "0" and "-1" are false; any other text falls back to IsTrue.
                                if (double.TryParse(value, out dv2))
                                    return dv2 > 0;
                                else
                                    return value.IsTrue();
                            case "!bool":
                                double dv3 = 0;
                                if (double.TryParse(value, out dv3))
                                    return !(dv3 > 0);
                                else
                                    return !value.IsTrue();
                            case "isnull":
                                return value.IsNull();
                            case "!isnull":
                                return !value.IsNull();
                            case "data":
                                if (!value.IsJson())
                                    return null;
                                return value.ToDictionary();
                            case "color":
                                // The Xaml setting Color<field> is read as a JSON map from data
                                // value to hex color. For example, field Status with value "2"
                                // looks up key "2" in that map.
                                var s = _Model.Xaml?.GetValue($"Color{field}");
                                if (s.IsJson())
                                {
                                    var ds = s.ToDictionary();
                                    var c = ds.Get(value, null, false);
                                    if (!c.IsNull())
                                        return Color.FromHex(c);
                                    // When the value has no entry and the model is a list item,
                                    // the item's Index picks a map entry by position, wrapping
                                    // around: Index 5 with 3 entries picks position 2.
                                    if (this._Model is Models.ListLayoutItemModel llim)
                                    {
                                        var index = llim.Index;
                                        if (index >= ds.Count)
                                            index = index % ds.Count;
                                        if (index >= 0 && ds.Count > index)
                                            return Color.FromHex(ds.Values.Get(index));
                                    }
                                }
                                // Ends up here when the setting is not JSON or no entry matched.
                                return Color.Default;
                            case "img":
                            case "imgs":
                                // The load starts and null is returned at once; the picture
                                // arrives later through the cache or the model's Image.
                                SetImage(field, value, sign);
                                return null;

                            default:
                                // Any other sign goes to StringFormat as an @@field#sign@@
                                // placeholder, evaluated against this wrapper's data.
                                return StringFormat.Format("@@" + field + "#" + sign + "@@", Data, null, null);
                        }
                    }
                    // A missing field with no sign gives an empty string, not null.
                    return value ?? string.Empty;
                }
            }
            private async void SetImage(string field, string value, string sign)
            {
                if (value.IsNull())
                    return;
                Models.ImageInfo info = await A.Request.GetImageAsync(value, Data);
                if (info.Source != null)
                {
                    // The four-letter sign "img" caches the source under its field. The
                    // five-letter "imgs" sets the model's Image property instead.
                    if (sign.Length == 4)
                    {
                        _Cache[field] = info.Source;
                        // A wrapper over the model's own data is assigned through the DataValue
                        // setter, which stores a clone and raises the change, making the bindings
                        // read this field again and hit the cache.
                        if (_Data == null)
                            _Model.DataValue = this;
                    }
                    else
                        _Model.Image = info.Source;
                }
            }

            public ModelDataValue Clone()
            {
                // The shallow copy shares _Model, _Data and the _Cache dictionary with the
                // original, so cached images carry over to the copy.
                return this.MemberwiseClone() as ModelDataValue;
            }
        }
        /// <summary>
        /// 运行时数据
        /// </summary>
        public ModelDataValue PageValue
        {
            get
            {
                // Builds a new wrapper on every read, over the current page's data, so nothing is
                // kept in its cache between reads.
                return new ModelDataValue(this) { Data = PageData };
            }
        }

        private ModelDataValue _DataValue;
        /// <summary>
        /// 运行时数据
        /// </summary>
        public ModelDataValue DataValue
        {
            // Created lazily and kept until Data is assigned, RefreshData runs or the setter
            // replaces it.
            get { return _DataValue ?? (_DataValue = new ModelDataValue(this)); }
            set { _DataValue = value?.Clone(); OnPropertyChanged("DataValue"); }
        }

        public class ModelResources
        {
            public object this[string name]
            {
                get
                {
                    // Names that are missing from the application resources give null instead of
                    // throwing.
                    var rs = Application.Current.Resources;
                    object o = null;
                    if (rs.ContainsKey(name)) o = rs[name];
                    return o;
                }
            }
        }
        /// <summary>
        /// 外部资源
        /// </summary>
        public ModelResources Resources
        {
            get
            {
                return new ModelResources();
            }
        }
        public class ModelJavascriptValue
        {
            IModel _Model;
            public ModelJavascriptValue(IModel Model)
            {
                _Model = Model;
            }
            public object this[string name]
            {
                get
                {
                    // Any failure in the lookup or the script is swallowed, and the indexer then
                    // returns null.
                    try
                    {
                        // The index picks a child element of the Xaml settings root; its text is
                        // run as a script with this model and its data.
                        var value = _Model.Xaml?.Root?.Element(name)?.Value;
                        if (!value.IsNull())
                        {
                            var r = new MyJavaScript() { Data = _Model.Data, Model = _Model }.Execute(value);
                            if (!r.IsNull())
                            {
                                // The result's shape sets its type: a leading '#' becomes a hex
                                // color, "true" or "false" becomes a bool, and "res:Name" returns
                                // that application resource when it exists. Anything else,
                                // including a "res:" name that is not found, stays a string.
                                if (r.StartsWith("#"))
                                    return Color.FromHex(r);
                                else if (bool.TryParse(r, out bool b))
                                    return b;
                                else if (r.StartsWith("res:") && Application.Current.Resources.TryGetValue(r.Substring(4), out var o))
                                    return o;
                                else
                                    return r;
                            }
                        }
                    }
                    catch { }
                    return null;
                }
            }
        }
        /// <summary>
        /// Javascript脚本取值
        /// </summary>
        public ModelJavascriptValue JsValue
        {
            get
            {
                return new ModelJavascriptValue(this);
            }
        }

        public class ModelViewValue
        {
            IModel _Model;
            public ModelViewValue(IModel Model)
            {
                _Model = Model;
            }
            public object this[string signs]
            {
                get
                {
                    try
                    {
                        // Gives null when no views are registered, because the page is found
                        // through the first view.
                        if (signs.IsNull() || _Model.Views.Count == 0) return null;
                        // Example: "txtName][Text" finds view txtName on that page and returns its
                        // Text property. "grid][Data][city" reads key city from a dictionary
                        // property. When the property is missing, the segments after the first are
                        // read from the view's IData data or its binding model's Data.
                        var fs = signs.Split("][");
                        var cv = (_Model.Views.Values.First().ParentContentPage().FindView(fs[0]) as View);
                        if (fs.Length >= 2)
                        {
                            var ps = cv.GetProperty(fs[1]);
                            if (ps != null)
                            {
                                if (fs.Length == 2)
                                    return ps;
                                if (ps is Dictionary<string, string> sd)
                                    return sd.Get(fs, 2);
                            }
                        }
                        if (cv is IData id)
                            return id.Data.Get(fs, 1);
                        else if (cv.BindingContext is IModel cm)
                            return cm.Data.Get(fs, 1);
                    }
                    catch { }
                    return null;
                }
            }
        }
        /// <summary>
        /// 视图取值
        /// </summary>
        public ModelViewValue ViewValue
        {
            get
            {
                return new ModelViewValue(this);
            }
        }

        public class ModelData
        {
            IModel _Model;
            public ModelData(IModel Model)
            {
                _Model = Model;
            }
            public string Field;
            public string Value
            {
                get
                {
                    return _Model.Data.Get(Field, null, false);
                }
            }
            /// <summary>
            /// IsNull, IsNotNull and Bool read the field chosen by the first index.
            /// </summary>
            public bool IsNull { get { return Value.IsNull(); } }
            public bool IsNotNull { get { return !IsNull; } }
            public bool Bool { get { return Value.IsTrue(); } }
            /// <summary>
            /// Two-step indexer: the first index sets Field and returns a new ModelData, and the
            /// second compares that field's value. DataModel[Status][2] is true when Status equals
            /// "2", and DataModel[Status][!2] is true when it does not.
            /// </summary>
            public object this[string field]
            {
                get
                {
                    if (Field == null)
                        return new ModelData(_Model) { Field = field };
                    var value = _Model?.Data.Get(Field, null, false);
                    if (field.StartsWith("!"))
                        return value != field.Substring(1);
                    return value == field;
                }
            }
        }
        /// <summary>
        /// 获取数据指定属性
        /// </summary>
        public ModelData DataModel
        {
            // Builds a new helper on each access, with no field chosen.
            get { return new ModelData(this); }
        }
        #endregion
    }
}
