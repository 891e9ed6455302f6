/*
 * Advances a CarouselView by one item every 10 seconds, wrapping to the first item after the last,
 * while the current page is shown. Disappearing clears isAutoChange so the loop exits. Appearing
 * increments run and starts a new loop, and any older loop stops because its run number no longer
 * matches. Nothing happens unless ItemsSource is an IList.
 */
using ObdeTec;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class iCarouselView
    {
        public static void SetAutoChange(CarouselView cv)
        {
            if (!(cv.ItemsSource is System.Collections.IList))
            {
                return;
            }
            var ns = cv.ItemsSource as System.Collections.IList;
            var isAutoChange = true;
            var run = 0;
            System.Action<int> autoChange = (myRun) => {
                while (isAutoChange && myRun == run)
                {
                    try
                    {
                        // The position change is posted to the main thread, while the loop itself
                        // sleeps on a background task.
                        Device.BeginInvokeOnMainThread(() => {
                        if (cv.Position + 1 >= ns.Count)
                        {
                            cv.Position = 0;
                        }
                        else
                        {
                            cv.Position += 1;
                        }
                        });
                        System.Threading.Thread.Sleep(10000);

                    }
                    catch { }
                }
            };

            var t = Common.TaskRun(() => autoChange(0));
            var page = (Page)Common.PageInfo.CurrentPage;
            page.Appearing += (s, e) => {
                // Skips starting a loop when one is still meant to be running, so repeated
                // Appearing events do not create several loops.
                if (isAutoChange)
                {
                    return;
                }
                isAutoChange = true;
                var current = ++run;
                t = Common.TaskRun(() => autoChange(current));
            };
            page.Disappearing += (s, e) => {
                isAutoChange = false;
            };
        }

    }
}
