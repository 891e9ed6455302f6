/*
 * Wraps a form field's view in a titled layout whose bound ControlLayoutModel carries the title,
 * required-mark sign, tag flag, color and content. GetLayout is the main entry: it builds the
 * field's view from FieldSettings, then either returns that view on its own, for control types
 * whose styling must reach the inner control, or returns a ControlLayout holding a newly built
 * model. Bindings depend on call order: the constructor builds a model that GetLayout then
 * replaces, and OnParentSet binds the XAML content to whichever model is current once the layout
 * is placed.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelretraCommon;
using ObdeTec.Models;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlLayout : ContentView
    {
        /// <summary>
        /// Set only by the FieldSettings constructor, so IsAllowBlank, which reads and writes
        /// through it, needs a layout built that way.
        /// </summary>
        FieldSettings Field = null;// 类型

        public ControlLayoutModel Model { get; private set; }

        public string Title
        {
            get
            {
                return Model.Title;
            }
            set
            {
                Model.Title = value;
            }
        }

        public bool IsAllowBlank
        {
            get
            {
                return Field.IsAllowBlank;
            }
            set
            {
                Field.IsAllowBlank = value;
                // The required sign shows exactly when blanks are not allowed.
                Model?.SetProperty("IsSignVisible", !value);
            }
        }

        public bool IsTitleVisible
        {
            get
            {
                return Model.IsTitleVisible;
            }
            set
            {
                Model.IsTitleVisible = value;
            }
        }

        public ControlLayout()
        {
            // With no field settings there is no title to show, so it starts hidden.
            Model = new ControlLayoutModel(this)
            {
                IsTitleVisible = false
            };
            Init();
        }

        public ControlLayout(FieldSettings fs)
        {
            Field = fs;
            Model = new ControlLayoutModel(this);

            Init();
        }

        private void Init()
        {
            // Model is the binding context only while InitializeComponent runs; clearing it
            // afterward leaves the real binding to OnParentSet.
            BindingContext = Model;
            InitializeComponent();
            BindingContext = null;//子类自己绑定
        }

        public View ContentView
        {
            get
            {
                return Model?.Content;
            }
            // A null view is ignored and keeps the current content; a model is created on demand
            // so a view assigned before construction finishes still has somewhere to go.
            set//控件设置时才会触发
            {
                if (value == null)
                {
                    return;
                }
                value.HorizontalOptions = LayoutOptions.FillAndExpand;
                value.VerticalOptions = LayoutOptions.FillAndExpand;
                if (Model == null)
                {
                    Model = new ControlLayoutModel(this);
                }
                Model.Content = value;

                IControl ic = value as IControl;
                if (ic != null && ic.Field != null)
                {
                    // Back-links the field to this layout so code holding the field can reach its
                    // wrapper.
                    ic.Field.Layout = this;//绑定
                }
            }
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Model == null)
            {
                Model = new ControlLayoutModel(this);
            }
            // Runs after GetLayout has swapped in its own model, so the inner content binds to
            // that replacement rather than to the constructor's model.
            Content.BindingContext = Model;//Model不能为空
        }

        /// <summary>
        /// Example: an Image field with Mode "ShowTag" hides its title, sets IsShowTag and falls
        /// through; with no color at index 0 it gets GlobalStyle.MainColor, and if it is a key it
        /// gets "*". The same field with any other Mode returns the bare control.
        /// </summary>
        public static View GetLayout(FieldSettings fs)
        {
            View control = fs.CreateView;
            ControlLayout layout = new ControlLayout(fs);
            if (fs.Margin != null)
            {
                layout.Margin = fs.Margin.Value;
            }
            ControlLayoutModel model = new ControlLayoutModel(layout)
            {
                Title = fs.Name,
                Content = control,
                IsVisible = fs.IsVisible
            };
            layout.Model = model;

            if (control == null || fs.Name.IsNull())
            {
                model.IsTitleVisible = false;
            }

            switch (fs.ControlType)
            {
                case ControlType.Image:
                case ControlType.List:
                    {
                        if (fs.ControlType == ControlType.Image)
                        {
                            model.IsTitleVisible = false;
                        }
                        switch (fs.Mode)
                        {
                            case "ShowName":
                                break;
                            case "ShowTag":
                                model.IsShowTag = true;
                                break;
                            default:
                                if (fs.Margin != null && control != null)
                                {
                                    control.Margin = fs.Margin.Value;
                                }
                                // The layout is dropped here, so the field's margin is moved onto
                                // the control itself.
                                return control;//放进来了
                        }
                    }
                    break;
                case ControlType.CheckBox:
                case ControlType.FileUpload:
                case ControlType.FileUploadMultiple:
                case ControlType.UrlButton:
                case ControlType.FlowButton:
                case ControlType.Phone:
                case ControlType.HtmlView:
                case ControlType.Tag:
                case ControlType.Label:
                case ControlType.Template:
                case ControlType.Line:
                case ControlType.Button:
                case ControlType.NavigationButton:
                case ControlType.IconButton:
                case ControlType.TabList:
                case ControlType.Switch:
                case ControlType.Qrcode:
                    {
                        if (fs.Margin != null && control != null)
                        {
                            control.Margin = fs.Margin.Value;
                        }
                        // These types are returned without the layout; the margin goes onto the
                        // control for the same reason.
                        return control;//STYLE等样式需要传到内部控件
                    }
                case ControlType.Month:
                    // Month still returns the layout, but hidden.
                    layout.IsVisible = false;
                    break;
            }

            // An explicit color at index 0 wins; tag mode falls back to the main color.
            if (fs.TryGetColor(0, out Color color))
            {
                model.Color = color;
            }
            else if (model.IsShowTag)
            {
                model.Color = GlobalStyle.MainColor;
            }

            // Key fields are marked required even when blanks are allowed.
            if (!fs.IsAllowBlank || fs.IsKey)
            {
                model.Sign = "*";
                model.IsSignVisible = true;
            }

            return layout;
        }
    }
}
