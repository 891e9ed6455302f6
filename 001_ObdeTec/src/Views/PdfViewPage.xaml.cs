/*
 * Shows a PDF from a URL or a local path in a Syncfusion viewer and, when the viewer starts a
 * save, writes the saved bytes to disk and opens the share sheet for that file. FilePath ties the
 * two together: LoadFile sets it, and the save handler uses it to decide between writing a new
 * uniquely named file for URLs and overwriting the local source. OnParentSet shows the title and
 * starts the load if FilePath was assigned before the page was attached and nothing has been
 * loaded yet.
 */
using WelretraCommon;

using System;
using System.Collections.Generic;
using System.Drawing;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PdfViewPage : IContentPage
    {
        /// <summary>
        /// LoadFile sets this for every non-null path, so OnParentSet starts at most one automatic
        /// load.
        /// </summary>
        private bool IsLoaded = false;

        public string FilePath { get; set; }

        public PdfViewPage()
        {
            InitializeComponent();

            pdfViewer.DocumentSaveInitiated += PdfViewer_DocumentSaveInitiated;
        }

        private void PdfViewer_DocumentSaveInitiated(object sender, Syncfusion.SfPdfViewer.XForms.DocumentSaveInitiatedEventArgs args)
        {
            try
            {
                var file = args.SaveStream;
                // Without a save stream or a remembered path there is nothing to write or share.
                if (file == null || FilePath.IsNull()) return;


                var memory = new System.IO.MemoryStream();
                // Rewinding makes the copy take the whole document wherever the viewer left the
                // stream position.
                file.Position = 0;
                file.CopyTo(memory);
                var bytes = memory.ToArray();
            
                string filePath;
                // A URL cannot be written back, so the bytes go to a new file named "<guid>.pdf"
                // through FileManage; a local path is overwritten in place.
                if (FilePath.IsUrl())
                {
                    string guid = Guid.NewGuid().ToString();
                    filePath = FileManage.SaveFile(bytes, $"{guid}.pdf");
                }
                else
                {
                    filePath = FilePath;
                    System.IO.File.WriteAllBytes(FilePath, bytes);
                }
                

                var message = new ShareFileRequest();
                message.Title = "Pdf Save";
                message.File = new ShareFile(filePath);

                // iOS tablets get an anchor rectangle 20 units from the top for the share popover;
                // other devices use Empty.
                message.PresentationSourceBounds = DeviceInfo.Platform == DevicePlatform.iOS && DeviceInfo.Idiom == DeviceIdiom.Tablet
                    ? new System.Drawing.Rectangle(0, 20, 0, 0)
                    : System.Drawing.Rectangle.Empty;

                Share.RequestAsync(message);

            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
                MessageBox.Show("Save Error");
            }

        }
        
        public async void LoadFile(string path)
        {
            try
            {
                if (path.IsNull())
                {
                    return;
                }

                // Marked before the await, so an OnParentSet during the download will not start a
                // second load.
                this.IsLoaded = true;
                this.FilePath = path;
                // A path that is neither a URL nor an existing file is remembered but shows
                // nothing.
                if (path.IsUrl())
                {
                    var stream = await A.Request.RequestStreamAsync(path);
                    WelretraCommon.Essentials.Common.WriteLine("Stream Length: " + stream.Length);

                    pdfViewer.InputFileStream = stream;
                }
                else if (System.IO.File.Exists(path))
                {
                    // Reading all bytes up front leaves the viewer a memory stream, with no file
                    // handle kept open.
                    var stream = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path));
                    WelretraCommon.Essentials.Common.WriteLine("Stream Length: " + stream.Length);

                    pdfViewer.InputFileStream = stream;
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        
        protected override void OnParentSet()
        {
            base.OnParentSet();

            // The header label copies the page Title each time the parent changes.
            PageTitle.Text = this.Title;

            if (!IsLoaded)
            {
                if (!FilePath.IsNull())
                {
                    LoadFile(FilePath);
                }
            }
        }
    }
}
