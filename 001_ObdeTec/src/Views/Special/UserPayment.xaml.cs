/*
 * Turns charge rows picked from an action sheet into a payment slip and then shows its barcodes.
 * The layout comes either from the current project's XAML or from the compiled page. A tap on the
 * pay command runs Payment, which sums the rows' unpaid amounts and creates the slip. It then
 * links each row to the slip, requests a barcode and reads the finished slip back. The result
 * either goes to another page or fills the model, and Main is swapped for PayCode.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObdeTec.Common;
using Common = ObdeTec.Common;

namespace ObdeTec.Views.Special
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserPayment : IContentPage
    {
        /// <summary>
        /// Title shown once barcodes are generated; filled in LoadXaml and applied at the end of
        /// Payment.
        /// </summary>
        string Title2;

        public UserPayment()
        {
            // Registered before the layout loads; OnAppearing registers it again whenever the page
            // returns to view.
            Common.PageInfo.CurrentPage = this;
            this.Pro = Common.CurrentPro;
            if (LoadXaml() is false)
                InitializeComponent();
            // Runs after either layout path, so the binding context covers whichever content was
            // loaded.
            Init();
        }

        public override void Init()
        {
            try
            {
                // The command's parameter reaches Payment as its object argument.
                Model.PayMentCommand = new Command(Payment);
                this.BindingContext = Model;
                var p = this.Pro?.GetPageSetting(PageIDType.List);
                // Without a List page setting, the title from LoadXaml stays in place.
                if (p is null)
                    return;
                this.PageSetting = p;
                this.Title = p.PageName;
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }

        UserPaymentModel Model = new UserPaymentModel();

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Common.PageInfo.CurrentPage = this;
        }

        /// <summary>
        /// Returns true only when the project supplies a "Main" view. In that case Main and PayCode
        /// must be found by name, because InitializeComponent is skipped. Both titles are set
        /// either way, falling back to built-in text.
        /// </summary>
        private bool LoadXaml()
        {
            bool r = false;
            var v = Common.CurrentPro?.Xaml?.XamlView("Main");
            if (!(v is null))
            {
                Content = v;
                Main = v.FindByName<StackLayout>("Main");
                PayCode = v.FindByName<StackLayout>("PayCode");
                r = true;
            }
            Title = (Common.CurrentPro?.Xaml?.Root?.Element("Title")?.Value).Default("我要繳費");
            Title2= (Common.CurrentPro?.Xaml?.Root?.Element("Title2")?.Value).Default("產生條碼");
            return r;
        }

        private async void Payment(object o)
        {
            try
            {
                List<Dictionary<string, string>> Datas = null;
                
                ActionSheetModelItem t = null;
                // Only an item whose opener is a MyActionSheet supplies rows. Anything else leaves
                // Datas null and returns before progress opens.
                if (o is ActionSheetModelItem ast)
                    if (ast.Opener is MyActionSheet ma)
                    {
                        Datas = ma.Datas;
                        t = ast;
                    }
                if (Datas.IsNull())
                    return;

                MessageBox.OpenProgress(null, "Payment");
                var d = Common.UD.Datas;
                double amount = 0;
                // Rows whose unPaidAmount fails to parse add nothing. For example, "100", "50.5"
                // and "" sum to 150.5.
                Datas.Each(row =>
                {
                    if(double.TryParse(row.Get("unPaidAmount"),out double aa))
                    {
                        amount += aa;
                    }
                });

                var obj = new Dictionary<string, string>
                {
                    { "tenantId", d.Get("tenantId") },
                    { "companyId", d.Get("companyId") },
                    { "buildingId", d.Get("buildingId") },
                    { "archId", d.Get("archId") },
                    { "houseId", d.Get("houseId") },
                    { "customerId", d.Get("customerId") },
                    { "amount", amount.ToString() },
                    { "codeSlipType", "262010" },
                    { "codeClientType", "267010" },
                };

                var jr = await A.Request.PostAsync("charge/paymentSlip/create", obj);
                var ad = ApiDatas.Parse(jr);
                if (ad.IsSuccess is false)
                {
                    MessageBox.Show(ad.ErrorMsg);
                    return;
                }
                // The new slip's id ties together the item links, the barcode request and the
                // final read.
                var id = ad.Data.Get("id");
                foreach (var dd in Datas)
                {
                    // Each row is linked with its own unpaid amount, so the links add up to the
                    // slip total.
                    var m = new Dictionary<string, string>
                    {
                        { "paymentSlipId", id },
                        { "salesChargeItemId", dd.Get("id") },
                        { "amount", dd.Get("unPaidAmount") },
                        { "tenantId", d.Get("tenantId") },
                        { "companyId", d.Get("companyId") },
                    };
                    var r = await A.Request.PostAsync("charge/paymentSlipSalesChargeItem/create", m);
                }
                await A.Request.PostAsync("charge/batchPaymentSlip/addBarCodeToPaymentSlip",
                    new object[]
                    {
                        "id", id,
                        "codeClientType", "267010",
                    });
                var r2 = await A.Request.GetListAsync("charge/paymentSlip/get", new
                {
                    id
                });
                // The slip read back after the barcode request supplies the barcode fields.
                var result = r2.One();

                // When t is null this test is null rather than false, so the page shows the
                // barcodes itself.
                if (t?.PageID.IsNull() is false)
                {
                    t.Navigation(result);
                    MessageBox.CloseProgress("Payment");
                    return;
                }

                // The four properties are raised together so the bindings refresh before PayCode
                // becomes visible.
                Model.Data = result;
                Model.BarCode1 = result.Get("barCode1");
                Model.BarCode2 = result.Get("barCode2");
                Model.BarCode3 = result.Get("barCode3");
                Model.OnPropertyChanged("Data", "BarCode1", "BarCode2", "BarCode3");
                this.Main.IsVisible = false;
                this.PayCode.IsVisible = true;
                this.Title = this.Title2;


                MessageBox.CloseProgress("Payment");
            }
            catch (Exception ex)
            {
                // Closes the progress opened above even when a request throws.
                MessageBox.CloseProgress("Payment");
                ex.WriteError();
            }
        }
    }
}
