// Stands in for Syncfusion's Android SfComboBoxRenderer: gives an SfComboBox a plain native view that keeps its background.
using Android.Content;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;

namespace Syncfusion.XForms.Android.ComboBox
{
    public class SfComboBoxRenderer : ViewRenderer<SfComboBox, AView>
    {
        public SfComboBoxRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<SfComboBox> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(new AView(Context));
        }
    }
}
