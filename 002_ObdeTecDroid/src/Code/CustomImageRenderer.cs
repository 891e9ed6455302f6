/*
 * Renders CustomImage as a native ImageView. The element's Source is treated as a drawable
 * resource name and looked up in this package. When IsCustomColor is set, a private copy of the
 * drawable is tinted with Foreground. The view is created once when the element first attaches and
 * reloaded whenever Source or Foreground changes. The _isDisposed flag stops both repeated
 * disposal and any image work after disposal.
 */
using Android.Content;
using Android.Graphics.Drawables;
using AndroidX.Core.Content;
using ObdeTec.Controls;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidImage = Android.Widget.ImageView;

namespace ObdeTec.Droid.Code
{
    public class CustomImageRenderer : ViewRenderer<CustomImage, AndroidImage>
    {
        bool _isDisposed;

        public CustomImageRenderer(Context context)
            : base(context)
        {
            AutoPackage = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set before base disposal, so a re-entrant Dispose or a late UpdateBitmap
            // returns early.
            _isDisposed = true;

            base.Dispose(disposing);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<CustomImage> e)
        {
            try
            {
                base.OnElementChanged(e);

                // The native ImageView is created only on first attachment. When the element is
                // swapped, the existing control is kept and only the image is reloaded.
                if (e.OldElement == null)
                {
                    SetNativeControl(new AndroidImage(Context));
                }

                UpdateBitmap(e.OldElement);
            }
            catch (System.Exception ex)
            {
                ex.WriteError();
            }

        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == CustomImage.SourceProperty.PropertyName)
            {
                UpdateBitmap();
            }

            if (e.PropertyName == CustomImage.ForegroundProperty.PropertyName)
            {
                UpdateBitmap();
            }
        }

        void UpdateBitmap(CustomImage previous = null)
        {
            try
            {
                // If the name is blank, or the renderer is disposed, nothing happens and any
                // previous image stays.
                if (!_isDisposed && !string.IsNullOrWhiteSpace(Element.Source))
                {
                    var resources = Context.Resources;
                    if (resources == null)
                    {
                        return;
                    }
                    // GetIdentifier returns 0 when no drawable of that name exists, so unknown
                    // names leave the current image unchanged.
                    var iconId = Context.Resources.GetIdentifier(Element.Source, "drawable", Context.PackageName);
                    if (iconId <= 0)
                    {
                        return;
                    }
                    Drawable image = ContextCompat.GetDrawable(Context, iconId);
                    if (!_isDisposed && Element.IsCustomColor)
                    {
                        // Mutate on a fresh drawable from the constant state, so the tint does not
                        // change other users of the same cached resource.
                        image = image.GetConstantState().NewDrawable().Mutate();
                        // Color.Default means no tint. The drawable is still a separate mutated
                        // copy.
                        if (Element.Foreground != Color.Default)
                        {
                            image.SetTint(Element.Foreground.ToAndroid());
                            image.Alpha = Element.Foreground.ToAndroid().A;
                        }
                    }

                    Control.SetImageDrawable(image);

                    ((IVisualElementController)Element).NativeSizeChanged();
                }
            }
            catch (System.Exception e)
            {
                WelretraCommon.Essentials.Common.WriteLine(e.ToString(), false);
            }

        }
    }
}
