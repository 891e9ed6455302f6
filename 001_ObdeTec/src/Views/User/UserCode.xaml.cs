/*
 * Shows a barcode built from the current user's building, arch, house and customer ids.
 * OnAppearing starts Init, which waits for the home model's XAML settings, swaps in the layout
 * they supply, fills in a missing customer id from the house's customer list, and writes the ids
 * as JSON into the barcode view. IsInited is set only after all of that succeeds, so a failed run
 * repeats on the next appearance.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace ObdeTec.Views.User
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserCode : ContentPage
    {
        bool IsInited = false;
        XamlSettings Xaml = null;
        int TryCount = 0;
        private async void Init()
        {
            try
            {
                InitializeComponent();
                // Polls up to ten times, three seconds apart. TryCount is never reset, so a later
                // run skips this wait once the tries are used up.
                while (Common.Home?.Model.Xaml == null && TryCount++ < 10)
                {
                    await Task.Delay(3000);
                }
                Xaml = Common.Home?.Model.Xaml;
                if(Xaml == null)
                {
                    return;
                }
                View Layout = Xaml.XamlView(nameof(UserCode));
                if (Layout != null)
                {
                    Content = Layout;
                    // Code2 is looked up again because the new layout replaces the view the
                    // compiled field pointed to.
                    Code2 = Content.FindByName<ZXing.Net.Mobile.Forms.ZXingBarcodeImageView>(nameof(Code2));
                }
                var data1 = Common.UD.Datas;
                string buildingId = data1.Get(nameof(buildingId));
                string archId = data1.Get(nameof(archId));
                string houseId = data1.Get(nameof(houseId));
                string customerId = data1.Get(nameof(customerId));
                // The lookup runs only when a house is known but no customer is. It takes the
                // first customer returned.
                if(customerId.IsNull() && houseId.IsNull() == false)
                {
                    var customerList = await Common.Request.GetListAsync("baseinfo/houseCustomer/getAll", new { HouseId = houseId });
                    if (customerList?.Count > 0)
                    {
                        customerId = customerList[0].Get("customerId.id");
                    }
                }

                var data = new Dictionary<string, string>()
                {
                    [nameof(buildingId)] = buildingId,
                    [nameof(archId)] = archId,
                    [nameof(houseId)] = houseId,
                    [nameof(customerId)] = customerId,
                };
                // Compact JSON keyed by the four id names.
                Code2.BarcodeValue = data.Serialize(Newtonsoft.Json.Formatting.None);
                IsInited = true;
            }
            catch (Exception ex)
            {
                // Init is async void, so errors must be caught here or they would escape the
                // caller.
                ex.WriteError();
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (IsInited == false)
            {
                Init();
            }
            // Runs on every appearance, even while Init is still awaiting.
            Common.PageInfo.CurrentPage = this;
        }
    }
}
