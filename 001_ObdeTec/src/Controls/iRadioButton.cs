/*
 * A Syncfusion radio button used as an IControl, styled from two static settings shared by every
 * instance. RefreshStyle reloads those settings from the XAML configuration, and each constructor
 * copies them into FontSize and CheckedColor through Init, so only buttons created afterwards pick
 * up a refresh. The Value bindable property can be bound to a field with SetBindingValue.
 */
using WelretraCommon;
using System.Threading.Tasks;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class iRadioButton : SfRadioButton, IControl
    {
        #region Bindable

        /// <summary>
        /// Two-way property; on a change, its callback hands the new value to the SetProperty
        /// extension under the name "Value".
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create("Value",
                                                                                          typeof(string),
                                                                                          typeof(iRadioButton),
                                                                                          null,
                                                                                          BindingMode.TwoWay,
                                                                                          null,
                                                                                          (b, o, n) =>
                                                                                          {
                                                                                              // Identical old and new values return early, so
                                                                                              // nothing is forwarded.
                                                                                              if (o == n)
                                                                                              {
                                                                                                  return;
                                                                                              }
                                                                                              b.SetProperty("Value", n);
                                                                                          });
        #endregion

        #region 全局设定

        /// <summary>
        /// Defaults used until RefreshStyle runs: size 16 and light blue.
        /// </summary>
        private static double TextSize = 16;

        private static Color Color = Color.LightBlue;

        #endregion

        #region Public

        public FieldSettings Field { get; set; }

        public string Value { get; set; }
        #endregion

        public void SetBindingValue(string field = null)
        {
            this.SetBindingValue(ValueProperty, field);
        }

        #region Constructor

        public iRadioButton()
        {
            Init();
        }

        public iRadioButton(FieldSettings fs)
        {
            // Field is set before Init.
            Field = fs;
            Init();
        }

        #endregion

        private void Init()
        {
            FontSize = TextSize;
            CheckedColor = Color;
        }

        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// ChangeBy and SetChangeBy do nothing for this control.
        /// </summary>
        public void SetChangeBy(bool enable = true)
        {

        }

        public void SetEnabled(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }

        bool IControl.IsEnabled { get => base.IsEnabled; set => base.IsEnabled = value; }

        #region 全局设定

        /// <summary>
        /// The font size setting falls back to GlobalStyle.FontSize1; if the text doesn't parse,
        /// TryParse leaves ts at 0 and TextSize becomes 0. An empty RadioColor setting falls back
        /// to GlobalStyle.SecondColor.
        /// </summary>
        public static void RefreshStyle()
        {
            double ts;
            double.TryParse(Common.Xaml.GetSetting("RadioFontSize", GlobalStyle.FontSize1.ToString()), out ts);
            TextSize = ts;
            var hex = Common.Xaml.GetSetting("RadioColor");
            if (hex.IsNull())
                Color = GlobalStyle.SecondColor;
            else
                Color = Color.FromHex(hex);
        }

        #endregion
    }
}
