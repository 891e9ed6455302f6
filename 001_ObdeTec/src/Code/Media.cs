using System;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace ObdeTec.Code
{
    public class Media
    {
        /// <summary>
        ///     Resize down an image so it takes up less memory and less storage space
        /// </summary>
        public static byte[] ScaleImage(string path, int newWidth = 1280, int newHeight = 720)
        {
            // Delegates to the platform implementation registered with DependencyService; the
            // global instance is shared across calls.
            return DependencyService.Get<MediaInterface>(DependencyFetchTarget.GlobalInstance).ScaleImage(path, newWidth, newHeight);
        }

        /// <summary>
        /// Always returns null after a short delay, whatever the input.
        /// </summary>
        public static async Task<byte[]> ScaleImage(byte[] imageData, float width, float height)
        {
            await Task.Delay(10);
            return null;
        }
    }
}
