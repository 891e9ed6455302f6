/*
 * Shows a labelled phone number whose text follows Value, and opens the device dialer with that
 * number when the icon is tapped, logging any failure.
 */
using ObdeTec;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Phone : IContentView
    {
        /// <summary>
        /// Writes the base value and the shown number together, so the dialer uses what the user
        /// sees.
        /// </summary>
        public override string Value { get => base.Value; set {
                base.Value = value;
                PhoneNum.Text = value;
            } }
        public string Title { get => PhoneTitle.Text; set=> PhoneTitle.Text=value; }

        public Phone()
        {
            InitializeComponent();
        }
        public Phone(FieldSettings fs) : base(fs)
        {
            InitializeComponent();
            // The field name plus a colon becomes the title, e.g. "Mobile" shows "Mobile:".
            PhoneTitle.Text = fs.Name + ":";
        }

        void Icon_Clicked(System.Object sender, System.EventArgs e)
        {
            try
            {
                if (!Value.IsNull())
                {
                    PhoneDialer.Open(Value);
                }
            }
            catch (System.Exception ex)
            {
                // Dialer failures are logged, not thrown out of the click handler.
                Common.WriteError(ex);
            }
        }
    }
}
