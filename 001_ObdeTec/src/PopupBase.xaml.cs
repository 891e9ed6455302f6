/*
 * Base popup page that blocks overlapping opens with one static flag shared by all popups. Show
 * waits 50 ms, then pushes onto the given or current page's navigation. The flag is cleared when
 * the push throws, on Close, or when the popup loses its parent. IsModal is the inverse of
 * CloseWhenBackgroundIsClicked.
 */
using WelretraCommon;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Rg.Plugins.Popup;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms.Xaml;

namespace ObdeTec
{
    public class PopupBase : Rg.Plugins.Popup.Pages.PopupPage
    {
        public bool IsModal
        {
            get
            {
                return !this.CloseWhenBackgroundIsClicked;
            }
            set
            {
                CloseWhenBackgroundIsClicked = !value;
            }
        }
        /// <summary>
        /// Because it is static, a Show on any popup while another is opening returns silently.
        /// </summary>
        static bool IsOpenning;
        public virtual async void Show(INavigation Navigation = null)
        {
            if (IsOpenning) return;
            IsOpenning = true;
            await Task.Delay(50);
            try
            {
                // A null argument falls back to Common.PageInfo.CurrentPage's navigation.
                await (Navigation ?? Common.PageInfo.CurrentPage.Navigation).PushPopupAsync(this);
            }
            catch
            {
                IsOpenning = false;
            }
        }
        public virtual void Close()
        {
            try
            {
                // The pop is not awaited, so the flag below clears immediately.
                Navigation.PopPopupAsync();
            }
            catch { }
            IsOpenning = false;
        }
        protected override void OnParentSet()
        {
            base.OnParentSet();
            // Parent becomes null on removal, which also covers dismissals that bypass Close.
            if (Parent == null)
            {
                IsOpenning = false;
            }
        }
    }
}
