/*
 * Displays its Value as a QR code image generated with ZXing. Setting Value stores the text in
 * CodeText and rebuilds the single barcode child, and because the getter returns null the control
 * only accepts values. When attached with an ApiDataSource that names an Api and a Field, it loads
 * the data and shows that field's value. The IControl change-by and binding members do nothing.
 */
using ObdeTec.Base;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class QrcodeView : StackLayout, IControl
    {
        public string CodeText;
        public string Value { get => null; set
            {
                CodeText = value;
                SetQrcode();
            }
        }
        public ApiDataSource ApiDataSource { get; set; }
        /// <summary>
        /// Values assigned through binding are forwarded by name to Value, whose setter redraws the
        /// code.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(string), typeof(QrcodeView), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => { b.SetProperty(nameof(Value), n); });
        bool IControl.IsEnabled { get => IsEnabled; set => IsEnabled = value; }
        public FieldSettings Field { get; set; }
        public QrcodeView() { }
        public QrcodeView(FieldSettings fs)
        {
            Field = fs;
        }
        void SetQrcode()
        {
            try
            {
                // Empty text keeps whatever code is already shown.
                if (CodeText.IsNull())
                {
                    return;
                }
                // Image and encoding sizes are taken from the requested width and height at the
                // time of the call, so these must be set before Value to take effect.
                ZXing.Net.Mobile.Forms.ZXingBarcodeImageView barcode = new ZXing.Net.Mobile.Forms.ZXingBarcodeImageView
                {
                    BarcodeFormat = ZXing.BarcodeFormat.QR_CODE,
                    WidthRequest = WidthRequest,
                    HeightRequest = HeightRequest,
                    BarcodeValue = CodeText,
                    BarcodeOptions = new ZXing.Common.EncodingOptions
                    {
                        Width = (int)WidthRequest,
                        Height = (int)HeightRequest,
                    },
                };
                // Clearing first keeps exactly one code in the layout.
                Children.Clear();
                Children.Add(barcode);
            }
            catch (Exception ex)
            {
                Common.WriteError(ex);
            }
        }
        protected async override void OnParentSet()
        {
            base.OnParentSet();
            // Runs on each attach; an empty field value from the API leaves the current code in
            // place.
            if (ApiDataSource is { } a && !a.Api.IsNull() && !ApiDataSource.Field.IsNull())
            {
                var v = await ApiDataSource.GetDataAsync();
                var c = v.Get(ApiDataSource.Field);
                if (!c.IsNull())
                {
                    Value = c;
                }
            }
        }
        public Task ChangeBy()
        {
            return Task.CompletedTask;
        }
        public void SetChangeBy(bool enable = true)
        {
        }
        public void SetBindingValue(string field = null)
        {
        }
        public void SetEnabled(bool isEnabled)
        {
            base.IsEnabled = isEnabled;
        }
    }
}
