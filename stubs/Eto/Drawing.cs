// Stand-in for Eto.Drawing (Eto's colours, geometry, fonts, bitmaps and graphics); see README "Stand-ins".
// Bitmap and Graphics hand their pixel work to System.Drawing.Common.
using SD = System.Drawing;
using SD2 = System.Drawing.Drawing2D;

namespace Eto.Drawing
{
    public struct Color
    {
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }

        public Color(float red, float green, float blue, float alpha = 1f)
        {
            R = red;
            G = green;
            B = blue;
            A = alpha;
        }

        public Color(Color color, float alpha) : this(color.R, color.G, color.B, alpha)
        {
        }

        public static Color FromArgb(int red, int green, int blue, int alpha = 255)
            => new Color(red / 255f, green / 255f, blue / 255f, alpha / 255f);

        private static int ToByte(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        internal SD.Color ToSD() => SD.Color.FromArgb(ToByte(A), ToByte(R), ToByte(G), ToByte(B));

        internal static Color FromSD(SD.Color c) => FromArgb(c.R, c.G, c.B, c.A);

        public override string ToString() => $"#{ToSD().ToArgb():X8}";
    }

    public struct ColorHSL
    {
        public float H { get; set; }
        public float S { get; set; }
        public float L { get; set; }
        public float A { get; set; }

        public ColorHSL(float hue, float saturation, float luminance, float alpha = 1f)
        {
            H = hue;
            S = saturation;
            L = luminance;
            A = alpha;
        }

        public ColorHSL(Color color)
        {
            float max = Math.Max(color.R, Math.Max(color.G, color.B));
            float min = Math.Min(color.R, Math.Min(color.G, color.B));
            float d = max - min;
            L = (max + min) / 2f;
            S = d == 0f ? 0f : d / (1f - Math.Abs(2f * L - 1f));
            float h = 0f;
            if (d != 0f)
            {
                if (max == color.R) h = (color.G - color.B) / d % 6f;
                else if (max == color.G) h = (color.B - color.R) / d + 2f;
                else h = (color.R - color.G) / d + 4f;
            }
            H = (h * 60f + 360f) % 360f;
            A = color.A;
        }

        public Color ToColor()
        {
            float c = (1f - Math.Abs(2f * L - 1f)) * S;
            float hp = (H % 360f + 360f) % 360f / 60f;
            float x = c * (1f - Math.Abs(hp % 2f - 1f));
            float r = 0f, g = 0f, b = 0f;
            if (hp < 1f) { r = c; g = x; }
            else if (hp < 2f) { r = x; g = c; }
            else if (hp < 3f) { g = c; b = x; }
            else if (hp < 4f) { g = x; b = c; }
            else if (hp < 5f) { r = x; b = c; }
            else { r = c; b = x; }
            float m = L - c / 2f;
            return new Color(r + m, g + m, b + m, A);
        }

        public static implicit operator Color(ColorHSL hsl) => hsl.ToColor();
    }

    public static class Colors
    {
        public static Color Black => Color.FromArgb(0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255);
        public static Color Gray => Color.FromArgb(128, 128, 128);
        public static Color Orange => Color.FromArgb(255, 165, 0);
        public static Color DarkOrange => Color.FromArgb(255, 140, 0);
        public static Color Transparent => new Color(0f, 0f, 0f, 0f);
    }

    // Nobody is at a screen: the stand-in answers with a light theme.
    public static class SystemColors
    {
        public static Color ControlText => Colors.Black;
        public static Color DisabledText => Color.FromArgb(109, 109, 109);
        public static Color Highlight => Color.FromArgb(0, 120, 215);
    }

    public struct Point
    {
        public int X { get; set; }
        public int Y { get; set; }
        public Point(int x, int y) { X = x; Y = y; }
    }

    public struct PointF
    {
        public float X { get; set; }
        public float Y { get; set; }
        public PointF(float x, float y) { X = x; Y = y; }
    }

    public struct Size
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public Size(int width, int height) { Width = width; Height = height; }
    }

    public struct SizeF
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public SizeF(float width, float height) { Width = width; Height = height; }
    }

    public struct RectangleF
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float Top => Y;
    }

    public struct Padding
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
        public Padding(int all) : this(all, all, all, all) { }
        public Padding(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }

    public enum FontStyle { None = 0, Bold = 1, Italic = 2 }

    [Flags]
    public enum FontDecoration { None = 0, Underline = 1, Strikethrough = 2 }

    public sealed class FontFamily
    {
        public FontFamily(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class Font : IDisposable
    {
        public Font(FontFamily family, float size, FontStyle style = FontStyle.None, FontDecoration decoration = FontDecoration.None)
        {
            Family = family;
            Size = size;
            FontStyle = style;
            FontDecoration = decoration;
        }

        public FontFamily Family { get; }
        public float Size { get; }
        public FontStyle FontStyle { get; }
        public FontDecoration FontDecoration { get; }

        internal SD.Font ToSD()
        {
            var style = (FontStyle.HasFlag(FontStyle.Bold) ? SD.FontStyle.Bold : 0)
                        | (FontStyle.HasFlag(FontStyle.Italic) ? SD.FontStyle.Italic : 0)
                        | (FontDecoration.HasFlag(FontDecoration.Underline) ? SD.FontStyle.Underline : 0)
                        | (FontDecoration.HasFlag(FontDecoration.Strikethrough) ? SD.FontStyle.Strikeout : 0);
            return new SD.Font(Family.Name, Size, style, SD.GraphicsUnit.Point);
        }

        public void Dispose() { }
    }

    public static class SystemFonts
    {
        private const float DefaultSize = 9f;
        private static readonly FontFamily s_family = new FontFamily(SD.FontFamily.GenericSansSerif.Name);

        public static Font Default(float size = DefaultSize) => new Font(s_family, size);

        public static Font Bold(float size = DefaultSize, FontDecoration decoration = FontDecoration.None)
            => new Font(s_family, size, FontStyle.Bold, decoration);
    }

    public enum PenLineJoin { Miter, Bevel, Round }

    public enum PenLineCap { Butt, Round, Square }

    public sealed class DashStyle
    {
        public DashStyle(float offset, float[] dashes)
        {
            Offset = offset;
            Dashes = dashes;
        }

        public float Offset { get; }
        public float[] Dashes { get; }
    }

    public abstract class Brush : IDisposable
    {
        internal abstract SD.Brush ToSD();
        public void Dispose() { }
    }

    public sealed class SolidBrush : Brush
    {
        public SolidBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        internal override SD.Brush ToSD() => new SD.SolidBrush(Color.ToSD());
    }

    public sealed class Pen : IDisposable
    {
        public Pen(Color color, float thickness = 1f)
        {
            Color = color;
            Thickness = thickness;
        }

        public Color Color { get; set; }
        public float Thickness { get; set; }
        public PenLineJoin LineJoin { get; set; }
        public PenLineCap LineCap { get; set; }
        public DashStyle DashStyle { get; set; }

        internal SD.Pen ToSD()
        {
            var pen = new SD.Pen(Color.ToSD(), Thickness)
            {
                LineJoin = LineJoin switch
                {
                    PenLineJoin.Round => SD2.LineJoin.Round,
                    PenLineJoin.Bevel => SD2.LineJoin.Bevel,
                    _ => SD2.LineJoin.Miter
                }
            };
            var cap = LineCap switch
            {
                PenLineCap.Round => SD2.LineCap.Round,
                PenLineCap.Square => SD2.LineCap.Square,
                _ => SD2.LineCap.Flat
            };
            pen.StartCap = cap;
            pen.EndCap = cap;
            if (DashStyle != null && DashStyle.Dashes?.Length > 0)
            {
                pen.DashPattern = DashStyle.Dashes;
                pen.DashOffset = DashStyle.Offset;
            }
            return pen;
        }

        public void Dispose() { }
    }

    public sealed class GraphicsPath : IDisposable
    {
        private PointF _current;
        internal readonly SD2.GraphicsPath Path = new SD2.GraphicsPath();

        public void MoveTo(float x, float y)
        {
            Path.StartFigure();
            _current = new PointF(x, y);
        }

        public void LineTo(float x, float y)
        {
            Path.AddLine(_current.X, _current.Y, x, y);
            _current = new PointF(x, y);
        }

        public void Dispose() => Path.Dispose();
    }

    public enum PixelFormat { Format32bppRgba }

    public enum ImageFormat { Png }

    public enum ImageInterpolation { Default, None, Low, Medium, High }

    public abstract class Image : Widget
    {
        public abstract Size Size { get; }
    }

    public class Bitmap : Image
    {
        internal SD.Bitmap Native { get; }

        public Bitmap(int width, int height, PixelFormat pixelFormat)
        {
            Native = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
        }

        public Bitmap(Stream stream)
        {
            using var loaded = new SD.Bitmap(stream);
            Native = new SD.Bitmap(loaded);
        }

        public override Size Size => new Size(Native.Width, Native.Height);

        public BitmapData Lock() => new BitmapData(this);

        public void Save(Stream stream, ImageFormat format) => Native.Save(stream, SD.Imaging.ImageFormat.Png);

        public override void Dispose()
        {
            Native.Dispose();
            base.Dispose();
        }
    }

    public sealed class BitmapData : IDisposable
    {
        private readonly Bitmap _bitmap;

        internal BitmapData(Bitmap bitmap) { _bitmap = bitmap; }

        public Color GetPixel(int x, int y) => Color.FromSD(_bitmap.Native.GetPixel(x, y));

        public void SetPixel(int x, int y, Color color) => _bitmap.Native.SetPixel(x, y, color.ToSD());

        public void Dispose() { }
    }

    public sealed class Graphics : IDisposable
    {
        private readonly SD.Graphics _g;

        public Graphics(Bitmap image)
        {
            _g = SD.Graphics.FromImage(image.Native);
            AntiAlias = true;
        }

        public bool AntiAlias
        {
            get => _g.SmoothingMode == SD2.SmoothingMode.AntiAlias;
            set => _g.SmoothingMode = value ? SD2.SmoothingMode.AntiAlias : SD2.SmoothingMode.None;
        }

        public ImageInterpolation ImageInterpolation
        {
            get => _imageInterpolation;
            set
            {
                _imageInterpolation = value;
                _g.InterpolationMode = value switch
                {
                    ImageInterpolation.None => SD2.InterpolationMode.NearestNeighbor,
                    ImageInterpolation.Low => SD2.InterpolationMode.Low,
                    ImageInterpolation.High => SD2.InterpolationMode.HighQualityBicubic,
                    _ => SD2.InterpolationMode.Default
                };
            }
        }

        private ImageInterpolation _imageInterpolation = ImageInterpolation.Default;

        public void Clear(Color? color = null)
        {
            // Clearing replaces the pixels (alpha included), as a fresh transparent surface.
            _g.Clear((color ?? Colors.Transparent).ToSD());
        }

        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy)
        {
            using var p = pen.ToSD();
            _g.DrawLine(p, startx, starty, endx, endy);
        }

        public void DrawEllipse(Pen pen, float x, float y, float width, float height)
        {
            using var p = pen.ToSD();
            _g.DrawEllipse(p, x, y, width, height);
        }

        public void FillEllipse(Color color, float x, float y, float width, float height)
        {
            using var b = new SD.SolidBrush(color.ToSD());
            _g.FillEllipse(b, x, y, width, height);
        }

        public void DrawRectangle(Pen pen, float x, float y, float width, float height)
        {
            using var p = pen.ToSD();
            _g.DrawRectangle(p, x, y, width, height);
        }

        public void DrawRectangle(Color color, RectangleF rectangle)
            => DrawRectangle(new Pen(color), rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

        public void FillRectangle(Color color, float x, float y, float width, float height)
            => FillRectangle(new SolidBrush(color), x, y, width, height);

        public void FillRectangle(Color color, RectangleF rectangle)
            => FillRectangle(new SolidBrush(color), rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

        public void FillRectangle(Brush brush, float x, float y, float width, float height)
        {
            using var b = brush.ToSD();
            _g.FillRectangle(b, x, y, width, height);
        }

        public void DrawPath(Pen pen, GraphicsPath path)
        {
            using var p = pen.ToSD();
            _g.DrawPath(p, path.Path);
        }

        public void DrawImage(Image image, float x, float y, float width, float height)
        {
            if (image is Bitmap bitmap)
                _g.DrawImage(bitmap.Native, x, y, width, height);
        }

        public void DrawText(Font font, Color color, float x, float y, string text)
        {
            using var f = font.ToSD();
            using var b = new SD.SolidBrush(color.ToSD());
            _g.DrawString(text, f, b, x, y);
        }

        public SizeF MeasureString(Font font, string text)
        {
            using var f = font.ToSD();
            var s = _g.MeasureString(text ?? "", f);
            return new SizeF(s.Width, s.Height);
        }

        public void Dispose() => _g.Dispose();
    }
}
