// Stand-in for Android.Graphics (Mono.Android), drawing through SkiaSharp: Color, Rect/RectF, Bitmap (+Factory),
// Canvas, Paint, Path, Typeface, Shader/LinearGradient and PorterDuff, so that views can be drawn into a
// bitmap and saved as PNG. As on Android since 4.4, a bitmap asked for as ARGB_4444 is made as ARGB_8888.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public partial struct Color
    {
        private readonly uint _argb;

        public Color(int argb) { _argb = unchecked((uint)argb); }
        public Color(int r, int g, int b, int a = 255) { _argb = (uint)((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255)); }

        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;

        public int ToArgb() => unchecked((int)_argb);
        public static Color Argb(int a, int r, int g, int b) => new Color(r, g, b, a);
        public static explicit operator int(Color c) => c.ToArgb();
        public static bool operator ==(Color a, Color b) => a._argb == b._argb;
        public static bool operator !=(Color a, Color b) => a._argb != b._argb;
        public override bool Equals(object obj) => obj is Color c && c._argb == _argb;
        public override int GetHashCode() => (int)_argb;

        internal SKColor ToSK() => new SKColor(_argb);

        public static Color Transparent => new Color(0);
        public static Color Black => new Color(0, 0, 0);
        public static Color White => new Color(255, 255, 255);
        public static Color Gray => new Color(136, 136, 136);
        public static Color LightGray => new Color(204, 204, 204);
        public static Color Red => new Color(255, 0, 0);
        public static Color Green => new Color(0, 255, 0);
        public static Color Blue => new Color(0, 0, 255);
        public static Color DeepSkyBlue => new Color(0, 191, 255);
    }

    public partial class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
        internal SKRect ToSK() => new SKRect(Left, Top, Right, Bottom);
    }

    public partial class RectF : Java.Lang.Object
    {
        public float Left, Top, Right, Bottom;
        public RectF() { }
        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        internal SKRect ToSK() => new SKRect(Left, Top, Right, Bottom);
    }

    public partial class Bitmap : Java.Lang.Object
    {
        public enum Config { Alpha8, Rgb565, Argb4444, Argb8888 }
        public enum CompressFormat { Jpeg, Png, Webp }

        internal SKBitmap SK { get; private set; }

        internal Bitmap(SKBitmap bitmap) { SK = bitmap; }

        /// <summary>
        /// After Recycle these throw, since SK is null; Android still returns the size of a
        /// recycled bitmap.
        /// </summary>
        public int Width => SK.Width;
        public int Height => SK.Height;
        public bool IsRecycled => SK == null;

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("width and height must be > 0");
            // The config is ignored: every bitmap gets the platform's 32-bit colour type, even for
            // Alpha8 or Rgb565, which Android keeps as asked.
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return new Bitmap(bitmap);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            // There is no size check here, unlike CreateBitmap; Android throws for a width or
            // height below 1.
            var scaled = new SKBitmap(new SKImageInfo(dstWidth, dstHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            src.SK.ScalePixels(scaled, filter ? SKFilterQuality.Medium : SKFilterQuality.None);
            return new Bitmap(scaled);
        }

        /// <summary>The ARGB colour of one pixel.</summary>
        public int GetPixel(int x, int y) => unchecked((int)(uint)SK.GetPixel(x, y));

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            SKEncodedImageFormat skFormat = format == CompressFormat.Png ? SKEncodedImageFormat.Png
                : format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Webp;
            using (SKData data = SK.Encode(skFormat, quality))
            {
                if (data == null)
                    return false;
                data.SaveTo(stream);
                return true;
            }
        }

        public void Recycle()
        {
            SK?.Dispose();
            SK = null;
        }

        public override void Dispose() { }
    }

    public static class BitmapFactory
    {
        /// <summary>Null when the bytes are no image, as on Android.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            SKBitmap decoded = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            return decoded == null ? null : new Bitmap(decoded);
        }

        /// <summary>A drawable of the app's resources when it is a PNG file; null otherwise (e.g. an XML drawable).</summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            string path = System.IO.Path.Combine(Android.Content.Res.ResourceTable.Folder, "drawable", Android.Content.Res.ResourceTable.NameOf(id) + ".png");
            if (!File.Exists(path))
                return null;
            using (Stream stream = File.OpenRead(path))
                return DecodeStream(stream);
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            SKBitmap decoded = SKBitmap.Decode(stream);
            return decoded == null ? null : new Bitmap(decoded);
        }
    }

    public partial class Canvas : Java.Lang.Object
    {
        internal SKCanvas SK { get; private set; }

        public Canvas(Bitmap bitmap) { SK = new SKCanvas(bitmap.SK); Width = bitmap.Width; Height = bitmap.Height; }

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Draws with Src, so the colour replaces every pixel, alpha included; Android's
        /// DrawColor(Color) blends with SrcOver, so a half-transparent colour only tints the bitmap
        /// there.
        /// </summary>
        public void DrawColor(Color color) => SK.DrawColor(color.ToSK(), SKBlendMode.Src);
        public void DrawText(string text, float x, float y, Paint paint) => SK.DrawText(text, x, y, paint.SK);
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) => SK.DrawLine(startX, startY, stopX, stopY, paint.SK);
        public void DrawRect(float left, float top, float right, float bottom, Paint paint) => SK.DrawRect(new SKRect(left, top, right, bottom), paint.SK);
        public void DrawRect(Rect rect, Paint paint) => SK.DrawRect(rect.ToSK(), paint.SK);
        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) => SK.DrawRoundRect(rect.ToSK(), rx, ry, paint.SK);
        public void DrawCircle(float cx, float cy, float radius, Paint paint) => SK.DrawCircle(cx, cy, radius, paint.SK);
        public void DrawPath(Path path, Paint paint) => SK.DrawPath(path.SK, paint.SK);
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) => SK.DrawBitmap(bitmap.SK, left, top, paint?.SK);

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            if (src == null) SK.DrawBitmap(bitmap.SK, dst.ToSK(), paint?.SK);
            else SK.DrawBitmap(bitmap.SK, src.ToSK(), dst.ToSK(), paint?.SK);
        }

        public bool ClipRect(float left, float top, float right, float bottom)
        {
            SK.ClipRect(new SKRect(left, top, right, bottom));
            return !SK.LocalClipBounds.IsEmpty;
        }

        public int Save() => SK.Save();
        public void Restore() => SK.Restore();
        public void Translate(float dx, float dy) => SK.Translate(dx, dy);

        public override void Dispose()
        {
            SK?.Dispose();
            SK = null;
        }
    }

    public partial class Paint : Java.Lang.Object
    {
        public enum Style { Fill, Stroke, FillAndStroke }
        public enum Align { Left, Center, Right }
        public enum Cap { Butt, Round, Square }

        internal SKPaint SK { get; } = new SKPaint();

        public Paint() { }
        public Paint(Paint paint) { SK = paint.SK.Clone(); Typeface = paint.Typeface; Shader = paint.Shader; }

        public void SetStyle(Style style) => SK.Style = style == Style.Fill ? SKPaintStyle.Fill : style == Style.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill;
        public Style GetStyle() => SK.Style == SKPaintStyle.Fill ? Style.Fill : SK.Style == SKPaintStyle.Stroke ? Style.Stroke : Style.FillAndStroke;

        public bool AntiAlias { get => SK.IsAntialias; set => SK.IsAntialias = value; }
        public bool Dither { get => SK.IsDither; set => SK.IsDither = value; }
        public bool FilterBitmap { get => SK.FilterQuality != SKFilterQuality.None; set => SK.FilterQuality = value ? SKFilterQuality.Low : SKFilterQuality.None; }
        public Color Color { get => new Color(unchecked((int)(uint)SK.Color)); set => SK.Color = value.ToSK(); }
        public float TextSize { get => SK.TextSize; set => SK.TextSize = value; }
        public float StrokeWidth { get => SK.StrokeWidth; set => SK.StrokeWidth = value; }
        public Cap StrokeCap { get => (Cap)(int)SK.StrokeCap; set => SK.StrokeCap = (SKStrokeCap)(int)value; }

        public Align TextAlign
        {
            get => SK.TextAlign == SKTextAlign.Left ? Align.Left : SK.TextAlign == SKTextAlign.Center ? Align.Center : Align.Right;
            set => SK.TextAlign = value == Align.Left ? SKTextAlign.Left : value == Align.Center ? SKTextAlign.Center : SKTextAlign.Right;
        }

        public Typeface Typeface { get; private set; }

        public Typeface SetTypeface(Typeface typeface)
        {
            Typeface = typeface;
            SK.Typeface = typeface?.SK;
            return typeface;
        }

        public Shader Shader { get; private set; }

        public Shader SetShader(Shader shader)
        {
            Shader = shader;
            SK.Shader = shader?.SK;
            return shader;
        }

        public float MeasureText(string text) => SK.MeasureText(text);

        /// <summary>The smallest integer rectangle around the drawn characters start..end, relative to (0, baseline).</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            var box = new SKRect();
            SK.MeasureText(text.Substring(start, end - start), ref box);
            bounds.Left = (int)Math.Floor(box.Left);
            bounds.Top = (int)Math.Floor(box.Top);
            bounds.Right = (int)Math.Ceiling(box.Right);
            bounds.Bottom = (int)Math.Ceiling(box.Bottom);
        }
    }

    public partial class Path : Java.Lang.Object
    {
        internal SKPath SK { get; } = new SKPath();
        public void MoveTo(float x, float y) => SK.MoveTo(x, y);
        public void LineTo(float x, float y) => SK.LineTo(x, y);
        public void CubicTo(float x1, float y1, float x2, float y2, float x3, float y3) => SK.CubicTo(x1, y1, x2, y2, x3, y3);
        public void Close() => SK.Close();
        public void Reset() => SK.Reset();
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public partial class Typeface : Java.Lang.Object
    {
        internal SKTypeface SK { get; }
        private Typeface(SKTypeface typeface) { SK = typeface; }

        public static Typeface Default { get; } = new Typeface(SKTypeface.FromFamilyName("sans-serif"));
        public static Typeface DefaultBold { get; } = new Typeface(SKTypeface.FromFamilyName("sans-serif", SKFontStyle.Bold));
        public static Typeface Serif { get; } = new Typeface(SKTypeface.FromFamilyName("serif"));
        public static Typeface SansSerif => Default;
        public static Typeface Monospace { get; } = new Typeface(SKTypeface.FromFamilyName("monospace"));

        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager assets, string path)
        {
            using (Stream stream = assets.Open(path))
            {
                SKTypeface typeface = SKTypeface.FromStream(stream);
                if (typeface == null)
                    throw new Java.Lang.Exception("Font asset not found " + path);
                return new Typeface(typeface);
            }
        }

        public static Typeface Create(Typeface family, TypefaceStyle style)
        {
            var skStyle = new SKFontStyle((style & TypefaceStyle.Bold) != 0 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, (style & TypefaceStyle.Italic) != 0 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            return new Typeface(SKTypeface.FromFamilyName((family ?? Default).SK.FamilyName, skStyle));
        }
    }

    public partial class Shader : Java.Lang.Object
    {
        public enum TileMode { Clamp, Repeat, Mirror }
        internal SKShader SK { get; set; }
    }

    public class LinearGradient : Shader
    {
        public LinearGradient(float x0, float y0, float x1, float y1, int[] colors, float[] positions, TileMode tile)
        {
            SK = SKShader.CreateLinearGradient(new SKPoint(x0, y0), new SKPoint(x1, y1),
                Array.ConvertAll(colors, c => new SKColor(unchecked((uint)c))), positions,
                tile == TileMode.Clamp ? SKShaderTileMode.Clamp : tile == TileMode.Repeat ? SKShaderTileMode.Repeat : SKShaderTileMode.Mirror);
        }
    }

    public static class PorterDuff
    {
        /// <summary>
        /// Darken, Lighten, Add and Overlay are missing, though Android has them among these modes,
        /// so Multiply and Screen get other numbers than on Android.
        /// </summary>
        public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Multiply, Screen }
    }
}
