/*
 * A Frame with 5-unit rounded corners, no shadow and clipped content that calls SetCustomView each
 * time its parent is set.
 */
using Xamarin.Forms;
namespace ObdeTec.Controls
{
    public class FrameBase : Frame, ICustomView
    {
        public FrameBase()
        {
            CornerRadius = 5;
            HasShadow = false;
            IsClippedToBounds = true;
        }

        public string ControlName { get; set; }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            this.SetCustomView();
        }


    }
}
