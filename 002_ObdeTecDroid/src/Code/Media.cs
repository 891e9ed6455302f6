using System.IO;
using Android.Graphics;
using ObdeTec.Code;

namespace ObdeTec.Droid.Code
{
    /// <summary>
    /// 图片转换接口
    /// </summary>
    public class Media : MediaInterface
    {
        public byte[] ScaleImage(string path, int newWidth = 1280, int newHeight = 720)
        {
            var bitmap = BitmapFactory.DecodeFile(path);
            return ScaleImage(bitmap, newWidth, newHeight);
        }
        // 图片缩放算法
        private byte[] ScaleImage(Bitmap origin, int newWidth = 1280, int newHeight = 720)
        {
            int height = origin.Height;
            int width = origin.Width;
            // For a portrait image the target size is swapped, so 1280x720 becomes 720x1280.
            if (height > width) { var m = newHeight; newHeight = newWidth; newWidth = m; }
            // Width and height use the same factor, the smaller of the two, so the aspect ratio is kept. For
            // example, 4000x3000 gives 0.24 on both axes.
            float scale = System.Math.Min((float)newWidth / width, (float)newHeight / height);

            Matrix matrix = new Matrix();
            matrix.PostScale(scale, scale);
            var result = Bitmap.CreateBitmap(origin, 0, 0, width, height, matrix, false);
            if (!origin.IsRecycled)
            {
                // The source bitmap is recycled here and must not be used after this call.
                origin.Recycle();
            }
            MemoryStream mem = new MemoryStream();
            // The result is encoded as JPEG at quality 100.
            result.Compress(Bitmap.CompressFormat.Jpeg, 100, mem);
            byte[] bi = mem.ToArray();
            mem.Close();
            mem.Dispose();
            return bi;
        }
    }
}
