/*
 * Gives native entry fields a white, rounded, light gray bordered background and, for MyEntry
 * controls, maps their Padding onto the native view. Padding is applied once when the element is
 * attached, and again through a PropertyChanged subscription whenever it changes.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using ObdeTec.Controls;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ObdeTec.Droid.Code
{
    class MyEntryRenderer : Xamarin.Forms.Platform.Android.EntryRenderer
    {
        public MyEntryRenderer(Context context) : base(context)
        {


        }
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                Control.SetBackgroundColor(Android.Graphics.Color.White);

                ShapeDrawable res = new ShapeDrawable(new RectShape());
                res.Paint.Color = Xamarin.Forms.Color.Black.ToAndroid();
                res.Paint.SetStyle(Paint.Style.Stroke);

                Control.Background = res;
                GradientDrawable drawable = new GradientDrawable();
                drawable.SetColor(Android.Graphics.Color.White.ToArgb());
                drawable.SetCornerRadius(10);
                drawable.SetStroke(2, Android.Graphics.Color.LightGray);
                Control.SetBackground(drawable);

                (Element as Entry).PropertyChanged += new PropertyChangedEventHandler(Element_PropertyChanged);
                SetPadding();
            }
        }

        private void SetPadding()
        {
            if (Element is MyEntry e)
            {
                // Each side is cast to int before it is multiplied by 4, so a left padding of 2.5
                // becomes 2 and then 8 native pixels; an all-zero Padding leaves the native
                // padding as it is.
                if (!e.Padding.IsEmpty)
                    Control.SetPadding((int)e.Padding.Left * 4, (int)e.Padding.Top * 4, (int)e.Padding.Right * 4, (int)e.Padding.Bottom * 4);
            }
        }

        private void Element_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Padding changes trigger a reapply; other properties are ignored.
            if (e.PropertyName == nameof(MyEntry.Padding))
                SetPadding();
        }
    }
}
