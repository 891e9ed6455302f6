/*
 * Gets, stores, opens and shares files for the app, and turns paths, URLs and base64 text into
 * Xamarin.Forms images. A file known by id is first looked up in the local SQLite table; if it is
 * missing, the request joins a shared static queue that one background task drains, saving each
 * file and recording its path so later lookups hit it. A file known by URL is saved under an app
 * folder whose root comes from the platform's CommonInterface, and is downloaded again only when
 * the saved copy is missing or small. Opening picks, by file extension, between an in-app page,
 * the system launcher and the share sheet. Photo picking returns the chosen paths as FileModel
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using WelretraCommon.Models;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.IO;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using ObdeTec.Interface;
using ObdeTec.Views;
using ObdeTec.Views.Content;
using Plugin.Media;
using SQLite;
using System.Linq.Expressions;
using static ObdeTec.Common;

namespace ObdeTec
{
    public class FileManage
    {

        public string Guid;
        public FileSqlTable SqlTable;

        /// <summary>
        /// Chooses the download folder ("download" for UploadFile, "thumbnail" otherwise), and its
        /// name is stored as the Type of the saved UploadFile record.
        /// </summary>
        public enum FileSqlTable
        {
            UploadFile,
            Thumbnail
        }

        /// <summary>
        /// The callback runs on the main thread with a local path. A blank guid returns with no
        /// callback. A record whose file still exists is served at once. A missing record or a
        /// missing file queues a download through DownLoadFromApi, whose callback fires only if the
        /// download succeeds.
        /// </summary>
        public static void Download(string guid, Action<string> act, FileSqlTable table = FileSqlTable.UploadFile)
        {
            if (string.IsNullOrWhiteSpace(guid)) return;
            var t = table.ToString();
            if (t.IndexOf(".") != -1)
            {
                t = t.Split('.').Last();
            }
            var fileModel = DBHelper.LiteDB.Find<UploadFile>(guid);
            if (fileModel == null)
            {
                DownLoadFromApi(guid, act);
                return;
            }
            var path = fileModel.Path;
            // On iOS, a stored absolute path can stop existing. In that case it is rebuilt by
            // keeping what follows the first FilePath().Length characters and joining that to the
            // current root.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (!File.Exists(path))
                {
                    var cDir = FilePath();
                    path = Path.Combine(cDir, path.Substring(cDir.Length));
                }
            }
            if (File.Exists(path))
            {
                Common.MainInvoke(() => { act(path);}, "Download");
                return;
            }
            DownLoadFromApi(guid, act);
        }

        /// <summary>
        /// Returns the local path even when nothing could be written, so callers must not assume
        /// the file exists.
        /// </summary>
        public static string Download(string url,string fileName, string dir = "files")
        {
            dir = FilePath(dir);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var path = CombineInDirectory(dir, fileName);
            var fileInfo = new FileInfo(path);
            // A copy smaller than 5000 bytes is treated as incomplete. For example, a 3,200-byte
            // file is fetched again, while a 5,000-byte file is reused.
            if (!fileInfo.Exists || fileInfo.Length < 5 * 1000)
            {
                var result = A.Request.DownLoadFromUrl(url);
                // A null or empty result leaves any existing file untouched.
                if (result != null && result.Length > 0)
                {
                    using (var fileStream = new FileStream(path, FileMode.Create))
                    {
                        fileStream.Write(result, 0, result.Length);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Throws unless the combined path, once made absolute, lies inside dir. For example,
        /// "../x" under "/data/files" resolves to "/data/x", which lacks the "/data/files/" prefix,
        /// so it throws; an absolute fileName is rejected the same way. The comparison is ordinal,
        /// so letter case must match.
        /// </summary>
        private static string CombineInDirectory(string dir, string fileName)
        {
            var path = Path.Combine(dir, fileName);
            var basePath = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("File name resolves outside the target folder: " + fileName);
            }
            return path;
        }

        /// <summary>
        /// One queued request: the file id, the callback to run with the saved path, and the folder
        /// type.
        /// </summary>
        class DownLoadData
        {
            public string Guid;
            public Action<string> Act;
            public FileSqlTable FileType;
        }
        /// <summary>
        /// Shared queue, guarded by locking on itself. An entry stays in the list while it is being
        /// processed and is removed in the worker's finally block.
        /// </summary>
        static List<DownLoadData> Datas = new List<DownLoadData>();
        /// <summary>
        /// The single worker task. It is null or completed when idle; only the worker itself sets
        /// it back to null, and only under the lock.
        /// </summary>
        static Task DownLoadTaks;
        /// <summary>
        /// Each call queues an entry, so two calls for the same guid download the file twice and
        /// run both callbacks. A new worker starts only when none is running, and the check happens
        /// under the same lock the worker holds when it exits. Because of that, an entry added
        /// while the worker is finishing is either picked up by that worker or starts a new one.
        /// </summary>
        static void DownLoadFromApi(string guid, Action<string> act)
        {
            lock (Datas)
            {
            Datas.Add(new DownLoadData() { Guid = guid, Act = act });
            if (DownLoadTaks == null || DownLoadTaks.IsCompleted)
            {
                DownLoadTaks = Task.Run(() =>
                {
                    // Handles entries first-in first-out: it peeks at Datas[0] under the lock,
                    // works outside the lock, then removes that entry. This keeps network and disk
                    // work from blocking callers that are queuing new entries.
                    while (true)
                    {
                        DownLoadData downLoadData;
                        lock (Datas)
                        {
                            if (Datas.Count == 0)
                            {
                                DownLoadTaks = null;
                                break;
                            }
                            downLoadData = Datas[0];
                        }
                        try
                        {
                            var dir = FilePath(downLoadData.FileType == FileSqlTable.UploadFile ? "download" : "thumbnail");
                            if (!Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                            Dictionary<string, string> fileDir = null;
                            // Takes the first record whose "id" equals the guid exactly. With no
                            // match, fileDir stays null and the entry is dropped without any
                            // callback.
                            foreach (var item in A.Request.GetList($"file/file/get?id={downLoadData.Guid}"))
                            {
                                if (item["id"] == downLoadData.Guid)
                                {
                                    fileDir = item;
                                    break;
                                }
                            }
                            if (fileDir != null)
                            {
                                var result = A.Request.DownLoad(downLoadData.Guid);

                                if (result != null && result.Length > 0)
                                {
                                    // The server-side "fileName" becomes the local name.
                                    // CombineInDirectory throws if it escapes dir, and that
                                    // exception is logged by the catch below.
                                    var fileName = fileDir["fileName"];
                                    var path = CombineInDirectory(dir, fileName);
                                    // Removes any older copy before writing.
                                    File.Delete(path);
                                    using (var fileStream = new FileStream(path, FileMode.Create))
                                    {
                                        fileStream.Write(result, 0, result.Length);
                                        fileStream.Flush();
                                        fileStream.Close();
                                    }
                                    // The callback is dispatched before the record is saved. The
                                    // InsertOrReplace that follows lets the next Download(guid)
                                    // find the file locally instead of queuing it again.
                                    Common.MainInvoke(() => { downLoadData.Act(path); },"DownLoadFromApi");
                                    DBHelper.LiteDB.InsertOrReplace(new UploadFile() { Guid = downLoadData.Guid, Path = path, Type = downLoadData.FileType.ToString() });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WelretraCommon.Essentials.Common.WriteError(ex);
                        }
                        finally
                        {
                            lock (Datas)
                            {
                                // Runs even after a failure, so a bad entry cannot stall the queue
                                // forever.
                                Datas.Remove(downLoadData);
                            }
                        }
                    }
                });
            }
            }
        }

        /// <summary>
        /// Returns null when no CommonInterface is registered with DependencyService.
        /// </summary>
        public static string FilePath(string type = null, string fileName = null)
        {
            var commonInterface = DependencyService.Get<CommonInterface>();
            if (commonInterface != null)
                return commonInterface.FilePath(type, fileName);
            return null;
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Errors are logged, and the "Open"
        /// progress indicator is closed in finally on every path, including the one where it was
        /// never opened.
        /// </summary>
        public static async void Open(string filePath, string title = null, string fileName = null)
        {
            try
            {
                // For a URL, the file is first saved locally through Download(url, fileName). If
                // no file name can be found, a message is shown and nothing opens.
                if (filePath.IsUrl())
                {
                    fileName = fileName.Default(filePath.GetUrlDictionary().Values.One());
                    if (fileName.IsNull())
                    {
                        MessageBox.Show("打開檔案錯誤");
                        return;
                    }
                    MessageBox.OpenProgress(null, "Open");
                    filePath = Download(filePath, fileName);
                }
                // iOS opens the file through CrossCommon.OpenFile. Other platforms hand it to
                // Xamarin.Essentials' Launcher as an OpenFileRequest.
                if (CurrentApp.IsIOS)
                {
                    CrossCommon.OpenFile(filePath, title);
                    return;
                }
                await Launcher.OpenAsync(new OpenFileRequest(title, new ReadOnlyFile(filePath)));
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            finally
            {
                MessageBox.CloseProgress("Open");
            }
        }

        /// <summary>
        /// Chooses a handler from the lowercased extension of fileName, falling back to path. For
        /// example, "Report.PDF" gives ".pdf". Navigation defaults to the current page's
        /// navigation, and all exceptions are logged rather than thrown.
        /// </summary>
        public static void OpenFile(string path, string fileName, INavigation Navigation = null, string title = null)
        {
            try
            {
                if (path.IsNull()) return;

                var ti = title;
                if (ti.IsNull()) ti = "打開檔案";
                if (Navigation == null)
                {
                    Navigation = PageInfo.CurrentPage.Navigation;
                }
                var fileType = Path.GetExtension(fileName.Default(path)).ToLower();
                switch (fileType)
                {
                    case ".pdf":
                        // Three choices by index: 0 pushes a PdfViewPage, 1 opens the file
                        // externally, and 2 opens the share sheet. URLs are downloaded first for
                        // choices 1 and 2.
                        MessageBox.ActionSheet("請選擇", async (i, s) =>
                        {
                            switch (i)
                            {
                                case 0:
                                    var page = new PdfViewPage
                                    {
                                        Title = title.Default(() =>
                                            Path.GetFileNameWithoutExtension(fileName))
                                    };
                                    page.LoadFile(path);
                                    Navigation.PushAsync(page);
                                    break;
                                case 1:
                                    if (path.IsUrl())
                                    {
                                        MessageBox.OpenProgress(null, "OpenFile");
                                        // Download blocks, so it runs on the thread pool;
                                        // reassigning the captured path makes the later steps use
                                        // the local file.
                                        await Task.Run(() =>
                                        {
                                            path = Download(path, fileName);

                                        });
                                        MessageBox.CloseProgress("OpenFile");
                                    }
                                    Open(path, ti, fileName);
                                    break;
                                case 2:
                                    if (path.IsUrl())
                                    {
                                        MessageBox.OpenProgress(null, "OpenFile");
                                        await Task.Run(() =>
                                        {
                                            path = Download(path, fileName);
                                        });
                                        MessageBox.CloseProgress("OpenFile");
                                    }
                                    // On iPad the share popover gets a small anchor rectangle near
                                    // the top; other devices use Rectangle.Empty.
                                    ShareFileRequest shareFile = new ShareFileRequest
                                    {
                                        Title = ti,
                                        File = new ShareFile(path),
                                        PresentationSourceBounds = DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet
    ? new System.Drawing.Rectangle(0, 20, 0, 0)
    : System.Drawing.Rectangle.Empty
                                    };
                                    Share.RequestAsync(shareFile);
                                    break;
                            }
                        },"閱讀器", "打開",  "下載");
                        break;
                    case ".xls":
                    case ".doc":
                    case ".xlsx":
                    case ".docx":
                        // Two choices by index: 0 opens the file externally, and 1 saves a URL
                        // locally if needed and then shares it.
                        MessageBox.ActionSheet("請選擇", async (i, s) =>
                        {
                            switch (i)
                            {
                                case 0:
                                    Open(path, ti, fileName);
                                    break;
                                case 1:
                                    if (path.IsUrl())
                                    {
                                        MessageBox.OpenProgress(null, "OpenFile");
                                        await Task.Run(() =>
                                        {
                                            path = Download(path, fileName);
                                        });
                                        MessageBox.CloseProgress("OpenFile");
                                    }
                                    ShareFileRequest shareFile = new ShareFileRequest
                                    {
                                        Title = ti,
                                        File = new ShareFile(path),
                                        PresentationSourceBounds = DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet
    ? new System.Drawing.Rectangle(0, 20, 0, 0)
    : System.Drawing.Rectangle.Empty
                                    };
                                    Share.RequestAsync(shareFile);
                                    break;
                            }
                        }, "打開", "下載");
                        break;
                    case ".txt":
                    case ".text":
                        // The whole stream is read into a buffer sized from stream.Length in a
                        // single Read call, then decoded as UTF-8 and shown in a scrollable label.
                        var stream = A.Request.RequestStream(path);
                        var result = new byte[stream.Length];
                        stream.Read(result, 0, (int)stream.Length);
                        var text = System.Text.Encoding.UTF8.GetString(result);
                        var cp = new IContentPage
                        {
                            Title = ti,
                            Content = new ScrollView
                            {
                                Content = new StackLayout
                                {
                                    Padding = 10,
                                    Children = { new Label { Text = text } }
                                }
                            }
                        };
                        Navigation.PushAsync(cp);
                        break;
                    default:
                        Open(path, ti, fileName);
                        break;
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Images and files without a URL go to OpenFilePage. Other files with a URL are saved
        /// locally first and then sent through the path-based OpenFile.
        /// </summary>
        public static void OpenFile(ApiFile file, INavigation Navigation = null, string title = null)
        {
            try
            {
                if (file == null) return;
                if (Navigation == null)
                {
                    Navigation = PageInfo.CurrentPage.Navigation;
                }
                var uri = file.Url;
                var localFileName = file.FileName;
                if (!file.IsImage && !uri.IsNull())
                {
                    if (uri.IsUrl())
                    {
                        if (localFileName.IsNull())
                        {
                            // Without a file name, the text after the first '=' plus ".jpg" is
                            // used. For example, "…get?id=42" gives "42.jpg"; a URL with no '='
                            // gets a new GUID plus ".jpg".
                            var l = uri.Split('=');
                            localFileName = (l.Length > 1 ? l[1] : System.Guid.NewGuid().ToString()) + ".jpg";
                        }
                        uri = Download(uri, localFileName);
                    }
                    OpenFile(uri, localFileName, Navigation, title);
                }
                else
                {
                    Navigation.PushAsync(new OpenFilePage(file));
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Writes into the "temp" folder unless dir is given, replacing any existing file. It
        /// returns the path, or null for null or empty bytes without touching the disk.
        /// </summary>
        public static string SaveFile(byte[] bytes, string fileName, string dir = null)
        {
            if (bytes != null && bytes.Length > 0)
            {
                dir = FilePath(dir ?? "temp");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var path = Path.Combine(dir, fileName);
                File.Delete(path);
                using (var fileStream = new FileStream(path, FileMode.Create))
                {
                    fileStream.Write(bytes, 0, bytes.Length);
                    fileStream.Flush();
                    fileStream.Close();
                    return path;
                }
            }
            return null;
        }


        /// <summary>
        /// The title falls back to the file name in path. act runs only after the share request
        /// completes without throwing.
        /// </summary>
        public async static void ShareFile(string path, string fileName = null, Action act = null)
        {

            try
            {
                ShareFileRequest shareFile = new ShareFileRequest
                {
                    Title = fileName ?? System.IO.Path.GetFileName(path),
                    File = new ShareFile(path),
                    PresentationSourceBounds = DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet
    ? new System.Drawing.Rectangle(0, 20, 0, 0)
    : System.Drawing.Rectangle.Empty
                };
                await Share.RequestAsync(shareFile);
                act?.Invoke();
            }
            catch (System.Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }

        /// <summary>
        /// Invalid base64 throws FormatException, which is swallowed, so the result is null. Each
        /// stream request gets a fresh MemoryStream over the same bytes, so the image can be loaded
        /// more than once.
        /// </summary>
        public static Xamarin.Forms.ImageSource ImageSourceFromBase64(string base64)
        {
            try
            {
                if (!base64.IsNull())
                {
                    byte[] byteArray = Convert.FromBase64String(base64);
                    return ImageSource.FromStream(() =>
                    {
                        return new MemoryStream(byteArray);
                    });
                }
            }
            catch
            { }
            return null;
        }
        public static Xamarin.Forms.ImageSource ParseImageSource(string path)
        {
            if (path.IsNull()) return null;
            try
            {
                ImageSource img = null;
                if (path.ToLower().Trim().StartsWith("http"))
                {
                    byte[] bytes;
                    bytes = A.Request.GetBytes(path);
                    if (bytes != null)
                        img = ImageSource.FromStream(() =>
                        {
                            return new MemoryStream(bytes);
                        });
                }
                else if (File.Exists(path))
                {
                    img = ImageSource.FromFile(path);
                }
                else
                {
                    // A bare name is searched for in the Pictures folder, with ".*" added when it
                    // has no dot. For example, "logo" matches "logo.png" and the first match is
                    // used. If the folder is missing, the name itself is treated as a file path.
                    string[] files = null;
                    var dir = WelretraCommon.Essentials.Common.Paths.Get(PathType.Pictures);
                    if (Directory.Exists(dir))
                        files = Directory.GetFiles(dir, path + (path.IndexOf(".") == -1 ? ".*" : string.Empty));
                    img = ImageSource.FromFile(files.IsNull() ? path : files[0]);
                }
                return img;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteLine(ex.ToString(), false);
                return null;
            }
        }

        /// <summary>
        /// Lookup order: cached bytes for the URL, then a stream, then a byte download. A local
        /// file is loaded directly, and any other text goes through ImageSource's implicit string
        /// conversion.
        /// </summary>
        public async static Task<ImageSource> ParseImageSourceAsync(string path)
        {
            if (path.IsNull()) return null;
            try
            {
                ImageSource img = null;
                if (path.ToLower().Trim().StartsWith("http"))
                {
                    var name = Cache.GetPropertie(path);
                    var bytes = Cache.LoadFile(name);
                    if (bytes.IsNull())
                    {
                        var stream = await A.Request.RequestStreamAsync(path);
                        if (stream != null)
                        {
                            if (stream.CanRead)
                            {
                                bytes = new byte[stream.Length];
                                stream.Read(bytes, 0, (int)stream.Length);
                                stream.Close();
                                img = ImageSource.FromStream(() =>
                                {
                                    return new MemoryStream(bytes);
                                });
                                // Caching runs in the background so the image returns without
                                // waiting on disk. The bytes are saved under a new GUID before the
                                // URL is mapped to it, so the mapping is never set to a name whose
                                // file has not yet been written.
                                Task.Run(() =>
                                {
                                    var g = System.Guid.NewGuid().ToString();
                                    Cache.SaveFile(g, bytes);
                                    Cache.SetPropertie(path, g);
                                });
                            }
                            else
                            {
                                // A stream that cannot be read into a buffer is handed over as it
                                // is, so that image source can read it only once and nothing is
                                // cached.
                                img = ImageSource.FromStream(() =>
                                {
                                    return stream;
                                });
                            }
                        }
                        else
                        {
                            bytes = await A.Request.GetBytesAsync(path);
                            // Responses of 100 bytes or fewer are ignored, so img stays null. For
                            // example, an 80-byte reply yields null.
                            if (bytes?.Length > 100)
                            {
                                img = ImageSource.FromStream(() =>
                                {
                                    return new MemoryStream(bytes);
                                });
                                Task.Run(() =>
                                {
                                    var g = System.Guid.NewGuid().ToString();
                                    Cache.SaveFile(g, bytes);
                                    Cache.SetPropertie(path, g);
                                });
                            }
                        }
                    }
                    else
                    {
                        img = ImageSource.FromStream(() =>
                        {
                            return new MemoryStream(bytes);
                        });
                    }
                }
                else if (File.Exists(path))
                {
                    img = ImageSource.FromFile(path);
                }
                else
                {
                    img = path;
                }
                return img;
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteLine(ex, false);
                return null;
            }
        }

        /// <summary>
        /// 选择图片。
        /// </summary>
        /// <returns>图片路径列表</returns>
        public async static Task<List<FileModel>> PickPhotosAsync(FieldSettings field = null, bool IsUncompressed = false, int max = -1)
        {
            // Any exception is logged and the method returns null, including one from a null
            // result when a single pick is cancelled.
            try
            {
                if (CurrentApp.IsIOS)
                {
                    // On iOS the picker opens only after a 500 ms pause.
                    await Task.Delay(500);
                }
                Plugin.Media.Abstractions.PickMediaOptions pick;
                if (!IsUncompressed)
                {
                    pick = new CompressImage(field).PickMediaOptions;
                }
                else
                {
                    pick = new Plugin.Media.Abstractions.PickMediaOptions();
                }
                // Multiple selection is used when max is above 1 or the field is a
                // FileUploadMultiple control. Paths are added as FileModel values through its
                // conversion from string.
                if (max > 1 || field?.ControlType == ControlType.FileUploadMultiple)
                {
                    List<FileModel> files = new List<FileModel>();
                    if (CurrentApp.IsIOS)
                    {
                        var filesT = await CrossMedia.Current.PickPhotosAsync(pick, new Plugin.Media.Abstractions.MultiPickerOptions() { MaximumImagesCount=max });
                        foreach (var item in filesT)
                        {
                            files.Add(item.Path);
                        }
                    }
                    else
                    {
                        var res = await FilePicker.PickMultipleAsync(new PickOptions
                        {
                            FileTypes = FilePickerFileType.Images,
                        });
                        foreach (var item in res)
                        {
                            files.Add(item.FullPath);
                        }
                        // Trims from the front until at most max remain. For example, picking 7
                        // photos with max 5 drops the first two. A max of 0 or less keeps them
                        // all.
                        while (max > 0 && files.Count > max)
                        {
                            files.RemoveAt(0);
                        }
                    }
                    return files;
                }
                else
                {
                    var file = await CrossMedia.Current.PickPhotoAsync(pick);
                    return new List<FileModel>(1) { file.Path };
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
            return null;
        }

    }

}
