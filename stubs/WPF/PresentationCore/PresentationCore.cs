// Stand-in for WPF's PresentationCore: drawings, brushes, pens and images kept as plain objects
// (no renderer here). Colours are parsed for real; path data is kept as text.
using System.Globalization;

namespace System.Windows.Media
{
    public abstract class Animatable : Freezable { }
    public abstract class ImageSource : Animatable { }
    public abstract class Drawing : Animatable { }
    public abstract class Brush : Animatable { }
    public abstract class Transform : Animatable { }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    public class ColorConverter
    {
        /// <summary>Reads "#RRGGBB" and "#AARRGGBB".</summary>
        public static object ConvertFromString(string value)
        {
            var hex = value.TrimStart('#');
            // Only six or eight hex digits work here. Named colours such as "Red" throw
            // FormatException, where WPF accepts them. A short "#F00" is read as 0x00000F00,
            // giving A=0, R=0, G=15, B=0, where WPF reads it as opaque red.
            var argb = uint.Parse(hex.Length == 6 ? "FF" + hex : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color { A = (byte)(argb >> 24), R = (byte)(argb >> 16), G = (byte)(argb >> 8), B = (byte)argb };
        }
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public enum PenLineCap { Flat, Square, Round, Triangle }
    public enum PenLineJoin { Miter, Bevel, Round }

    public sealed class Pen : Animatable
    {
        public Pen(Brush brush, double thickness) { Brush = brush; Thickness = thickness; }
        public Brush Brush { get; set; }
        public double Thickness { get; set; }
        public PenLineCap StartLineCap { get; set; }
        public PenLineCap EndLineCap { get; set; }
        public PenLineJoin LineJoin { get; set; }
    }

    public abstract class Geometry : Animatable
    {
        /// <summary>
        /// Path markup is kept as text in a PathGeometry and never checked, so bad data gives no
        /// error here. WPF parses it into a StreamGeometry and throws on markup it cannot read.
        /// </summary>
        public static Geometry Parse(string source) => new PathGeometry { Data = source };
    }

    public sealed class PathGeometry : Geometry
    {
        public string Data { get; set; }
    }

    public sealed class RectangleGeometry : Geometry
    {
        public RectangleGeometry(Rect rect, double radiusX, double radiusY) { Rect = rect; RadiusX = radiusX; RadiusY = radiusY; }
        public Rect Rect { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }

    public sealed class EllipseGeometry : Geometry
    {
        public EllipseGeometry(Point center, double radiusX, double radiusY) { Center = center; RadiusX = radiusX; RadiusY = radiusY; }
        public Point Center { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }

    public sealed class RotateTransform : Transform
    {
        public RotateTransform(double angle, double centerX, double centerY) { Angle = angle; CenterX = centerX; CenterY = centerY; }
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public sealed class GeometryDrawing : Drawing
    {
        public GeometryDrawing(Brush brush, Pen pen, Geometry geometry) { Brush = brush; Pen = pen; Geometry = geometry; }
        public Brush Brush { get; set; }
        public Pen Pen { get; set; }
        public Geometry Geometry { get; set; }
    }

    public sealed class ImageDrawing : Drawing
    {
        public ImageDrawing(ImageSource imageSource, Rect rect) { ImageSource = imageSource; Rect = rect; }
        public ImageSource ImageSource { get; set; }
        public Rect Rect { get; set; }
    }

    public sealed class DrawingCollection : Animatable
    {
        private readonly Collections.Generic.List<Drawing> _items = new Collections.Generic.List<Drawing>();
        public int Count => _items.Count;
        public void Add(Drawing value) => _items.Add(value);
    }

    public sealed class DrawingGroup : Drawing
    {
        public DrawingCollection Children { get; set; } = new DrawingCollection();
        public Transform Transform { get; set; }
        public Geometry ClipGeometry { get; set; }
    }

    public sealed class DrawingImage : ImageSource
    {
        public DrawingImage(Drawing drawing) { Drawing = drawing; }
        public Drawing Drawing { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default, OnDemand, OnLoad, None }

    [Flags]
    public enum BitmapCreateOptions { None = 0, PreservePixelFormat = 1, DelayCreation = 2, IgnoreColorProfile = 4, IgnoreImageCache = 8 }

    public abstract class BitmapSource : ImageSource { }

    /// <summary>Reads the file at EndInit; decoding is the renderer's and is not done here.</summary>
    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public BitmapCreateOptions CreateOptions { get; set; }
        public Uri UriSource { get; set; }
        public int DecodePixelWidth { get; set; }
        public byte[] Bytes { get; private set; }
        public void BeginInit() { }
        public void EndInit() => Bytes = IO.File.ReadAllBytes(UriSource.LocalPath);
    }
}
