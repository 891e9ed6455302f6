/*
 * Opens the system picker for images and returns a task from a TaskCompletionSource stored on
 * MainActivity. That task finishes only when the shared source is completed.
 */
using Android.Content;
using Android.Graphics;
using ObdeTec.Interface;
using System.IO;
using System.Threading.Tasks;

namespace ObdeTec.Droid.Code
{
    public class PhotoPickerService : IPhotoPickerService
    {
        public Task<Stream> GetImageStreamAsync()
        {
            var imageIntent = new Intent();
            imageIntent.SetType("image/*");
            imageIntent.SetAction(Intent.ActionGetContent);
            ((Android.App.Activity)MainActivity.ThisActivity).StartActivityForResult(
                Intent.CreateChooser(imageIntent, "Select Picture"), MainActivity.PickImageId);
            // Each call replaces the shared source, so only the latest caller's task can be
            // completed through it.
            MainActivity.ThisActivity.PickImageTaskCompletionSource = new TaskCompletionSource<Stream>();

            return MainActivity.ThisActivity.PickImageTaskCompletionSource.Task;
        }

        public async Task<ImageInfo> GetImageInfoAsync()
        {
            var stream = await GetImageStreamAsync();
            // A path is known only for a FileStream; for other streams, Path and Extension are
            // null.
            var path = (stream as FileStream)?.Name;
            return stream == null ? null : new ImageInfo { Path = path, Extension = System.IO.Path.GetExtension(path), Stream = stream };
        }
    }
}
