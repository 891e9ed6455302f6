using ObdeTec.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using WelretraCommon;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ObdeTec
{
    /// <summary>
    /// App-side helpers for views: finding views and pages, building views from XAML and
    /// templates, value conversion and click handling.
    /// </summary>
    public static class AppExtend
    {
        #region 查找视图

        /// <summary>Nearest ancestor of type T, not counting the element itself.</summary>
        public static T Parent<T>(this Element e) where T : class
        {
            for (var p = e?.Parent; p != null; p = p.Parent)
                if (p is T t) return t;
            return null;
        }

        public static IContentPage ParentIContentPage(this Element e) => e as IContentPage ?? e.Parent<IContentPage>();
        public static IContentPage ParentIContentPage<T>(this MyList<T> list) => list.Parent.ParentIContentPage();
        public static ContentPage ParentContentPage(this Element e) => e as ContentPage ?? e.Parent<ContentPage>();
        public static Dictionary<string, string> ParentContentPageData(this Element e) => e.ParentIContentPage()?.Data;

        /// <summary>The page below this one in its navigation stack.</summary>
        public static Page PrePage(this Page page)
        {
            var stack = page.Navigation.NavigationStack.ToList();
            var i = stack.IndexOf(page);
            return i > 0 ? stack[i - 1] : null;
        }

        /// <summary>The element and all its logical descendants, depth first.</summary>
        static IEnumerable<Element> Descendants(Element e)
        {
            if (e == null) yield break;
            yield return e;
            foreach (var c in ((IElementController)e).LogicalChildren.ToList())
                foreach (var d in Descendants(c))
                    yield return d;
        }

        static bool IsNamed(Element e, string name) => e.StyleId == name || (e as ICustomView)?.ControlName == name || (e as IControl)?.Field?.Field == name;

        public static List<T> FindViews<T>(this Element e) => Descendants(e).OfType<T>().ToList();
        public static T FindView<T>(this Element e) => Descendants(e).OfType<T>().FirstOrDefault();
        public static Element FindViewByChildren(this Element e, string name) => name == null ? null : Descendants(e).FirstOrDefault(v => IsNamed(v, name));

        /// <summary>By name below the element, else by x:Name in the nearest enclosing name scope.</summary>
        public static Element FindView(this Element e, string name)
        {
            var v = e.FindViewByChildren(name);
            for (var p = e; v == null && p != null && name != null; p = p.Parent)
                if (NameScope.GetNameScope(p) is INameScope ns)
                    return ns.FindByName(name) as Element;
            return v;
        }

        /// <summary>Searches below the element, then below each ancestor in turn.</summary>
        public static Element FindViewByChildrenOrParent(this Element e, string name)
        {
            for (var p = e; p != null; p = p.Parent)
                if (p.FindViewByChildren(name) is Element v) return v;
            return null;
        }

        public static T FindViewByChildrenOrParent<T>(this Element e) where T : class
        {
            for (var p = e; p != null; p = p.Parent)
                if (p.FindView<T>() is T v) return v;
            return null;
        }

        /// <summary>Waits until the element is inside a page, then searches it and its ancestors.</summary>
        public static Task<Element> FindViewByParentAsync(this Element e, string name)
        {
            var tcs = new TaskCompletionSource<Element>();
            e.OnParentContentPageSet(cp => tcs.TrySetResult(e.FindViewByChildrenOrParent(name)));
            return tcs.Task;
        }

        /// <summary>The first binding context set on the element or an ancestor.</summary>
        public static object GetBindingContext(this Element e)
        {
            for (var p = e; p != null; p = p.Parent)
                if (p.BindingContext != null) return p.BindingContext;
            return null;
        }

        public static Layout<View> FindLayout(this Element e, string name) => e.FindView(name) as Layout<View>;

        /// <summary>A resource by key from the element or its ancestors, then from the application.</summary>
        public static T GetResource<T>(this Element e, string key) where T : class
        {
            for (var p = e; p != null; p = p.Parent)
                if (p is VisualElement ve && ve.Resources != null && ve.Resources.TryGetValue(key, out var o) && o is T t) return t;
            return Application.Current?.Resources?.TryGetValue(key, out var a) == true ? a as T : null;
        }

        #endregion

        #region 创建视图

        /// <summary>
        /// Builds a view from XAML text. The root element's type is taken from name ("{ns}Tag",
        /// as XElement.Name gives it) or from the text; null when the text gives no view.
        /// </summary>
        public static View XamlView(this string xaml, string name = null, Dictionary<string, string> data = null)
        {
            if (xaml.IsNull()) return null;
            try
            {
                // Text without the Forms default namespace (an element cut from a settings document) gets it.
                if (!xaml.Contains("xmlns=")) xaml = XamlSettings.XamlParse(xaml);
                if (data != null) xaml = StringFormat.Format(xaml, data);
                var type = XamlType(name == null ? XElement.Parse(xaml).Name : XName.Get(name));
                var view = (View)Activator.CreateInstance(type);
                return view.LoadFromXaml(xaml);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
                return null;
            }
        }

        static Type XamlType(XName n)
        {
            var ns = n.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                var p = ns.Substring(14).Split(';');
                var asm = p.Length > 1 ? p[1].Substring(p[1].IndexOf('=') + 1) : typeof(AppExtend).Assembly.GetName().Name;
                return Type.GetType($"{p[0].Trim()}.{n.LocalName}, {asm.Trim()}", true);
            }
            var forms = typeof(View).Assembly;
            return forms.GetCustomAttributes<XmlnsDefinitionAttribute>()
                .Select(a => forms.GetType(a.ClrNamespace + "." + n.LocalName)).First(t => t != null);
        }

        public static View CreateView(this DataTemplate template)
        {
            var o = template?.CreateContent();
            return o as View ?? (o as ViewCell)?.View;
        }

        /// <summary>A template selector picks its template from the container's binding context.</summary>
        public static View CreateView(this BindableObject container, DataTemplate template)
            => (template is DataTemplateSelector s ? s.SelectTemplate(container.BindingContext, container) : template).CreateView();

        public static DataTemplate CreateItemTemplate(IEnumerable<FieldSettings> fields) => MyTemplate.CreateItemTemplate(fields);
        public static View BuildItemTemplateContent(IEnumerable<FieldSettings> fields, Dictionary<string, string> data) => MyTemplate.BuildItemTemplateContent(fields, data);
        public static void SetItemTemplate(BindableObject b, PageSettings p) => MyTemplate.SetItemTemplate(b, p);
        public static void SetItemsSource(BindableObject b, IEnumerable items) => BindableLayout.SetItemsSource(b, items);

        public static void AddView(this Layout<View> layout, View view) => layout.Children.Add(view);

        /// <summary>Fields of one Group share a Grid, one column per field; the Grid is added at the group's first field.</summary>
        public static void AddGroupView(this Layout<View> layout, Dictionary<string, Grid> groups, FieldSettings fs, View view)
        {
            if (!groups.TryGetValue(fs.Group, out var grid))
                layout.Children.Add(groups[fs.Group] = grid = new Grid());
            grid.Children.AddHorizontal(view);
        }

        #endregion

        #region 数据与值

        /// <summary>A copy of the data with "field_format" added for every field that has a Format.</summary>
        public static Dictionary<string, string> ParseData(Dictionary<string, string> data, IEnumerable<FieldSettings> fields)
        {
            var d = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);
            foreach (var fs in fields ?? Enumerable.Empty<FieldSettings>())
                if (!fs.Format.IsNull())
                    d[fs.Field + "_format"] = FormatValue(fs.FormatParse, d, fs.PageID, fs.Parent);
            return d;
        }

        public static string FormatValue(string format, Dictionary<string, string> data, string pageid = null, ProgramSettings pro = null)
            => StringFormat.Format(format, data, pageid, pro);

        /// <summary>Converts text to enums, Xamarin.Forms types with a type converter (Color, Thickness...) and plain types.</summary>
        public static object ChangeType(object value, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (value != null && !t.IsInstanceOfType(value) && t.GetCustomAttribute<TypeConverterAttribute>() is TypeConverterAttribute tc)
                return ((TypeConverter)Activator.CreateInstance(Type.GetType(tc.ConverterTypeName, true))).ConvertFromInvariantString(value.ToString());
            return WelretraCommon.Essentials.Common.ChangeType(value, type);
        }

        /// <summary>True for an API that writes a record: its path ends with "update", or with "create" when isCreate.</summary>
        public static bool IsUpdateApi(this string api, bool isCreate = true)
        {
            var path = api?.Split('?')[0].Trim().ToLower() ?? "";
            return path.EndsWith("update") || isCreate && path.EndsWith("create");
        }

        /// <summary>"10", "10,5" or "1,2,3,4"; null for empty text.</summary>
        public static Thickness? ToThickness(this string value)
            => value.IsNull() ? (Thickness?)null : (Thickness)new ThicknessTypeConverter().ConvertFromInvariantString(value);

        public static Task<ImageSource> ParseImageSourceAsync(string path) => FileManage.ParseImageSourceAsync(path);

        /// <summary>Binds the property to Data[field] of the binding context; field defaults to the control's field.</summary>
        public static void SetBindingValue(this BindableObject b, BindableProperty property, string field = null)
        {
            field ??= (b as IControl)?.Field?.Field;
            if (!field.IsNull()) b.SetBinding(property, $"Data[{field}]");
        }

        #endregion

        #region 事件

        /// <summary>Uses the view's own Clicked event when it has one, else a tap gesture.</summary>
        public static void Clicked(this View view, EventHandler handler)
        {
            var ev = view.GetType().GetEvent("Clicked");
            if (ev?.EventHandlerType == typeof(EventHandler))
                ev.AddEventHandler(view, handler);
            else
                view.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => handler(view, EventArgs.Empty)) });
        }

        public static void Clicked(this View view, Action act) => Clicked(view, (EventHandler)((s, e) => act()));
        public static void Clicked(this View view, ICommand command) => Clicked(view, (EventHandler)((s, e) => command?.Execute(view.BindingContext)));

        /// <summary>Runs the action with the page once the element is inside a ContentPage.</summary>
        public static void OnParentContentPageSet(this Element e, Action<ContentPage> act)
        {
            if (e.ParentContentPage() is ContentPage cp)
            {
                act(cp);
                return;
            }
            var top = e;
            while (top.Parent != null) top = top.Parent;
            System.ComponentModel.PropertyChangedEventHandler h = null;
            h = (s, a) =>
            {
                if (a.PropertyName != nameof(Element.Parent) || top.Parent == null) return;
                top.PropertyChanged -= h;
                e.OnParentContentPageSet(act);
            };
            top.PropertyChanged += h;
        }

        /// <summary>Runs the action when scrolling reaches ratio of the scrollable extent, while the view (if given) is visible.</summary>
        public static void OnScrollToEnd(this ScrollView sv, Action act, VisualElement view = null, double ratio = 1)
        {
            sv.Scrolled += (s, e) =>
            {
                if (view?.IsVisible != false && e.ScrollY > 0 && e.ScrollY >= (sv.ContentSize.Height - sv.Height) * ratio)
                    act();
            };
        }

        public static async Task ScrollToAsync(this ScrollView sv, Element element, ScrollToPosition position, bool animated, Action after)
        {
            await sv.ScrollToAsync(element, position, animated);
            after?.Invoke();
        }

        public static T Apply<T>(this T obj, Action<T> act)
        {
            act(obj);
            return obj;
        }

        public static void SetAutoChange(this CarouselView cv) => iCarouselView.SetAutoChange(cv);

        #endregion
    }
}
