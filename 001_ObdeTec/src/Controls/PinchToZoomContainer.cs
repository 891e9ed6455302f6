/*
 * Container that lets the user pinch to zoom its content and pan it once it is zoomed. Scaling
 * grows from the top-left corner, and translation moves the pinch point back under the fingers.
 * Both gestures clamp the translation so no gap opens at the container's edges. The translation at
 * the end of each gesture is saved in x, y, xOffset and yOffset, and the next pan or pinch starts
 * from there.
 */
using WelretraCommon;
using System;
using System.Linq;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class PinchToZoomContainer : ContentView
    {
        double currentScale = 1;
        double startScale = 1;
        double xOffset = 0;
        double yOffset = 0;
        double x;
        double y;
        double? orgWidth;
        double? orgHeight;
        public PinchToZoomContainer()
        {
            var pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGesture);


            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGesture);
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Running:
                    // Panning applies only while the content is zoomed.
                    if (Content.Scale == 1.0) return;
                    var rangeX = Content.Width * Content.Scale;
                    var rangeY = Content.Height * Content.Scale;
                    double x1 = x + e.TotalX;
                    double y1 = y + e.TotalY;
                    // Keeps x1 between Width - rangeX and 0. A 400-wide view at scale 2 gives
                    // rangeX 800, so x1 stays within -400 to 0.
                    if (x1 < Width - rangeX)
                        x1 = Width - rangeX;
                    else if (x1 > 0)
                        x1 = 0;

                    if (y1 < Height - rangeY)
                        y1 = Height - rangeY;
                    else if (y1 > 0)
                        y1 = 0;

                    Content.TranslationX = x1;
                    Content.TranslationY = y1;
                    break;
                case GestureStatus.Completed:
                    // Only the finished pan is stored, because each Running update adds TotalX to
                    // the position saved here.
                    x = Content.TranslationX;
                    y = Content.TranslationY;
                    xOffset = x;
                    yOffset = y;
                    break;
            }
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Started)
            {
                // With the anchor at 0, scaling grows right and down from the corner, so the
                // translation below has to keep the pinch point in place.
                startScale = Content.Scale;
                Content.AnchorX = 0;
                Content.AnchorY = 0;
            }
            if (e.Status == GestureStatus.Running)
            {
                // Calculate the scale factor to be applied
                currentScale += (e.Scale - 1) * startScale;
                // e.Scale is the change since the previous update, so a step of 1.05 from
                // startScale 1 adds 0.05. The result never drops below 1.
                currentScale = Math.Max(1, currentScale);

                // xOffset is the user-adjusted translation that may have happened before this pinch zoom,
                // so we need to add it here
                double relativeOriginX = (Content.X + xOffset) / Width;

                // ScaleOrigin is a fraction of this container. Subtracting the content's offset
                // and multiplying by rangeX turns it into a fraction of the content as it was when
                // the pinch started.
                double rangeX = Width / (Content.Width * startScale);
                double realOriginX = (e.ScaleOrigin.X - relativeOriginX) * rangeX;

                double relativeOriginY = (Content.Y + yOffset) / Height;
                double rangeY = Height / (Content.Height * startScale);
                double realOriginY = (e.ScaleOrigin.Y - relativeOriginY) * rangeY;

                // Calculate the transformed element pixel coordinates
                double translationX = xOffset - (realOriginX * Content.Width) * (currentScale - startScale);
                double translationY = yOffset - (realOriginY * Content.Height) * (currentScale - startScale);

                // Apply translation based on the change in origin
                Content.TranslationX = Clamp(translationX, -Content.Width * (currentScale - 1), 0);
                Content.TranslationY = Clamp(translationY, -Content.Height * (currentScale - 1), 0);

                // Apply scale factor
                Content.Scale = currentScale;
                // The size at the first pinch is kept as a base, so the requested size is that
                // base times the current scale: 300 wide at scale 1.5 requests 450.
                orgWidth = orgWidth ?? Content.Width;
                orgHeight = orgHeight ?? Content.Height;
                Content.WidthRequest = orgWidth.Value * currentScale;
                Content.HeightRequest = orgHeight.Value * currentScale;
            }
            if (e.Status == GestureStatus.Completed)
            {
                // Store the translation delta's of the wrapped view
                xOffset = Content.TranslationX;
                yOffset = Content.TranslationY;
                x = xOffset;
                y = yOffset;
            }
        }

        double Clamp(double self, double min, double max)
        {
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
