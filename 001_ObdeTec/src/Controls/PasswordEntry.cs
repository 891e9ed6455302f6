/*
 * Entry with an eye icon that starts with its text hidden; each tap on the icon toggles the
 * masking and swaps the icon to match.
 */
using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class PasswordEntry : IconEntry
    {
        public PasswordEntry()
        {
            Source = "icon_eyeclose";
            TextEntry.IsPassword = true;
            Icon.Clicked += Icon_Clicked;

            AbsoluteLayout.SetLayoutBounds(Icon, new Rectangle(0.98, 0.5, 25, 25));
        }
        private void Icon_Clicked(object sender, EventArgs e)
        {
           TextEntry.IsPassword=!TextEntry.IsPassword;
            Source = TextEntry.IsPassword ? "icon_eyeclose" : "icon_eye";
        }
    }
}
