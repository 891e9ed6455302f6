// Stand-in for Android.Graphics (.Drawables, .Shapes): colours and drawables keep values; bitmaps are decoded, transformed and encoded with StbImageSharp.
using System;
using System.Globalization;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;
        public int ToArgb() => _argb;
        public static implicit operator int(Color c) => c._argb;
        public static Color Argb(int a, int r, int g, int b) => new Color(a << 24 | r << 16 | g << 8 | b);
        public static Color Rgb(int r, int g, int b) => Argb(255, r, g, b);
        /// <summary>Reads #RRGGBB or #AARRGGBB.</summary>
        public static Color ParseColor(string colorString)
        {
            // Only hex is read, so a colour name throws FormatException, though Android accepts a
            // few names. A length other than 7 is kept as given rather than refused as on Android,
            // so "#FFF" gets alpha 0.
            var v = uint.Parse(colorString.TrimStart('#'), NumberStyles.HexNumber);
            return new Color((int)(colorString.Length == 7 ? v | 0xFF000000 : v));
        }
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
    }

    public class Paint : Java.Lang.Object
    {
        public sealed class Style { public static readonly Style Fill = new Style(), Stroke = new Style(); }
        public Color Color { get; set; }
        Style _style = Style.Fill;
        public void SetStyle(Style style) => _style = style;
        public Style GetStyle() => _style;
    }

    /// <summary>A 2x2 transform: x' = ScaleX*x + SkewX*y, y' = SkewY*x + ScaleY*y.</summary>
    public class Matrix : Java.Lang.Object
    {
        /// <summary>
        /// Keeps no translation or perspective terms, unlike Android's 3x3 matrix.
        /// </summary>
        internal double ScaleX = 1, SkewX, SkewY, ScaleY = 1;

        public bool PostScale(float sx, float sy)
        {
            ScaleX *= sx; SkewX *= sx; SkewY *= sy; ScaleY *= sy;
            return true;
        }

        public bool PostRotate(float degrees)
        {
            double r = degrees * Math.PI / 180, cos = Math.Round(Math.Cos(r), 12), sin = Math.Round(Math.Sin(r), 12);
            (ScaleX, SkewX, SkewY, ScaleY) = (cos * ScaleX - sin * SkewY, cos * SkewX - sin * ScaleY, sin * ScaleX + cos * SkewY, sin * SkewX + cos * ScaleY);
            return true;
        }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public sealed class CompressFormat { public static readonly CompressFormat Jpeg = new CompressFormat(), Png = new CompressFormat(); }

        byte[] _rgba;
        internal Bitmap(int width, int height, byte[] rgba) { Width = width; Height = height; _rgba = rgba; }
        public int Width { get; }
        public int Height { get; }
        public bool IsRecycled => _rgba == null;
        public void Recycle() => _rgba = null;

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var writer = new ImageWriter();
            if (format == CompressFormat.Png) writer.WritePng(_rgba, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            else writer.WriteJpg(_rgba, Width, Height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return true;
        }

        /// <summary>The part (x, y, width, height) of source mapped through m, nearest pixel.</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // The filter flag is ignored and pixels are always taken from the nearest source
            // pixel. Unlike Android, nothing checks that the part lies inside source.
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            foreach (var (cx, cy) in new[] { (width, 0), (0, height), (width, height) })
            {
                double tx = m.ScaleX * cx + m.SkewX * cy, ty = m.SkewY * cx + m.ScaleY * cy;
                minX = Math.Min(minX, tx); maxX = Math.Max(maxX, tx); minY = Math.Min(minY, ty); maxY = Math.Max(maxY, ty);
            }
            int w = Math.Max(1, (int)Math.Round(maxX - minX)), h = Math.Max(1, (int)Math.Round(maxY - minY));
            double det = m.ScaleX * m.ScaleY - m.SkewX * m.SkewY;
            var rgba = new byte[w * h * 4];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    double px = i + 0.5 + minX, py = j + 0.5 + minY;
                    int sx = Math.Min(width - 1, Math.Max(0, (int)Math.Floor((m.ScaleY * px - m.SkewX * py) / det)));
                    int sy = Math.Min(height - 1, Math.Max(0, (int)Math.Floor((m.ScaleX * py - m.SkewY * px) / det)));
                    Buffer.BlockCopy(source._rgba, ((y + sy) * source.Width + x + sx) * 4, rgba, (j * w + i) * 4, 4);
                }
            return new Bitmap(w, h, rgba);
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            // Data that cannot be decoded throws from StbImageSharp here, where Android returns
            // null.
            var img = ImageResult.FromStream(new MemoryStream(data, offset, length), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            return new Bitmap(img.Width, img.Height, img.Data);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            // A missing file throws here, whereas Android's decodeFile returns null.
            var bytes = File.ReadAllBytes(pathName);
            return DecodeByteArray(bytes, 0, bytes.Length);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public int ResourceId { get; set; }
        public int Alpha { get; set; } = 255;
        public int? Tint { get; private set; }
        public void SetTint(int tintColor) => Tint = tintColor;
        public virtual Drawable Mutate() => this;
        public ConstantState GetConstantState() => new ConstantState(this);

        public class ConstantState
        {
            readonly Drawable _d;
            internal ConstantState(Drawable d) { _d = d; }
            /// <summary>
            /// The copy is always a plain Drawable, so a ColorDrawable, ShapeDrawable or
            /// GradientDrawable loses its kind and its own values, whereas Android's constant state
            /// makes one of the same kind.
            /// </summary>
            public Drawable NewDrawable() => new Drawable { ResourceId = _d.ResourceId, Alpha = _d.Alpha, Tint = _d.Tint };
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; }
    }

    public class ShapeDrawable : Drawable
    {
        public ShapeDrawable(Shapes.Shape s) { Shape = s; }
        public Shapes.Shape Shape { get; }
        public Paint Paint { get; } = new Paint();
    }

    public class GradientDrawable : Drawable
    {
        public int Color { get; private set; }
        public float CornerRadius { get; private set; }
        public int StrokeWidth { get; private set; }
        public int StrokeColor { get; private set; }
        public void SetColor(int argb) => Color = argb;
        public void SetCornerRadius(float radius) => CornerRadius = radius;
        public void SetStroke(int width, int color) { StrokeWidth = width; StrokeColor = color; }
    }
}

namespace Android.Graphics.Drawables.Shapes
{
    public class Shape : Java.Lang.Object { }
    public class RectShape : Shape { }
}
