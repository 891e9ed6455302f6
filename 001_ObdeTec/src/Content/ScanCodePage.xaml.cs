/*
 * Shows a ZXing camera scanner as a modal page. Scanning runs only while the page is visible and
 * stops on cancel or on the first result. A caller may set PossibleFormats before the page gets a
 * parent to limit which barcode formats are read. Each scan result passes through MainInvoke,
 * which closes the modal and raises OnSubmit with the decoded text.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace ObdeTec.Content
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanCodePage : ContentPage
    {
        /// <summary>
        /// Read only when a parent is set, so assign it before pushing the page; null or empty
        /// keeps the scanner's default options.
        /// </summary>
        public List<BarcodeFormat> PossibleFormats;

        public ScanCodePage()
        {
            InitializeComponent();

            // The anonymous object exposes Cancel to the XAML bindings; it stops the camera before
            // closing the modal.
            BindingContext = new
            {
                Cancel = new Command(() =>
                {
                    Scanner.IsScanning = false;
                    Navigation.PopModalAsync();
                })
            };

            Scanner.OnScanResult += Scanner_OnScanResult;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // Parent is null when the page is detached, so options are applied only on attach.
            if (Parent == null) return;

            if (PossibleFormats?.Count > 0)
            {
                Scanner.Options = new ZXing.Mobile.MobileBarcodeScanningOptions
                {
                    PossibleFormats = PossibleFormats
                };
            }
        }

        public event EventHandler<ValueEventArgs> OnSubmit;
        void Scanner_OnScanResult(Result result)
        {
            Common.WriteLine($"{result.BarcodeFormat}");
            Common.MainInvoke(() =>
            {
                Scanner.IsScanning = false;
                Navigation.PopModalAsync();
                // PopModalAsync is not awaited, so subscribers run while the modal may still be
                // closing.
                OnSubmit?.Invoke(this, new ValueEventArgs { Value = result.Text });
            }, nameof(Scanner_OnScanResult));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Scanner.IsScanning = true;
            // Hides the bar only while visible; OnDisappearing shows it again.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            Scanner.IsScanning = false;
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, true);
        }

    }

}
