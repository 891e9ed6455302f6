/*
 * Displays a short text label with an optional 20-wide icon. Its text can come from Text, from
 * Format parsed against the parent page's data, from the Texts list joined with a separator, or
 * from the bound Field's format via FormatText. Changes to Text or Texts run SetText, which
 * rebuilds the text and hides the control when it is empty. OnParentSet fills in defaults from
 * Field once the control is attached, and XAML bindings read this object's properties because Init
 * sets it as the Content's BindingContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using WelretraCommon;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Xamarin.Forms.Xaml;
using WelretraCommon.Essentials;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Tag : IContentView, IDataValue, IData, IControl
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(Tag), null, BindingMode.OneWay, null, BindablePropertyChanged);
        public static readonly BindableProperty TextsProperty = BindableProperty.Create("Texts", typeof(List<string>), typeof(Tag), new List<string>(), BindingMode.OneWay, null, BindablePropertyChanged);
        public static readonly BindableProperty FormatProperty = Common.BindableProperty("Format", typeof(string), typeof(Tag), false, null, BindingMode.OneWay);
        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(Tag), false, null, BindingMode.OneWay);
        private string _Format = null;
        private string _Text = null;
        private Dictionary<string, string> _Data = null;
        private View _Icon = null;

        /// <summary>
        /// Shared change callback for Text and Texts. Text's own setter also calls SetValue, so
        /// this runs again, but Text's equality check stops the loop.
        /// </summary>
        private static void BindablePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is Tag t) { t.SetText(); }
        }

        public ImageSource Source { get; set; }
        public string Mode { get; set; }
        /// <summary>
        /// Reads the private copy first and falls back to the bound value. The setter ignores null
        /// and unchanged values, so Text can be set to an empty string but never cleared to null.
        /// </summary>
        public string Text { get { return _Text ?? GetValue(TextProperty)?.ToString(); } set { if (value == null || Text == value) { return; } _Text = value; SetValue(TextProperty, value); OnPropertyChanged(); } }
        /// <summary>
        /// Each new non-null format replaces Text right away, using the parent content page's data
        /// at the moment it is assigned.
        /// </summary>
        public string Format { get { return _Format; } set { if (value == null || Format == value) { return; } _Format = value; Text = value?.SignParse().Format(AppExtend.ParentContentPageData(this)); } }
        public Dictionary<string, string> Data { get { return _Data; } set { _Data = value; SetDataValue(); } }
        /// <summary>
        /// Only assigning true binds DataProperty. Assigning false does nothing.
        /// </summary>
        public bool IsBindData { set { if (value) { DataValueExtend.BindingDataValue(this, DataProperty, null); } } }

        private double _FontSize = GlobalStyle.FontSize2;
        public double FontSize { set { _FontSize = value; OnPropertyChanged(); } get { return _FontSize; } }
        private Color _TextColor = GlobalStyle.TextColor2;
        public Color TextColor { set { _TextColor = value; OnPropertyChanged(); } get { return _TextColor; } }

        private bool _IconVisible = true;
        public bool IconVisible { get { return _IconVisible; } set { _IconVisible = value; OnPropertyChanged(); } }

        public View Icon { get { return _Icon; } set { _Icon = value; OnPropertyChanged(); } }
        public Tag()
        {
            Init();
        }
        public Tag(FieldSettings fs) : base(fs)
        {
            Init();
        }
        public void SetText()
        {
            try
            {

                // Runs only when Texts has entries. If Texts is empty, Text is left as it is and
                // only the visibility check below runs.
                if (Texts?.Count > 0)
                {
                    var Seps = Separator.Default("/");

                    Texts.Each(r =>
                    {
                        if (r.IsNull()) { Texts.Remove(r); }
                    });
                    if (Texts.Count > 0)
                    {
                        // For example, with Texts ["A","B"] and a separator of "/", the joined
                        // string is "A/B", which is then parsed and formatted against the page
                        // data.
                        Text = string.Join(Seps, Texts).SignParse().Format(AppExtend.ParentContentPageData(this));
                    }
                    else
                    {
                        Text = string.Empty;
                    }
                }
                // The label is hidden whenever the resulting Text counts as null, including a text
                // that was never set.
                IsVisible = !Text.IsNull();
            }
            catch (Exception ex)
            {
                ex.WriteError();

            }
        }
        /// <summary>
        /// Because this is async void, callers cannot await it. Every exception is caught and
        /// logged here instead.
        /// </summary>
        public async void FormatText(Dictionary<string, string> data = null)
        {
            try
            {
                var f = Field?.FormatParse;
                if (f.IsNull())
                {
                    return;
                }
                else if (f.IsList())
                {
                    // A list format replaces all of Texts with the JSON array produced by
                    // formatting, then rebuilds the text through SetText.
                    Texts.Clear();
                    Texts.AddRange(f.Format(data).DeserializeObject<List<string>>());
                    SetText();
                    return;
                }
                else
                {
                    // With no data passed in, the form's data for this page is used. The page
                    // settings' data is then blended in.
                    if (data == null)
                        data = Field.Parent.GetFormDatas(Field.PageID);
                    data = data.Blend(Field.Parent.PageSettings.Get2(Field.PageID)?.Data);
                    string t = null;
                    await Task.Run(() =>
                    {
                        // Formatting runs off the UI thread. The result is assigned back after the
                        // await, and a null result leaves the old Text unchanged.
                        return t = AppExtend.FormatValue(f, data, Field.PageID, Field.Parent);
                    });
                    Text = t;
                }

            }
            catch (Exception ex)
            {
                ex.WriteError();

            }
        }
        public string Separator { get; set; }
        public List<string> Texts { get { return GetValue( TextsProperty) as List<string>; } set { SetValue(TextsProperty, value); } }
        public string JavaScript { get; set; }
        public void SetDataValue()
        {
            DataValueExtend.SetDataValue(this, null, nameof(Text));
        }

        private void Init()
        {
            // The property's default list is one instance shared by every Tag, so each control
            // gets its own list before anything is added to it.
            Texts = new List<string>();

            if (!this.LoadXamlView())
            {
                InitializeComponent();
            }
            // Binding Content to this control lets the XAML read FontSize, TextColor, Icon and
            // IconVisible.
            Content.BindingContext = this;
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            try
            {
                if (Field != null)
                {
                    Mode = Field.Mode;
                    // Field.Name is used only when no text was set before the control was
                    // attached.
                    if (Text.IsNull())
                    {
                        Text = Field.Name;
                    }
                }
                // Icon priority: an explicit Source wins, then Field.Icon, and Mode "2" falls back
                // to the built-in "icon_location" image.
                if (Source != null)
                {
                    Icon = new Image() { WidthRequest = 20, Source = Source, Margin = new Thickness(0, -1, -5, 0) };
                }
                else if (Field != null && !Field.Icon.IsNull())
                {
                    Icon = new Image() { WidthRequest = 20, Source = Field.Icon, Margin = new Thickness(0, -1, -5, 0) };
                }
                else if (Mode == "2")
                {
                    Icon = new Image() { WidthRequest = 20, Source = "icon_location", Margin = new Thickness(0, -1, -5, 0) };
                }

                // A positive font size on Field overrides the default font size.
                if (Field?.FontSize > 0)
                {
                    FontSize = Field.FontSize;
                }
                if (FontSize > 0) { FontSize = FontSize; }
                // If the text is still empty after the Field defaults, SetText tries to build it
                // from Texts.
                if (Text.IsNull())
                {
                    SetText();
                }
            }
            catch (Exception ex)
            {
                ex.WriteError();

            }

        }
        /// <summary>
        /// Maps the interface's IsEnabled straight to the base view's property.
        /// </summary>
        bool IControl.IsEnabled { get => base.IsEnabled; set => base.IsEnabled = value; }
    }
}
