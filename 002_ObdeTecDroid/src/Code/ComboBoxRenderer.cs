using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using ObdeTec.Droid.Code;
using Syncfusion.XForms.Android.ComboBox;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms.Platform.Android;

namespace ObdeTec.Droid.Code
{
    public class ComboBoxRenderer : SfComboBoxRenderer
    {
        // Use the "base" keyword to call the constructor of the base class in the derived class. 
        public ComboBoxRenderer(Context context) : base(context) { }

        /// <summary>
        /// Control exists only after the base call and is null when no native view was created.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<SfComboBox> e)
        {
            // Before or after calling the OnElementChanged method of the base class to use the native control. The sample code below uses it after calling it.

            base.OnElementChanged(e);

            if (Control != null)
            {
                #region Set Border Color Using ShapeDrawable

                Control.SetBackgroundColor(Android.Graphics.Color.White);
                var shape = new Android.Graphics.Drawables.ShapeDrawable(new Android.Graphics.Drawables.Shapes.RectShape());
                shape.Paint.Color = Xamarin.Forms.Color.Black.ToAndroid();
                shape.Paint.SetStyle(Paint.Style.Stroke);
                this.Control.Background = shape;

                #endregion Set Border Color Using ShapeDrawable
                // White fill with 10 px rounded corners and a 2 px light gray border. It is set
                // last, so it is the background the control ends up with.
                var gd = new GradientDrawable();
                gd.SetColor((int)Android.Graphics.Color.White);
                gd.SetCornerRadius(10);
                gd.SetStroke(2, Android.Graphics.Color.LightGray);

                this.Control.SetBackground(gd);

            }

        }
    }
}
