// Stand-in for Xamarin.Forms.Platform.Android: the activity that loads the app, and renderers that keep their element and native control.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;
using AView = Android.Views.View;
using AWebView = Android.Webkit.WebView;
using EditText = Android.Widget.EditText;
using WebViewClient = Android.Webkit.WebViewClient;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>Makes the app current, shows its main page and modal pages (now and when they change) and starts it.</summary>
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Xamarin.Forms.Application.SetCurrentApplication(application);
            application.NavigationProxy.Inner = new GlobalNavigation();
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Xamarin.Forms.Application.MainPage)) Show(application.MainPage); };
            application.ModalPushed += (s, e) => Show(e.Modal);
            Show(application.MainPage);
            application.SendStart();
        }

        /// <summary>Creates the page's registered renderer, marks its elements as on screen and lays it out at the screen size.</summary>
        void Show(Page page)
        {
            if (page == null || Platform.GetRenderer(page) != null) return;
            Platform.CreateRendererWithContext(page, this);
            Enable(page, this);
            page.DescendantAdded += (s, e) => Enable(e.Element, this);
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            page.SendAppearing();
        }

        /// <summary>As Android attaches a view, its registered renderer is made.</summary>
        static void Enable(Element element, Context context)
        {
            if (element is VisualElement v)
            {
                v.IsPlatformEnabled = true;
                if (Platform.GetRenderer(v) == null) Platform.CreateRendererWithContext(v, context);
            }
            if (element is NavigationPage nav)
            {
                nav.Pushed -= Moved; nav.Pushed += Moved;
                nav.Popped -= Moved; nav.Popped += Moved;
                nav.PoppedToRoot -= Moved; nav.PoppedToRoot += Moved;
            }
            if (element is FlyoutPage flyout)
            {
                flyout.SizeChanged -= Laid; flyout.SizeChanged += Laid;
                flyout.ChildAdded -= Laid; flyout.ChildAdded += Laid;
            }
            if (element is TabbedPage tabs)
            {
                tabs.PropertyChanging -= Leaving; tabs.PropertyChanging += Leaving;
                tabs.CurrentPageChanged -= Selected; tabs.CurrentPageChanged += Selected;
            }
            foreach (var child in ((IElementController)element).LogicalChildren) Enable(child, context);
        }

        /// <summary>As Android lays out a flyout page, its flyout and its detail (also one that replaces it) take its whole size.</summary>
        static void Laid(object sender, EventArgs e)
        {
            var flyout = (FlyoutPage)sender;
            if (flyout.Width > 0 && flyout.Flyout != null && flyout.Detail != null)
                ((IFlyoutPageController)flyout).FlyoutBounds = ((IFlyoutPageController)flyout).DetailBounds = new Rectangle(Point.Zero, flyout.Bounds.Size);
        }

        /// <summary>As Android detaches the page that leaves the top of a navigation stack and attaches the one that comes to it, they disappear and appear.</summary>
        static void Moved(object sender, NavigationEventArgs e)
        {
            var nav = (NavigationPage)sender;
            var stack = nav.Navigation.NavigationStack;
            var left = e is PoppedToRootEventArgs r ? r.PoppedPages.LastOrDefault() : e.Page == nav.CurrentPage ? stack.ElementAtOrDefault(stack.Count - 2) : e.Page;
            left?.SendDisappearing();
            nav.CurrentPage.SendAppearing();
        }

        /// <summary>As Android's tab selection does, the tab left disappears and the tab chosen appears.</summary>
        static void Leaving(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(TabbedPage.CurrentPage)) ((TabbedPage)sender).CurrentPage?.SendDisappearing();
        }

        static void Selected(object sender, EventArgs e) => ((TabbedPage)sender).CurrentPage?.SendAppearing();

        /// <summary>The top page handles back first; else a modal page is closed; else the activity finishes.</summary>
        public override void OnBackPressed()
        {
            var main = Xamarin.Forms.Application.Current?.MainPage;
            var modals = main?.Navigation.ModalStack;
            var top = modals?.Count > 0 ? modals[modals.Count - 1] : main;
            if (top?.SendBackButtonPressed() == true) return;
            if (modals?.Count > 0) main.Navigation.PopModalAsync();
            else base.OnBackPressed();
        }
    }

    /// <summary>As Android's platform does, the navigation outside a navigation page keeps the modal pages and refuses the rest.</summary>
    class GlobalNavigation : INavigation
    {
        readonly List<Page> modals = new List<Page>();
        public IReadOnlyList<Page> ModalStack => modals;
        public IReadOnlyList<Page> NavigationStack => new List<Page>();
        public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);
        public Task PushModalAsync(Page modal, bool animated) { modals.Add(modal); return Task.CompletedTask; }
        public Task<Page> PopModalAsync() => PopModalAsync(true);
        public Task<Page> PopModalAsync(bool animated) { var modal = modals.Last(); modals.Remove(modal); return Task.FromResult(modal); }
        public Task PushAsync(Page page) => throw Refused(nameof(PushAsync));
        public Task PushAsync(Page page, bool animated) => throw Refused(nameof(PushAsync));
        public Task<Page> PopAsync() => throw Refused(nameof(PopAsync));
        public Task<Page> PopAsync(bool animated) => throw Refused(nameof(PopAsync));
        public Task PopToRootAsync() => throw Refused(nameof(PopToRootAsync));
        public Task PopToRootAsync(bool animated) => throw Refused(nameof(PopToRootAsync));
        public void InsertPageBefore(Page page, Page before) => throw Refused(nameof(InsertPageBefore));
        public void RemovePage(Page page) => throw Refused(nameof(RemovePage));
        static InvalidOperationException Refused(string name) => new InvalidOperationException(name + " is not supported globally on Android, please use a NavigationPage.");
    }

    public static class Platform
    {
        public static readonly BindableProperty RendererProperty = BindableProperty.CreateAttached("Renderer", typeof(IVisualElementRenderer), typeof(Platform), null);
        public static IVisualElementRenderer GetRenderer(VisualElement bindable) => (IVisualElementRenderer)bindable.GetValue(RendererProperty);

        /// <summary>Creates the renderer registered with [assembly: ExportRenderer] for the element, if any.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var type = Registrar.Registered.GetHandlerTypeForObject(element);
            // An element with no registered renderer gets null here, where Xamarin.Forms falls
            // back to a default renderer.
            var renderer = type == null ? null : (IVisualElementRenderer)Activator.CreateInstance(type, context);
            renderer?.SetElement(element);
            element.SetValue(RendererProperty, renderer);
            return renderer;
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) =>
            AColor.Argb((byte)(255 * self.A), (byte)(255 * self.R), (byte)(255 * self.G), (byte)(255 * self.B));
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : AView, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }
        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        /// <summary>
        /// Never read here; in Xamarin.Forms, true makes the renderer create and add renderers for
        /// the element's children.
        /// </summary>
        protected bool AutoPackage { get; set; } = true;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            if (Element != null) Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null) Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }
        public TNativeView Control { get; private set; }
        /// <summary>
        /// Only stores the control; Xamarin.Forms also adds it as the renderer's child view and
        /// updates it from the element's properties.
        /// </summary>
        protected void SetNativeControl(TNativeView control) => Control = control;
    }

    public class EntryRenderer : ViewRenderer<Entry, EditText>
    {
        public EntryRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            // A bare EditText: no text, placeholder, color or keyboard is copied from the Entry,
            // and nothing typed in it reaches the Entry, unlike Xamarin.Forms, which keeps the two
            // in step.
            if (e.NewElement != null && Control == null) SetNativeControl(new EditText(Context));
        }
    }

    public class EditorRenderer : ViewRenderer<Editor, EditText>
    {
        public EditorRenderer(Context context) : base(context) { }
        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            // As for Entry, the Editor's text and settings are neither copied to this EditText nor
            // read back from it, unlike Xamarin.Forms.
            if (e.NewElement != null && Control == null) SetNativeControl(new EditText(Context));
        }
    }

    /// <summary>Loads the element's source (an address, or an inline page at its base address), now and when it changes.</summary>
    public class WebViewRenderer : ViewRenderer<WebView, AWebView>, IWebViewDelegate
    {
        public WebViewRenderer(Context context) : base(context) { }
        protected virtual FormsWebViewClient GetWebViewClient() => new FormsWebViewClient(this);
        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement == null || Control != null) return;
            SetNativeControl(new AWebView(Context));
            // The script evaluation hooked next always completes with null, while Xamarin.Forms'
            // renderer completes with the script's result.
            Control.SetWebViewClient(GetWebViewClient());
            ((IWebViewController)e.NewElement).EvaluateJavaScriptRequested += script => { Control.EvaluateJavascript(script, null); return Task.FromResult<string>(null); };
            e.NewElement.Source?.Load(this);
        }
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName) Element.Source?.Load(this);
        }
        public void LoadHtml(string html, string baseUrl) => Control.LoadDataWithBaseURL(baseUrl ?? "file:///android_asset/", html, "text/html", "UTF-8", null);
        public void LoadUrl(string url) => Control.LoadUrl(url);
    }

    public class FormsWebViewClient : WebViewClient
    {
        protected WebViewRenderer Renderer { get; }
        public FormsWebViewClient(WebViewRenderer renderer) { Renderer = renderer; }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    /// <summary>Hooks the navigation page's pop requests, so OnPopViewAsync decides whether a page leaves.</summary>
    public class NavigationPageRenderer : VisualElementRenderer<NavigationPage>
    {
        public NavigationPageRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<NavigationPage> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null) ((INavigationPageController)e.OldElement).PopRequested -= OnPopRequested;
            if (e.NewElement != null) ((INavigationPageController)e.NewElement).PopRequested += OnPopRequested;
        }

        void OnPopRequested(object sender, NavigationRequestedEventArgs e) => e.Task = OnPopViewAsync(e.Page, e.Animated);

        /// <summary>
        /// Resolves true at once and touches no native view, so the page leaves with no animation;
        /// Xamarin.Forms' renderer pops its native fragment first.
        /// </summary>
        protected virtual Task<bool> OnPopViewAsync(Page page, bool animated) => Task.FromResult(true);
    }
}
