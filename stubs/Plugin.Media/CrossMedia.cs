// Stand-in for Plugin.Media (Xam.Plugin.Media): the camera and the photo picker return the files that the host chooses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        /// <summary>Host hook: given what is asked ("TakePhoto", "PickPhoto", "PickPhotos"), the chosen file paths; null or none cancels.</summary>
        public static Func<string, Task<string[]>> HostPick;

        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public Task<bool> Initialize() => Task.FromResult(true);
        public bool IsCameraAvailable => true;
        public bool IsTakePhotoSupported => true;

        /// <summary>
        /// Options are ignored: the host's file comes back as it is, not resized, compressed or
        /// saved under Directory and Name as the plugin does.
        /// </summary>
        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => (await Pick("TakePhoto")).FirstOrDefault();
        public async Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => (await Pick("PickPhoto")).FirstOrDefault();
        public async Task<List<MediaFile>> PickPhotosAsync(PickMediaOptions options = null, MultiPickerOptions pickerOptions = null)
        {
            var files = await Pick("PickPhotos");
            return files.Length == 0 ? null : files.Take(pickerOptions?.MaximumImagesCount ?? files.Length).ToList();
        }

        static async Task<MediaFile[]> Pick(string what) =>
            ((CrossMedia.HostPick == null ? null : await CrossMedia.HostPick(what)) ?? new string[0]).Select(p => new MediaFile(p)).ToArray();
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Full, MaxWidthHeight }

    public class PickMediaOptions
    {
        public int? MaxWidthHeight { get; set; }
        public PhotoSize PhotoSize { get; set; }
        public int CompressionQuality { get; set; } = 100;
    }

    public class StoreCameraMediaOptions : PickMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
    }

    public class MultiPickerOptions
    {
        public int MaximumImagesCount { get; set; }
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path) => Path = path;
        public string Path { get; }
        public Stream GetStream() => File.OpenRead(Path);
        public void Dispose() { }
    }
}
