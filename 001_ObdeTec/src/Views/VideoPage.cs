using Xamarin.Forms;

namespace ObdeTec.Views
{
    /// <summary>
    /// Plays a video by its address.
    /// </summary>
    public class VideoPage : ContentPage
    {
        public VideoPage(string url)
        {
            Content = new WebView { Source = url };
        }
    }
}
