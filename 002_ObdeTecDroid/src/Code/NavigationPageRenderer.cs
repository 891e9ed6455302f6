/*
 * Lets a page veto back navigation: a page that implements IContentPage and sets PopCheckAsync is
 * asked before a pop, and an answer of false keeps it on the stack.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;

namespace ObdeTec.Droid.Code
{
    public class NavigationPageRenderer : Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer
    {
        public NavigationPageRenderer(Context context) : base(context)
        {


        }
        protected override async Task<bool> OnPopViewAsync(Page page, bool animated)
        {
            bool result = false;
            if (page is IContentPage contentPage && contentPage.PopCheckAsync != null)
            {
                // True only when the check answers false; a missing check or a true answer lets
                // the base pop run.
                result = await contentPage.PopCheckAsync() == false;
            }

            if (result)
            {
                return false;
            }
            else
            {
                return await base.OnPopViewAsync(page, animated);
            }
        }
    }
}
