/*
 * Button that links a record to a 360 panorama. With a value it opens that panorama. Without one
 * it shows a cached popup that offers to pick an existing panorama or upload a new one. Both paths
 * end in SaveValue, which stores the id and, when FieldName is set, writes it to the current
 * record through the API.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class Panorama : IconButton
    {
        // IconButton's constructor runs Init, so the click is handled once.
        public Panorama() {
        }
        /// <summary>
        /// The base constructor has already run Init, so a field name set here replaces the default
        /// label.
        /// </summary>
        public Panorama(FieldSettings fs)
        {
            Field = fs;
            if (!Field.Name.IsNull())
                Text = Field.Name;
        }
        protected override void Init()
        {
            base.Init();
            Source = "icon_360angle";
            Text = "360全景圖";
            Padding = new Thickness(15, 3);
            Clicked += Panorama_Clicked;
        }
        XamlSettings Xaml;
        MyPopup Dialog;

        public string Api { get; set; }
        public string FieldName { get; set; }

        private async void Panorama_Clicked(object sender, EventArgs e)
        {
            if (!Value.IsNull())
            {
                UrlButton.ShowPanorama(Value, Field?.Name);
            }
            else
            {
                // The XAML settings and the popup are built on the first click that finds no
                // value, then reused. If the Selector view is missing, Dialog stays null and a
                // later click tries again.
                if (Xaml == null)
                    Xaml = await XamlSettings.LoadFromCacheAsync("Sys_Panorama");

                if (Dialog == null)
                {
                    var selectorView = Xaml?.XamlView("Selector");
                    if (selectorView == null) return;

                    selectorView.BindingContext = new
                    {
                        Selector = new Command(ShowSelector),
                        Upload = new Command(ShowInsertPage)
                    };
                    Dialog = new MyPopup(selectorView);
                }
                Dialog.Show();
            }
        }

        void ShowSelector()
        {
            Dialog.Close();
            var selector = new Views.SelectorPage()
            {
                Api = "baseinfo/panoramas/getAll",
                DisplayField = "caption"
            };
            selector.Selected += (s, d) =>
            {
                SaveValue(d.Value);
            };
            Navigation.PushAsync(selector);
        }

        async void ShowInsertPage()
        {
            Dialog.Close();
            var content = Xaml.XamlView();
            var btnSubmit = content.FindByName("Form") as FormLayout;

            var page = new Views.CommonPage()
            {
                Title = Field?.Name ?? Text,
                Content = content
            };
            await Navigation.PushAsync(page);
            // The submitted form returns the new record, whose id is saved before the page is
            // popped.
            btnSubmit.OnSubmit += (s, ae) =>
            {
                SaveValue(ae?.Datas?.Data.Get("id"));
                page.Navigation.PopAsync();
            };
        }
        async void SaveValue(string value)
        {
            Value = value;
            if (!FieldName.IsNull())
            {
                var pageSetting = Common.CurrentPro?.PageSetting;
                // A null Api is filled once from the current page's ApiUrl and kept for later
                // saves.
                if (Api == null)
                {
                    var newValue = pageSetting?.ApiUrl;
                    Api = newValue;
                }
                if (Api.IsNull()) return;

                // The update needs the id of the record on the current page; without it nothing is
                // sent.
                var fromID = pageSetting?.Data?.Get("id");
                if (fromID.IsNull()) return;

                _ = await A.Request.UpdateAsync(Api, new Dictionary<string, string>
                {
                    { "id",fromID },
                    { FieldName,Value}
                });

                Common.PageInfo.ListPage?.RefreshCurrent();
            }
        }
    }
}
