// Stands in for Syncfusion's SfPdfViewer: holds the loaded document, says how large it is, and hands it back when Save is tapped.
using System;
using System.IO;
using Xamarin.Forms;

namespace Syncfusion.SfPdfViewer.XForms
{
    public class DocumentSaveInitiatedEventArgs : EventArgs
    {
        public Stream SaveStream { get; internal set; }
    }

    public class SfPdfViewer : ContentView
    {
        public static readonly BindableProperty InputFileStreamProperty = BindableProperty.Create(nameof(InputFileStream), typeof(Stream), typeof(SfPdfViewer), null,
            propertyChanged: (b, o, n) => ((SfPdfViewer)b).Load((Stream)n));
        public Stream InputFileStream { get => (Stream)GetValue(InputFileStreamProperty); set => SetValue(InputFileStreamProperty, value); }

        public event EventHandler<DocumentSaveInitiatedEventArgs> DocumentSaveInitiated;

        readonly Label info = new Label();
        readonly Button save = new Button { Text = "Save", IsEnabled = false };
        byte[] document;

        public SfPdfViewer()
        {
            // The stream handed out holds the bytes as loaded, since nothing here can edit them;
            // Syncfusion's viewer hands out the document with its annotations.
            save.Clicked += (s, e) => DocumentSaveInitiated?.Invoke(this, new DocumentSaveInitiatedEventArgs { SaveStream = new MemoryStream(document) });
            Content = new StackLayout { Children = { info, save } };
        }

        void Load(Stream stream)
        {
            document = null;
            if (stream != null)
            {
                var copy = new MemoryStream();
                stream.CopyTo(copy);
                document = copy.ToArray();
            }
            info.Text = document == null ? null : $"PDF document, {document.Length} bytes";
            save.IsEnabled = document != null;
        }
    }
}
