/*
 * Builds the app's theme from the settings document in Common.Xaml. Each value is looked up first
 * in the element for the current package or host under HostSetting, then in the shared Styles or
 * FontSizes section, then in a built-in default. Init writes colors into the application resources
 * and sets implicit styles per control type. It finishes by calling SetFontScale, which can also
 * run alone to resize fonts. StyleDic and SetterDic hold one Style per type and one Setter per
 * type and property, so later calls update existing setters instead of adding duplicates.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Xml.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Essentials;

namespace ObdeTec
{
    public class GlobalStyle
    {
        public static Color MainColor { get; set; }
        public static Color SecondColor { get; set; }
        public static Color IconColor { get; set; }
        public static Color LineColor { get; set; }
        public static Color TitleColor { get; set; }
        public static Color ButtonColor { get; set; }
        public static Color ButtonTextColor { get; set; }
        public static Color LabelColor { get; set; }
        public static Color TextColor { get; set; }
        public static Color TextColor2 { get; set; }
        public static Color TextColor3 { get; set; }
        public static Color TextColor4 { get; set; }
        public static Color TextColor5 { get; set; }
        public static Color TextColor6 { get; set; }
        public static Color TextDisableColor { get; set; }
        public static Color FrameDisableBackgroundColor { get; set; }
        public static Color FrameDisableColor { get; set; }
        public static Color SpaceColor { get; set; } = Color.AliceBlue;

        public static int CountFontSize = 10;
        public static double FontSize = 15;
        public static double FontSize1 = 15;
        public static double FontSize2 = 15;
        public static double FontSize3 = 15;
        public static double FontSize4 = 18;
        public static double FontSize5 = 3;
        public static double FontSize6 = 3;
        public static double TitleFontSize = 20;
        public static double FontScale = 1;
        public static double ControlHeight = 45;
        /// <summary>
        /// If neither section has the name, or Color.FromHex throws on a bad value, this returns
        /// defaultColor. When no default is given it returns Color.Default; a failure is logged.
        /// </summary>
        public static Color GetColor(string name, Color? defaultColor = null)
        {
            try
            {
                XElement root = Common.Xaml?.Root;

                string hs = HostElement?.Element(name)?.Value;
                if (hs.IsNull())
                {
                    hs = root?.Element("Styles")?.Element(name)?.Value;
                }
                if (!hs.IsNull())
                {
                    return Color.FromHex(hs);
                }
                return defaultColor ?? Color.Default;
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
                return defaultColor ?? Color.Default;
            }
        }
        public static List<GlobalStyle> Styles = new List<GlobalStyle>();

        /// <summary>
        /// Filled lazily by GlobalExtend.Style and cleared at the start of each Init, so every
        /// reload builds new Style objects.
        /// </summary>
        public static Dictionary<Type, Style> StyleDic = new Dictionary<Type, Style>();
        /// <summary>
        /// Keyed by type short name plus property name, e.g. Entry with TextColor gives
        /// "EntryTextColor" and EntryControl gives "EntryControlTextColor".
        /// </summary>
        public static Dictionary<string, Setter> SetterDic = new Dictionary<string, Setter>();

        private static bool IsLoading;
        public static void Init()
        {
            // Init has already checked Common.Xaml for null before this runs. A missing value
            // falls back to the hex default. A value FromHex cannot parse throws to Init's catch,
            // and the remaining colors and styles are then not set.
            Color getColor(string name, string def)
            {
                XElement root = Common.Xaml.Root;
                string hss = HostElement?.Element(name)?.Value;
                if (hss.IsNull())
                {
                    hss = root?.Element("Styles")?.Element(name)?.Value;
                }
                return Color.FromHex(hss ?? def);
            }
            // Guards against re-entry while a load is running; the flag is cleared in the
            // finally block, so an early return or a failure does not leave it stuck.
            if (IsLoading)
            {
                return;
            }
            IsLoading = true;
            try
            {
                // Nothing is cleared or rebuilt unless the app is online or in offline mode and a
                // settings document is loaded.
                if (!(Common.IsOnline || ApiRequest.IsOffLine) || Common.Xaml == null)
                {
                    return;
                }

                // The Setter cache must be cleared together with the Style cache. Otherwise
                // SetSetter would only update setters that belong to discarded Style objects.
                StyleDic.Clear();
                SetterDic.Clear();
                Styles.Clear();

                Global.Init();

                ResourceDictionary rs = Application.Current.Resources;
                // Each color is kept both as a static property for code and as a resource under
                // the same key for XAML.
                rs["MainColor"] = MainColor = getColor("MainColor", "00AB4E");
                rs["IconColor"] = IconColor = getColor("IconColor", "00AB4E");
                rs["SecondColor"] = SecondColor = getColor("SecondColor", "55B647");
                rs["LineColor"] = LineColor = getColor("LineColor", "FFF200");
                rs["TitleColor"] = TitleColor = getColor("TitleColor", "FFFFFF");

                rs["ButtonColor"] = ButtonColor = getColor("ButtonColor", "00AB4E");
                rs["ButtonTextColor"] = ButtonTextColor = getColor("ButtonTextColor", "FFFFFF");
                rs["LabelColor"] = LabelColor = getColor("LabelColor", "555555");

                rs["TextColor"] = TextColor = getColor("TextColor", "555555");
                rs["TextColor2"] = TextColor2 = getColor("TextColor2", "00AB4E");
                rs["TextColor3"] = TextColor3 = getColor("TextColor3", "00994E");
                rs["TextColor4"] = TextColor4 = getColor("TextColor4", "000000");
                rs["TextColor5"] = TextColor5 = getColor("TextColor5", "000000");
                rs["TextColor6"] = TextColor6 = getColor("TextColor6", "000000");
                rs["TextDisableColor"] = TextDisableColor = getColor("TextDisableColor", "545454");
                rs["FrameDisableBackgroundColor"] = FrameDisableBackgroundColor = getColor("FrameDisableBackgroundColor", "FFFFFF");
                rs["FrameDisableColor"] = FrameDisableColor = getColor("FrameDisableColor", "FFD3D3D3");

                rs["SpaceColor"] = SpaceColor = getColor("SpaceColor", Color.AliceBlue.ToHex());

                rs["MainBrush"] = new SolidColorBrush(MainColor);

                // Style() must come before SetSetter on a type, because SetSetter reads
                // StyleDic[t] and that lookup throws for a type never registered. Both return the
                // type so calls can chain.
                typeof(NavigationPage).Style().SetSetter(MainColor, NavigationPage.BarBackgroundColorProperty);
                typeof(NavigationPage).Style().SetSetter(TitleColor, NavigationPage.BarTextColorProperty);

                // Uses the platform implementation registered with DependencyService; with none
                // registered the call is skipped.
                DependencyService.Get<Interface.CommonInterface>()?.SetStatusBarColor(MainColor);

                typeof(Label).Style().SetSetter(LabelColor, Button.TextColorProperty);

                typeof(Entry).Style().SetSetter(TextColor, Entry.TextColorProperty);
                // Implicit styles apply to the exact target type, so the custom entry and combo
                // box controls get their own styles.
                typeof(Controls.EntryControl).Style().SetSetter(TextColor, Entry.TextColorProperty);
                typeof(Controls.ComboBox).Style().SetSetter(TextColor, Syncfusion.XForms.ComboBox.SfComboBox.TextColorProperty);

                typeof(Button).Style().SetSetter(ButtonColor, VisualElement.BackgroundColorProperty).SetSetter(ButtonTextColor, Button.TextColorProperty);

                typeof(ImageButton).Style().SetSetter(Color.Transparent, VisualElement.BackgroundColorProperty);

                typeof(Syncfusion.XForms.Buttons.SfCheckBox).Style().SetSetter(MainColor, Syncfusion.XForms.Buttons.ToggleButton.CheckedColorProperty);
                typeof(Switch).Style().SetSetter(MainColor, Switch.OnColorProperty);



                // SetFontScale is async void with no argument, so it reads the stored scale.
                // Init's finally block may run before it finishes, and any error inside it is
                // swallowed there.
                SetFontScale();
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Uses the given scale, else the cached "FontScale" property. If that is missing or
        /// unparseable the scale stays 1, and any value below 0.5 is raised to 0.5. Example: base
        /// FontSize 16 at scale 1.25 gives labels 20.
        /// </summary>
        public static async void SetFontScale(double? scaleValue = null)
        {
            try
            {
                double scale = 1;
                if (scaleValue == null)
                {
                    if (double.TryParse(await Cache.GetPropertieAsync("FontScale"), out double tempScale))
                    {
                        scale = tempScale;
                    }
                }
                else
                {
                    scale = scaleValue.Value;
                }

                if (scale < 0.5)
                {
                    scale = 0.5;
                }

                FontScale = scale;

                XElement hs = HostElement;
                XElement fs = Common.Xaml.Root.Element("FontSizes");
                // double.TryParse leaves 0 for missing or unparseable text, so those cases and an
                // explicit "0" all return def.
                double getFontSize(string name, double def)
                {
                    string ret = hs?.Element(name)?.Value;
                    if (ret.IsNull())
                    {
                        ret = fs?.Element(name)?.Value;
                    }
                    double.TryParse(ret, out double fontSize);
                    return fontSize == 0 ? def : fontSize;
                }

                double baseFontSize = getFontSize("FontSize", 16);
                // Each per-control size falls back to the base size, so setting only FontSize 14
                // makes buttons, labels, entries, editors and combo boxes 14 times the scale.
                double buttonFontSize = getFontSize("ButtonFontSize", baseFontSize);
                double labelFontSize = getFontSize("LabelFontSize", baseFontSize);
                double entryFontSize = getFontSize("EntryFontSize", baseFontSize);
                double editorFontSize = getFontSize("EditorFontSize", baseFontSize);
                double comboBoxFontSize = getFontSize("ComboBoxFontSize", baseFontSize);

                typeof(Button).Style().SetSetter(buttonFontSize * scale, Button.FontSizeProperty);
                typeof(Label).Style().SetSetter(labelFontSize * scale, Label.FontSizeProperty);
                typeof(Entry).Style().SetSetter(entryFontSize * scale, Entry.FontSizeProperty);
                typeof(Editor).Style().SetSetter(editorFontSize * scale, Editor.FontSizeProperty);
                typeof(Syncfusion.XForms.ComboBox.SfComboBox).Style().SetSetter(comboBoxFontSize * scale, Syncfusion.XForms.ComboBox.SfComboBox.TextSizeProperty);
                typeof(Controls.ComboBox).Style().SetSetter(comboBoxFontSize * scale, Syncfusion.XForms.ComboBox.SfComboBox.TextSizeProperty);
                // FontSize keeps the unscaled base. The resource sizes below are stored already
                // multiplied by the scale.
                FontSize = baseFontSize;

                ResourceDictionary rs = Application.Current.Resources;
                // Each size is written to both the static field and the resource, so XAML that
                // uses these keys picks up the new values.
                rs["TitleFontSize"] = TitleFontSize = getFontSize("TitleFontSize", 20) * scale;
                rs["FontSize1"] = FontSize1 = getFontSize("FontSize1", 16) * scale;
                rs["FontSize2"] = FontSize2 = getFontSize("FontSize2", 16) * scale;
                rs["FontSize3"] = FontSize3 = getFontSize("FontSize3", 16) * scale;
                rs["FontSize4"] = FontSize4 = getFontSize("FontSize4", 16) * scale;
                rs["FontSize5"] = FontSize5 = getFontSize("FontSize5", 16) * scale;
                rs["FontSize6"] = FontSize6 = getFontSize("FontSize6", 16) * scale;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Read again on every access. It returns the HostSetting child named after the app's
        /// package name, else the one named after ApiRequest.Host, else null.
        /// </summary>
        public static XElement HostElement
        {
            get
            {
                XElement root = Common.Xaml?.Root?.Element("HostSetting");
                XElement hs = root?.Element(AppInfo.PackageName);
                return hs ??= root?.Element(ApiRequest.Host);
            }
        }
    }

    /// <summary>
    /// Fluent helpers on Type that register implicit styles and their setters in the shared
    /// dictionaries.
    /// </summary>
    static class GlobalExtend
    {
        /// <summary>
        /// ResourceDictionary.Add(Style) registers an implicit style keyed by the target type's
        /// full name. The Remove drops the style from an earlier Init, after StyleDic was cleared,
        /// so Add does not hit a duplicate key.
        /// </summary>
        public static Type Style(this Type t)
        {
            var d = GlobalStyle.StyleDic;
            if (!d.ContainsKey(t))
            {
                Style s = new Style(t);
                d[t] = s;
                var rs = Application.Current.Resources;
                rs.Remove(s.TargetType.FullName);
                rs.Add(s);
            }
            return t;
        }
        /// <summary>
        /// A first call for a type and property adds a Setter to that type's Style. Later calls
        /// only change its Value, which is how rerunning SetFontScale resizes text without piling
        /// up setters.
        /// </summary>
        public static Type SetSetter(this Type t, object value, BindableProperty property)
        {
            if (t == null)
            {
                return t;
            }

            string key = t.Name + property.PropertyName;
            var d = GlobalStyle.SetterDic;
            if (!d.ContainsKey(key))
            {
                Setter s = new Setter { Property = property, Value = value };
                d[key] = s;
                GlobalStyle.StyleDic[t].Setters.Add(s);
            }
            else
            {
                d[key].Value = value;
            }
            return t;
        }
    }
}
