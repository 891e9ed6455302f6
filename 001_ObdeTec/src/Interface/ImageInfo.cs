/*
 * Holds an image's path, file extension and open stream together as plain public fields.
 */
using System.IO;
using System.Security.Cryptography;
using Xamarin.Forms;

namespace ObdeTec.Interface
{
    public class ImageInfo
    {
        public string Path;

        public string Extension;

        public Stream Stream;
    }
}
