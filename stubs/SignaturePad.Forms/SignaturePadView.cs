// Stand-in for SignaturePad.Forms: a pad that keeps the strokes the host draws and renders them as an image.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StbImageWriteSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png, Jpeg }

    public class SignaturePadView : View
    {
        /// <summary>
        /// ClearText, CaptionText and SignatureLineColor are only stored: this view draws nothing
        /// on screen, while the library's pad shows a caption, a signature line and a clear button.
        /// </summary>
        public string ClearText { get; set; }
        public string CaptionText { get; set; }
        public float StrokeWidth { get; set; } = 2;
        public Color StrokeColor { get; set; } = Color.Black;
        public Color SignatureLineColor { get; set; }

        /// <summary>Host hook: each stroke is the points (in view units) drawn without lifting the pen.</summary>
        public List<Point[]> Strokes { get; } = new List<Point[]>();

        /// <summary>The strokes drawn on fillColor; null when nothing is drawn.</summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            var pts = Strokes.SelectMany(s => s).ToList();
            if (pts.Count == 0) return Task.FromResult<Stream>(null);
            double r = Math.Max(StrokeWidth, 1) / 2, x0 = 0, y0 = 0, x1 = pts.Max(p => p.X) + r, y1 = pts.Max(p => p.Y) + r;
            if (shouldCrop) { x0 = pts.Min(p => p.X) - r; y0 = pts.Min(p => p.Y) - r; }
            else { x1 = Math.Max(x1, Width); y1 = Math.Max(y1, Height); }
            int w = (int)Math.Ceiling(x1 - x0), h = (int)Math.Ceiling(y1 - y0);
            var px = new byte[w * h * 4];
            void Set(int i, Color c) { px[i] = (byte)(c.R * 255); px[i + 1] = (byte)(c.G * 255); px[i + 2] = (byte)(c.B * 255); px[i + 3] = (byte)(c.A * 255); }
            for (int i = 0; i < w * h; i++) Set(i * 4, fillColor);
            void Dot(double cx, double cy)
            {
                for (int y = Math.Max((int)(cy - r), 0); y <= Math.Min((int)(cy + r), h - 1); y++)
                    for (int x = Math.Max((int)(cx - r), 0); x <= Math.Min((int)(cx + r), w - 1); x++)
                        if ((x + .5 - cx) * (x + .5 - cx) + (y + .5 - cy) * (y + .5 - cy) <= r * r) Set((y * w + x) * 4, strokeColor);
            }
            foreach (var s in Strokes)
                for (int k = 0; k < s.Length; k++)
                {
                    Point a = s[Math.Max(k - 1, 0)], b = s[k];
                    int n = (int)(a.Distance(b) * 2) + 1;
                    for (int j = 0; j <= n; j++) Dot(a.X + (b.X - a.X) * j / n - x0, a.Y + (b.Y - a.Y) * j / n - y0);
                }
            var ms = new MemoryStream();
            if (format == SignatureImageFormat.Jpeg) new ImageWriter().WriteJpg(px, w, h, ColorComponents.RedGreenBlueAlpha, ms, 90);
            else new ImageWriter().WritePng(px, w, h, ColorComponents.RedGreenBlueAlpha, ms);
            ms.Position = 0;
            return Task.FromResult<Stream>(ms);
        }
    }
}
