/*
 * Shows a file in an image control and adds a toolbar action that opens it, downloading remote
 * http files into a local "files" folder first. Built from an id, the image control supplies File
 * and Path through its Loaded event, which also adds the toolbar; built from an ApiFile, both are
 * set directly. OnParentSet picks the image source once the page is attached, and OpenFile
 * resolves a local path before handing it to FileManage.OpenFile.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Control = ObdeTec.Controls;

namespace ObdeTec.Views.Special
{
    #region ModelS

    public class UserPaymentModel : IModel
    {
        public Command PayMentCommand { get; set; }
        public string BarCode1 { get; set; }
        public string BarCode2 { get; set; }
        public string BarCode3 { get; set; }
    }

    #endregion
}

namespace ObdeTec.Views.Content
{
    public class OpenFilePage : IContentPage
    {
        public string Path;
        public ApiFile File;
        private Control.MyImage Img = new Control.MyImage();

        public OpenFilePage(string id)
        {
            if (id.IsJson())
                id = id.Value();

            // Subscribed before Img.Value is assigned so a Loaded raised by that assignment is not
            // missed.
            Img.Loaded += (s, e) =>
            {
                File = Img.File;
                Path = Img.File?.Url;
                SetToolBar();
            };

            Img.Value = id;
            Init();
        }

        public OpenFilePage(ApiFile f)
        {
            File = f;
            Path = f?.Url;
            Init();
            SetToolBar();
        }

        public override void Init()
        {
            var layout = new StackLayout { Children = { Img } };
            Content = layout;
        }

        private void SetToolBar()
        {
            var a = new ToolbarItem { Text = "下載並打開" };
            a.Clicked += (s, e) => { OpenFile(); };
            ToolbarItems.Add(a);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Img.HeightRequest = Height;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();

            // A null Parent means the page was detached, so no source is set.
            if (Parent == null)
                return;

            // In-memory bytes win over Path; the factory wraps the same array in a new
            // MemoryStream each time it is called.
            if (File?.Bytes?.Length > 0)
            {
                Img.Source = ImageSource.FromStream(() =>
                {
                    return new MemoryStream(File.Bytes);
                });
            }
            else if (!Path.IsNull())
            {
                Img.Source = Path;
            }
        }

        private void OpenFile()
        {
            try
            {
                var path = Path;

                // Local files open straight from their Url and skip the download branch.
                if (File.IsLocalFile)
                {
                    path = File.Url;
                }
                else
                {
                    if (Path.IsNull())
                        return;
                    // Only http-prefixed paths are downloaded; other remote paths are passed on
                    // unchanged.
                    if (Path.ToLower().StartsWith("http"))
                    {
                        string dirpath = FileManage.FilePath("files");
                        if (!System.IO.Directory.Exists(dirpath))
                            System.IO.Directory.CreateDirectory(dirpath);
                        var arr = Path.Split('=');
                        var name = File.FileName;
                        // Without a FileName, a Path ending in "get?id=42" splits into two parts,
                        // giving "42.jpg"; with no '=', a new GUID names the file.
                        if (name.IsNull())
                            name = (arr.Length > 1 ? arr[1] : Guid.NewGuid().ToString()) + ".jpg";
                        path = System.IO.Path.Combine(dirpath, name);
                        var fullDir = System.IO.Path.GetFullPath(dirpath)
                            .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                            + System.IO.Path.DirectorySeparatorChar;
                        // A name such as "../x" resolves outside the folder and the method
                        // returns; the trailing separator stops a sibling like "files2" from
                        // matching.
                        if (!System.IO.Path.GetFullPath(path).StartsWith(fullDir, StringComparison.Ordinal))
                            return;
                        // An existing file is reused, and a null or empty download writes nothing,
                        // yet the open still follows.
                        if (System.IO.File.Exists(path) == false)
                        {
                            var bts = A.Request.DownLoadFromUrl(Path);
                            if (bts != null && bts.Length > 0)
                                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create))
                                {
                                    fs.Write(bts, 0, bts.Length);
                                }
                        }

                    }
                }

                FileManage.OpenFile(path, File.FileName, Navigation, Title);

            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the toolbar click never throws.
                ex.WriteError();
            }

        }

    }

}
