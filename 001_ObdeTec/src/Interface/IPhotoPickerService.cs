/*
 * Picker contract returning an image asynchronously, either as a Stream or as an ImageInfo.
 */
using System.IO;
using System.Threading.Tasks;

namespace ObdeTec.Interface
{
    public interface IPhotoPickerService
    {
        Task<Stream> GetImageStreamAsync();
        Task<ImageInfo> GetImageInfoAsync();
    }
}
