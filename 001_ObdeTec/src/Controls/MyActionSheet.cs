/*
 * An icon button that, when clicked, shows an ActionSheetPopup listing its Settings items under
 * Title. If null data is disallowed and Datas is empty, it shows NullDataMessage instead. When the
 * button gets a parent, each item's Opener is pointed back at it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using WelretraCommon;
using ObdeTec;

namespace ObdeTec.Controls
{
    public class MyActionSheet : IconButton
    {
        public List<ActionSheetModelItem> Settings { get; set; } = new List<ActionSheetModelItem>();
        public string Title { get; set; }
        public List<Dictionary<string, string>> Datas { get; set; }
        public bool IsAllowNullData { get; set; } = true;
        public string NullDataMessage { get; set; }
        public MyActionSheet() : base()
        {
            this.Clicked += MyActionSheet_Clicked;
        }

        private void MyActionSheet_Clicked(object sender, EventArgs e)
        {
            if (this.Settings.IsNull())
                return; ;
            // With IsAllowNullData left at its default true, the popup opens whatever Datas holds.
            if (!IsAllowNullData && Datas.IsNull())
            {
                MessageBox.Show(NullDataMessage);
                return;
            }
            new ActionSheetPopup { Title = Title, ActionSheet = this }.Show(this.Settings, Navigation);
        }


        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Items added to Settings after the button is attached do not get their Opener set
            // here.
            this.Settings.Each(s => s.Opener = this);
        }
    }
}
