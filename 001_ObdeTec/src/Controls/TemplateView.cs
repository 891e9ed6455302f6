/*
 * A content view whose content comes either from a DataTemplate set in code or, lazily, from a
 * named XAML resource loaded once the view gets a parent. Whichever view becomes Content is
 * watched, so this view's IsVisible follows the content's IsVisible. Binding context changes are
 * passed down to the content. When loading yields no content, the view removes itself from a
 * parent layout or hides itself.
 */
using WelretraCommon;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class TemplateView : IContentView
    {
        public string XamlName { get; set; }
        public string NodeName { get; set; }

        private DataTemplate _Template;
        public DataTemplate Template
        {
            get => _Template;
            set
            {
                _Template = value;
                // Setting Template builds its content at once. If the template produces something
                // that is not a View, the previous Content is kept.
                if (value?.CreateContent() is View view)
                {
                    Content = view;
                    view.PropertyChanged += Content_PropertyChanged;
                    IsVisible = view.IsVisible;
                }
            }
        }

        public static readonly BindableProperty TemplateProperty = Common.BindableProperty(nameof(Template), typeof(DataTemplate), typeof(TemplateView), mode: BindingMode.OneWay);

        public TemplateView()
        {

        }

        public TemplateView(string xamlName,string nodeName = null)
        {
            XamlName = xamlName;
            NodeName = nodeName;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Loading waits until the view is attached and runs only while there is no content
            // yet, so a Template set earlier wins over XamlName.
            if (Content == null && !XamlName.IsNull())
            {
                Init();
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (Content != null)
            {
                Content.BindingContext = BindingContext;
            }
        }

        /// <summary>
        /// This is async void: errors are caught and logged inside, and callers cannot await it, so
        /// Content may appear after the method returns.
        /// </summary>
        public async void Init()
        {
            try
            {
                #region 载入樣版
                if (!XamlName.IsNull())
                {
                    
                    var xamlSettings = await XamlSettings.CreateAsync(XamlName);

                    if (xamlSettings?.Root != null)
                    {
                        // A named child element of the root is tried first, and its first node's
                        // markup is turned into a view. If that yields nothing, the root's own
                        // first node is used.
                        if (!NodeName.IsNull())
                        {
                            var nodeValue = xamlSettings.Root?.Element(NodeName)?.FirstNode?.ToString();
                            if (nodeValue?.XamlView() is { } item)
                            {
                                Content = item;
                                Content.PropertyChanged += Content_PropertyChanged;
                                return;
                            }
                        }

                        if (xamlSettings.Root.FirstNode?.ToString().XamlView() is {} view)
                        {
                            Content = view;
                        }
                        else
                        {
                            return;
                        }
                        
                        Content.PropertyChanged += Content_PropertyChanged;
                    }
                }
                #endregion

            }
            catch (System.Exception ex)
            {
                Essentials.Common.WriteError(ex);
            }
            finally
            {
                // This runs on every path, including the early returns. With no content the view
                // removes itself from a parent Layout. It hides itself instead when removal throws
                // or when the parent is not a layout.
                if (Content == null)
                {
                    if (Parent is Layout<View> layout)
                    {
                        try
                        {
                            layout.Children.Remove(this);
                        }
                        catch
                        {
                            IsVisible = false;
                        }
                    }
                    else
                    {
                        IsVisible = false;
                    }
                }
                else
                {
                    IsVisible = Content.IsVisible;
                }
            }

        }

        /// <summary>
        /// Keeps this view's visibility in step with the content's visibility.
        /// </summary>
        private void Content_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsVisible))
            {
                IsVisible = Content.IsVisible;
            }
        }

    }
}
