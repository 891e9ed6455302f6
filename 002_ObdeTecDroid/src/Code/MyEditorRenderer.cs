/*
 * Restyles the native view of each Forms Editor this renderer handles into a white box with
 * rounded corners and a thin light gray border.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ObdeTec.Droid.Code
{
    class MyEditorRenderer : Xamarin.Forms.Platform.Android.EditorRenderer
    {
        public MyEditorRenderer(Context context) : base(context)
        {


        }
        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            // Control is the native view and may be null, so styling runs only once it exists.
            if (Control != null)
            {
                Control.SetBackgroundColor(Android.Graphics.Color.White);

                ShapeDrawable res = new ShapeDrawable(new RectShape());
                res.Paint.Color = Xamarin.Forms.Color.Black.ToAndroid();
                res.Paint.SetStyle(Paint.Style.Stroke);

                Control.Background = res;
                GradientDrawable drawable = new GradientDrawable();
                drawable.SetColor(Android.Graphics.Color.White.ToArgb());
                // Corner radius and stroke width are given in pixels.
                drawable.SetCornerRadius(10);
                drawable.SetStroke(2, Android.Graphics.Color.LightGray);
                Control.SetBackground(drawable);

            }
        }
    }
}
