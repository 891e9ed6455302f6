/*
 * Shows a label and an image chosen by a numeric score, using a "ScoreView" XML template. The
 * template comes from the current project's XAML or, failing that, from the control XAML. LoadXaml
 * builds the content and finds the Name label and the Image. Setting Value parses it as a number,
 * and Init applies the first Score element whose range contains it.
 */
using WelretraCommon;
using System;
using System.Xml.Linq;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class ScoreView : ContentView
    {
        public ScoreView()
        {
            LoadXaml();
        }

        private Label Name;
        private Image Img;
        public static readonly BindableProperty ValueProperty = Common.BindableProperty(nameof(Value), typeof(string), typeof(ScoreView), false, null, BindingMode.OneWay);

        private string _Value;
        public string Value
        {
            get => _Value; set
            {
                _Value = value;
                // A non-numeric value sets Score to 0 but leaves the display unchanged.
                if (double.TryParse(_Value, out Score))
                {
                    Init();
                }
            }
        }

        /// <summary>
        /// Read only once, in LoadXaml during construction, so setting it later has no effect on
        /// the label.
        /// </summary>
        public bool IsTextVisible { get; set; } = true;

        XElement El;
        private double Score;

        async void Init()
        {
            if (El == null || !El.HasElements)
            {
                return;
            }

            // Each "Value" attribute is "min" or "min,max" and matches when min <= Score < max.
            // For example, "60,80" matches 60 and 79.5 but not 80. The first match wins, and
            // malformed elements are skipped by the empty catch.
            foreach (var ss in El.Elements("Score"))
            {
                try
                {
                    var arr = ss.Attribute("Value").Value.Split(',');
                    if (double.Parse(arr[0]) > Score)
                    {
                        continue;
                    }
                    if (arr.Length > 1 && double.Parse(arr[1]) <= Score)
                    {
                        continue;
                    }
                    Name.Text = ss.Attribute("Text")?.Value;
                    Img.Source = await FileManage.ParseImageSourceAsync(ss.Attribute("Source")?.Value);
                    var col = ss.Attribute("TextColor")?.Value;
                    if (!col.IsNull())
                    {
                        Name.TextColor = Color.FromHex(col);
                    }
                    break;
                }
                catch
                {

                }
            }

        }

        void LoadXaml()
        {
            try
            {
                // With no template elements, Name and Img stay null, and Init returns early on the
                // same check.
                El = Common.CurrentPro?.Xaml?.Root?.Element("ScoreView") ?? Common.ControlXaml.Root.Element("ScoreView");
                if (El == null || !El.HasElements)
                {
                    return;
                }
                Content = El.XamlView();
                Name = Content.FindByName<Label>("Name");
                Img = Content.FindByName<Image>("Image");
                Name.IsVisible = IsTextVisible;
            }
            catch
            {

            }
        }
    }
}
