// Stand-in for Xamarin.Essentials (asking the device): launcher, share, dialer and clipboard are recorded; pickers return the host's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class HostHooks
    {
        /// <summary>Host hook: given what is asked ("PickFile", "PickFiles", "PickImages", "CapturePhoto"), the chosen file paths; null or none cancels.</summary>
        public static Func<string, Task<string[]>> Pick;

        /// <summary>What the app asked the device to do (open, share, dial, copy), oldest first.</summary>
        public static List<string> Requests { get; } = new List<string>();

        internal static Task Record(string request)
        {
            Requests.Add(request);
            return Task.CompletedTask;
        }

        internal static async Task<FileResult[]> PickFiles(string what) =>
            ((Pick == null ? null : await Pick(what)) ?? new string[0]).Select(p => new FileResult(p)).ToArray();
    }

    public class FileBase
    {
        public FileBase(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase { public FileResult(string fullPath) : base(fullPath) { } }
    public class ReadOnlyFile : FileBase { public ReadOnlyFile(string fullPath) : base(fullPath) { } }
    public class ShareFile : FileBase { public ShareFile(string fullPath) : base(fullPath) { } }

    public class OpenFileRequest
    {
        public OpenFileRequest() { }
        public OpenFileRequest(string title, ReadOnlyFile file) { Title = title; File = file; }
        public string Title { get; set; }
        public ReadOnlyFile File { get; set; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
        /// <summary>
        /// Share never reads PresentationSourceBounds here; in Xamarin.Essentials it places the
        /// share sheet on iPad.
        /// </summary>
        public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri) => HostHooks.Record("Launcher.OpenAsync " + uri);
        public static Task OpenAsync(OpenFileRequest request) => HostHooks.Record($"Launcher.OpenAsync file {request.File?.FullPath} {request.Title}");
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request) => HostHooks.Record($"Share.RequestAsync file {request.File?.FullPath} {request.Title}");
    }

    public static class PhoneDialer
    {
        public static void Open(string number) => HostHooks.Record("PhoneDialer.Open " + number);
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text) => HostHooks.Record("Clipboard.SetTextAsync " + text);
    }

    public class FilePickerFileType
    {
        public static FilePickerFileType Images { get; } = new FilePickerFileType();
    }

    public class PickOptions
    {
        public FilePickerFileType FileTypes { get; set; }
    }

    public static class FilePicker
    {
        /// <summary>
        /// The options are ignored here, so any paths the host gives are returned, unlike
        /// Xamarin.Essentials, whose picker offers only files of the requested types.
        /// </summary>
        public static async Task<FileResult> PickAsync(PickOptions options = null) =>
            (await HostHooks.PickFiles("PickFile")).FirstOrDefault();

        public static async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
        {
            var files = await HostHooks.PickFiles(options?.FileTypes == FilePickerFileType.Images ? "PickImages" : "PickFiles");
            return files.Length == 0 ? null : files;
        }
    }

    public static class MediaPicker
    {
        public static async Task<FileResult> CapturePhotoAsync() => (await HostHooks.PickFiles("CapturePhoto")).FirstOrDefault();
    }
}
