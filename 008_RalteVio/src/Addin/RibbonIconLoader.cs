/*
 * Builds the WPF images for ribbon buttons, one per RibbonIconKind. Load first looks for a PNG
 * under a RibbonIcons folder in the plugin directory and returns it, optionally covered with an
 * orange update dot scaled to the requested size. If no PNG exists, it draws a vector icon from
 * one of the Create methods, adds a fixed-position update dot when asked, then freezes the result
 * and wraps it in a DrawingImage. Every drawing shares the same frozen brushes and pens. Any
 * exception along either path makes Load return null, so callers have to cope with a missing icon.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalteVio.Addin;

/// <summary>
/// Brand-Icons fuer das Ribbon (Revit 2025 – WPF-ImageSource).
/// Primaer: PNG-Icons im Plugin-Ordner.
/// Fallback: programmatisch gezeichnete Icons, wenn PNG nicht verfuegbar.
/// </summary>
internal static class RibbonIconLoader
{
    // Brand-Farben
    private static readonly Brush Lime    = FrozenBrush("#BDF553");
    /// <summary>
    /// Ink draws outlines and the dark ring of update dots. All brushes are parsed and frozen once,
    /// during static initialization, and every drawing shares them.
    /// </summary>
    private static readonly Brush Ink     = FrozenBrush("#102018");
    private static readonly Brush Soft    = FrozenBrush("#EAF0EE");
    private static readonly Brush SoftDim = FrozenBrush("#B8B8B8");
    /// <summary>
    /// Used only for the inner fill of the update dot, in both the PNG overlay and the vector
    /// badge.
    /// </summary>
    private static readonly Brush UpdateOrange = FrozenBrush("#F39C12");

    /// <summary>
    /// Besides serving as the default stroke width, S1 is also the radius of the connector dots in
    /// CreateMultiConnect.
    /// </summary>
    private const double S1    = 1.6;   // Standard-Round-Join Linienbreite
    private const double S2    = 2.0;   // Aktiv-Linienbreite
    /// <summary>
    /// Corner radius for the card shapes; CreateActivation also uses it as the height of the key
    /// teeth, and CreateAlignViews as the radius of the centre dot.
    /// </summary>
    private const double R     = 2.2;   // Card-Radius
    /// <summary>
    /// Only AddBadge reads BadgeX and BadgeY; CreatePdfDwg and CreateRevitSettings draw a circle at
    /// the same point (25,25) with literal coordinates.
    /// </summary>
    private const double BadgeX = 25;
    private const double BadgeY = 25;
    private const double BadgeR = 5.8;

    public static ImageSource? Load(RibbonIconKind kind, int size)
    {
        // Convenience overload that never draws an update dot.
        return Load(kind, size, updateAvailable: false);
    }

    /// <summary>
    /// The order is fixed: a PNG on disk always wins, and the vector drawing is built only when no
    /// file is found.
    /// </summary>
    public static ImageSource? Load(RibbonIconKind kind, int size, bool updateAvailable)
    {
        try
        {
            var pngSource = TryLoadPng(kind, size);
            if (pngSource is not null)
            {
                // A PNG is already frozen, so the dot cannot be added to it; instead both are
                // combined in a new drawing. A size of zero or less is turned into 32 for the
                // overlay geometry.
                return updateAvailable
                    ? OverlayUpdateBadge(pngSource, size <= 0 ? 32 : size)
                    : pngSource;
            }

            // Unlisted enum values fall back to the About drawing, so an unknown kind still gets
            // an icon.
            var drawing = kind switch
            {
                RibbonIconKind.About            => CreateAbout(),
                RibbonIconKind.Activation       => CreateActivation(),
                RibbonIconKind.HeatLoss         => CreateHeatLoss(),
                RibbonIconKind.SpotElevations   => CreateSpotElevations(),
                RibbonIconKind.AlignViews       => CreateAlignViews(),
                RibbonIconKind.Dimensions       => CreateDimensions(),
                RibbonIconKind.Duplicates       => CreateDuplicates(),
                RibbonIconKind.SheetRenumber    => CreateSheetRenumber(),
                RibbonIconKind.Worksets         => CreateWorksets(),
                RibbonIconKind.PdfDwg           => CreatePdfDwg(),
                RibbonIconKind.RvtNwc           => CreateRvtNwc(),
                RibbonIconKind.TaskCreate       => CreateTaskCreate(),
                RibbonIconKind.TaskStatus       => CreateTaskStatus(),
                RibbonIconKind.RevitSettings    => CreateRevitSettings(),
                RibbonIconKind.ArKjVisual       => CreateArKjVisual(),
                RibbonIconKind.ArKjReport       => CreateArKjReport(),
                RibbonIconKind.Openings         => CreateOpenings(),
                RibbonIconKind.MultiConnect     => CreateMultiConnect(),
                RibbonIconKind.LinkVisibility   => CreateLinkVisibility(),
                _                               => CreateAbout()
            };

            // The dot has to be added before Freeze, because a frozen DrawingGroup cannot be
            // changed. Adding it last paints it over every other shape.
            if (updateAvailable) AddUpdateBadge(drawing);
            drawing.Freeze();

            // A DrawingImage takes its size from the bounds of the drawing, so the vector
            // coordinates (roughly 0 to 32) set the icon's proportions, not the size argument.
            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }
        catch
        {
            // Catches every failure, such as an unreadable PNG or invalid path data, and returns
            // null instead of passing the exception on.
            return null;
        }
    }

    private static ImageSource? TryLoadPng(RibbonIconKind kind, int size)
    {
        // The environment variable overrides the folder. Without it, the folder of the running
        // assembly is used.
        var dir = Environment.GetEnvironmentVariable("RALTEVIO_PLUGIN_DIR");
        if (string.IsNullOrWhiteSpace(dir))
        {
            var asmLoc = Assembly.GetExecutingAssembly().Location;
            // If no directory can be derived, dir becomes empty and the PNG path below ends up
            // relative to the working directory.
            dir = Path.GetDirectoryName(asmLoc) ?? string.Empty;
        }

        // The enum name becomes the file name. For example, HeatLoss at size 16 looks for
        // HeatLoss16.png, and at size 32 for HeatLoss.png.
        var pngName = size <= 16 ? $"{kind}16.png" : $"{kind}.png";
        var pngPath = Path.Combine(dir, "RibbonIcons", pngName);
        if (!File.Exists(pngPath))
        {
            // A missing small variant falls back to the full-size file, which is then scaled down
            // by DecodePixelWidth. For sizes above 16 this checks the same file a second time.
            pngPath = Path.Combine(dir, "RibbonIcons", $"{kind}.png");
            if (!File.Exists(pngPath)) return null;
        }

        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file during EndInit, so the stream is released afterwards.
        // IgnoreImageCache makes WPF read the file again instead of reusing an image already
        // cached for the same URI.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bmp.UriSource = new Uri(pngPath, UriKind.Absolute);
        // Only the width is set, so the height follows the PNG's aspect ratio. A size of zero or
        // less decodes at the file's native size.
        if (size > 0) bmp.DecodePixelWidth = size;
        bmp.EndInit();
        // Freezing makes the bitmap read-only, which lets it be shared and lets OverlayUpdateBadge
        // embed it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Places the dot relative to the icon size. At size 32 the centre is (25.6, 6.4) with an outer
    /// radius of 5.44 and an inner radius of 4.0, close to the fixed (25.5, 6.5, 5.5, 4.0) that
    /// AddUpdateBadge uses on vector drawings.
    /// </summary>
    private static ImageSource OverlayUpdateBadge(ImageSource baseIcon, int size)
    {
        double iconSize = size > 0 ? size : 32;
        var drawing = new DrawingGroup();
        // The base image is stretched into a square of iconSize, whatever the aspect ratio of the
        // PNG.
        drawing.Children.Add(new ImageDrawing(baseIcon, new Rect(0, 0, iconSize, iconSize)));

        var center = iconSize * 0.8;
        var top = iconSize * 0.2;
        // The lower limits keep the dot visible on small icons. At size 16, 16 × 0.17 = 2.72 and
        // 16 × 0.125 = 2.0, so the radii become 3.5 and 2.5.
        var outerRadius = Math.Max(3.5, iconSize * 0.17);
        var innerRadius = Math.Max(2.5, iconSize * 0.125);

        // The dark circle goes in first so that the smaller orange circle painted over it leaves a
        // dark ring.
        drawing.Children.Add(Fill(Ink, new EllipseGeometry(new Point(center, top), outerRadius, outerRadius)));
        drawing.Children.Add(Fill(UpdateOrange, new EllipseGeometry(new Point(center, top), innerRadius, innerRadius)));
        drawing.Freeze();

        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    // ─── Icon-Zeichnungsmethoden (Fallback, wenn kein PNG vorhanden) ────────

    private static DrawingGroup CreateEmpty() => new();

    // 1) ABOUT — Info-Badge in Ring
    private static DrawingGroup CreateAbout()
    {
        // In each Create method the fill is added before the matching outline, because later
        // children are painted over earlier ones and the outline must stay visible.
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,   new EllipseGeometry(new Point(16, 16), 11, 11)));
        g.Children.Add(Stroke(Ink,  S1, new EllipseGeometry(new Point(16, 16), 11, 11)));
        // A lime ring just inside the outer outline. The dot at 145 and the bar at 146 together
        // form the "i".
        g.Children.Add(Stroke(Lime, 2.0, new EllipseGeometry(new Point(16, 16), 8.8, 8.8)));
        g.Children.Add(Fill(Ink,    new EllipseGeometry(new Point(16, 11), 1.8, 1.8)));
        g.Children.Add(Fill(Ink,    new RectangleGeometry(new Rect(14.7, 14, 2.6, 9), 1, 1)));
        return g;
    }

    // 2) ACTIVATION — Schluessel
    private static DrawingGroup CreateActivation()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Lime,   new EllipseGeometry(new Point(11, 13), 6.5, 6.5)));
        g.Children.Add(Fill(Soft,   new EllipseGeometry(new Point(11, 13), 3.2, 3.2)));
        g.Children.Add(Stroke(Ink,  S1, new EllipseGeometry(new Point(11, 13), 6.5, 6.5)));
        // The same path text is parsed twice, because each Geo call creates its own Geometry: once
        // for the fill and once for the outline.
        g.Children.Add(Fill(Soft,   Geo("M15.8,14.6 L27.0,25.0 L24.4,27.4 L13.6,16.8 Z")));
        g.Children.Add(Stroke(Ink,  S1, Geo("M15.8,14.6 L27.0,25.0 L24.4,27.4 L13.6,16.8 Z")));
        // Two small rounded bars near the end of the shaft, each R units high, form the key teeth.
        g.Children.Add(Fill(Lime,   new RectangleGeometry(new Rect(22.4, 20, 4.2, R), 0.6, 0.6)));
        g.Children.Add(Fill(Lime,   new RectangleGeometry(new Rect(24.6, 23, 4.2, R), 0.6, 0.6)));
        return g;
    }

    // 3) HEAT LOSS — Gebaeude mit Waermewellen
    private static DrawingGroup CreateHeatLoss()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,  Geo("M6,16 L16,6.5 L26,16 L23.5,16 L23.5,26.5 L8.5,26.5 L8.5,16 Z")));
        g.Children.Add(Stroke(Ink, S1, Geo("M6,16 L16,6.5 L26,16 L23.5,16 L23.5,26.5 L8.5,26.5 L8.5,16 Z")));
        g.Children.Add(Fill(Ink,   new RectangleGeometry(new Rect(13.8, 19.5, 4.4, 7), 0.8, 0.8)));
        // Two lime arcs above the roof. The second one reaches up to y = 1.6, near the top edge of
        // the drawing.
        g.Children.Add(Stroke(Lime,2.0, Geo("M11.5,6.5 C13.5,3.5 18.5,3.5 20.5,6.5")));
        g.Children.Add(Stroke(Lime,2.0, Geo("M13.0,4.2 C14.8,1.6 19.2,1.6 21.0,4.2")));
        return g;
    }

    // 4) SPOT ELEVATIONS — Hoehenangabe
    private static DrawingGroup CreateSpotElevations()
    {
        var g = CreateEmpty();
        // One path holds three separate subpaths, each starting with M: the vertical staff and the
        // two horizontal limits.
        g.Children.Add(Stroke(Soft,  1.8, Geo("M16,5 L16,27 M9,8 L23,8 M9,24 L23,24")));
        g.Children.Add(Fill(Lime,   Geo("M16,5 L13.2,10 L18.8,10 Z")));
        g.Children.Add(Fill(Lime,   Geo("M16,27 L13.2,22 L18.8,22 Z")));
        g.Children.Add(Fill(Lime,   new EllipseGeometry(new Point(16, 16), 2.4, 2.4)));
        g.Children.Add(Fill(Soft,   Geo("M18.5,13.5 L27,13.5 L27,18.5 L18.5,18.5 L16.8,16 Z")));
        return g;
    }

    // 5) ALIGN VIEWS — Zwei Fenster hintereinander
    private static DrawingGroup CreateAlignViews()
    {
        var g = CreateEmpty();
        // The dimmed back card is drawn first so the front card at 194 overlaps it, and the lime
        // crosshair is painted over both.
        g.Children.Add(Fill(SoftDim, new RectangleGeometry(new Rect(3.5, 4.5, 14.5, 16.5), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(3.5, 4.5, 14.5, 16.5), R, R)));
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(13.5, 10.5, 14.5, 16.5), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(13.5, 10.5, 14.5, 16.5), R, R)));
        g.Children.Add(Stroke(Lime, 2.0, Geo("M16,7 L16,28 M6,17.5 L26,17.5")));
        g.Children.Add(Fill(Lime,    new EllipseGeometry(new Point(16, 17.5), R, R)));
        g.Children.Add(Fill(Ink,     new EllipseGeometry(new Point(16, 17.5), 1.0, 1.0)));
        return g;
    }

    // 6) DIMENSIONS — Masslinie
    private static DrawingGroup CreateDimensions()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,   new RectangleGeometry(new Rect(5, 4, 3.2, 24), 1.2, 1.2)));
        g.Children.Add(Fill(Soft,   new RectangleGeometry(new Rect(23.8, 4, 3.2, 24), 1.2, 1.2)));
        g.Children.Add(Stroke(Ink,  S1, new RectangleGeometry(new Rect(5, 4, 3.2, 24), 1.2, 1.2)));
        g.Children.Add(Stroke(Ink,  S1, new RectangleGeometry(new Rect(23.8, 4, 3.2, 24), 1.2, 1.2)));
        // The dimension line runs between the inner edges of the two bars (x 8.2 and 23.8). The
        // triangles at 211–212 point outward to the bars.
        g.Children.Add(Stroke(Lime,2.0, Geo("M9.2,16 L22.8,16")));
        g.Children.Add(Fill(Lime,   Geo("M9.2,16 L14.2,12.6 L14.2,19.4 Z")));
        g.Children.Add(Fill(Lime,   Geo("M22.8,16 L17.8,12.6 L17.8,19.4 Z")));
        return g;
    }

    // 7) DUPLICATES — Zwei aufeinanderliegende Blaetter
    private static DrawingGroup CreateDuplicates()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(SoftDim, new RectangleGeometry(new Rect(4, 4, 15.5, 18), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(4, 4, 15.5, 18), R, R)));
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(12, 10, 15.5, 18), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(12, 10, 15.5, 18), R, R)));
        g.Children.Add(Stroke(Lime, 2.0, Geo("M14.5,13 L14.5,25")));
        return g;
    }

    // 8) SHEET RENUMBER — Blatt mit Eselsohr und Zahl
    private static DrawingGroup CreateSheetRenumber()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,    Geo("M6.5,4 L19,4 L25.5,10.5 L25.5,28 L6.5,28 Z")));
        g.Children.Add(Stroke(Ink,   S1, Geo("M6.5,4 L19,4 L25.5,10.5 L25.5,28 L6.5,28 Z")));
        // The dimmed triangle is the folded corner, placed over the sheet's cut edge.
        g.Children.Add(Fill(SoftDim, Geo("M19,4 L25.5,10.5 L19,10.5 Z")));
        // A thicker lime stroke forms the digit "1"; the line at 236 is its base.
        g.Children.Add(Stroke(Lime,  2.6, Geo("M13.5,16 L16.5,13.5 L16.5,25")));
        g.Children.Add(Stroke(Lime,  2.0, Geo("M13.2,25 L19.8,25")));
        return g;
    }

    // 9) WORKSETS — Schloss
    private static DrawingGroup CreateWorksets()
    {
        var g = CreateEmpty();
        // The shackle is stroked twice, wide and dimmed under a thin ink line, which gives a
        // two-tone outline.
        g.Children.Add(Stroke(SoftDim, 2.6, Geo("M10,14 L10,9.5 C10,5.5 22,5.5 22,9.5 L22,11")));
        g.Children.Add(Stroke(Ink,     S1,  Geo("M10,14 L10,9.5 C10,5.5 22,5.5 22,9.5 L22,11")));
        // A lime segment over the shackle's right leg.
        g.Children.Add(Stroke(Lime,    2.0, Geo("M22,8.5 L22,12.5")));
        g.Children.Add(Fill(Soft,   new RectangleGeometry(new Rect(7, 13.5, 18, 13.5), R, R)));
        g.Children.Add(Stroke(Ink,  S1, new RectangleGeometry(new Rect(7, 13.5, 18, 13.5), R, R)));
        g.Children.Add(Fill(Ink,    new EllipseGeometry(new Point(16, 20), 2.5, 2.5)));
        g.Children.Add(Fill(Ink,    new RectangleGeometry(new Rect(15.1, 21.5, 1.8, 3.5), 0.6, 0.6)));
        return g;
    }

    // 10) PDF / DWG — Datei mit Arrow-Out
    private static DrawingGroup CreatePdfDwg()
    {
        var g = CreateEmpty();
        // This icon uses a 1.2-unit outline rather than S1.
        g.Children.Add(Fill(Soft,  Geo("M5,4 L17.5,4 L24,10.5 L24,22 L5,22 Z")));
        g.Children.Add(Stroke(Ink, 1.2, Geo("M5,4 L17.5,4 L24,10.5 L24,22 L5,22 Z")));
        g.Children.Add(Fill(Lime,  Geo("M17.5,4 L24,10.5 L17.5,10.5 Z")));
        // A soft-filled badge at the same spot as AddBadge, with an arrow pointing up and right
        // drawn over it at 263.
        g.Children.Add(Fill(Soft,  new EllipseGeometry(new Point(25, 25), BadgeR, BadgeR)));
        g.Children.Add(Stroke(Ink, 1.2, new EllipseGeometry(new Point(25, 25), BadgeR, BadgeR)));
        g.Children.Add(Stroke(Lime,S1, Geo("M22.2,27.4 L27.4,22.2 M24.4,22.2 L27.4,22.2 L27.4,25.2")));
        return g;
    }

    // 11) RVT / NWC — Wuerfel/Modell
    private static DrawingGroup CreateRvtNwc()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(SoftDim, Geo("M16,5 L26,10.5 L16,16 L6,10.5 Z")));
        g.Children.Add(Fill(Soft,    Geo("M6,10.5 L16,16 L16,26.5 L6,21 Z")));
        g.Children.Add(Fill(Soft,    Geo("M16,16 L26,10.5 L26,21 L16,26.5 Z")));
        // One path draws the cube's outer hexagon and its three inner edges, so the faces filled
        // above all get outlined in a single stroke.
        g.Children.Add(Stroke(Ink,   S1, Geo("M16,5 L26,10.5 L26,21 L16,26.5 L6,21 L6,10.5 Z M16,5 L16,16 M6,10.5 L16,16 L26,10.5")));
        g.Children.Add(Stroke(Lime,  2.0, Geo("M16,5 L26,10.5 L26,21")));
        return g;
    }

    // 12) TASK CREATE — Klemmbrett mit Plus
    private static DrawingGroup CreateTaskCreate()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(5, 7, 18, 19), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(5, 7, 18, 19), R, R)));
        g.Children.Add(Fill(SoftDim, new RectangleGeometry(new Rect(10, 4.5, 8, 5), 1.2, 1.2)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(10, 4.5, 8, 5), 1.2, 1.2)));
        g.Children.Add(Stroke(SoftDim, S1, Geo("M8.5,13 L18,13 M8.5,17 L16,17")));
        // The lime badge is added before the ink plus sign so that the plus is painted over it.
        AddBadge(g);
        g.Children.Add(Stroke(Ink,   2.0, Geo("M25,21.8 L25,28.2 M21.8,25 L28.2,25")));
        return g;
    }

    // 13) TASK STATUS — Liste mit Haekchen
    private static DrawingGroup CreateTaskStatus()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(4.5, 5, 18.5, 22), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(4.5, 5, 18.5, 22), R, R)));
        g.Children.Add(Fill(Lime,    new EllipseGeometry(new Point(8.8, 10.5), 1.8, 1.8)));
        g.Children.Add(Fill(Lime,    new EllipseGeometry(new Point(8.8, 16), 1.8, 1.8)));
        g.Children.Add(Fill(Lime,    new EllipseGeometry(new Point(8.8, 21.5), 1.8, 1.8)));
        g.Children.Add(Stroke(SoftDim, S1, Geo("M12.5,10.5 L19.5,10.5 M12.5,16 L19.5,16 M12.5,21.5 L19.5,21.5")));
        // The check mark sits on top of the middle lime dot. The check at 305 goes over the badge
        // added at 304.
        g.Children.Add(Stroke(Ink,   S1, Geo("M7.4,16 L8.4,17.2 L10.2,14.8")));
        AddBadge(g);
        g.Children.Add(Stroke(Ink,   2.0, Geo("M22.4,25 L24.4,27.2 L27.8,22.6")));
        return g;
    }

    // 14) REVIT SETTINGS — Behaelter mit Deckel und Haekchen
    private static DrawingGroup CreateRevitSettings()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,    Geo("M9.5,11.5 L22.5,11.5 L21.2,27 L10.8,27 Z")));
        g.Children.Add(Stroke(Ink,   S1, Geo("M9.5,11.5 L22.5,11.5 L21.2,27 L10.8,27 Z")));
        g.Children.Add(Fill(SoftDim, new RectangleGeometry(new Rect(7.5, 8.2, 17, 3.4), 1.2, 1.2)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(7.5, 8.2, 17, 3.4), 1.2, 1.2)));
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(13.2, 5.2, 5.6, 3.4), 1.0, 1.0)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(13.2, 5.2, 5.6, 3.4), 1.0, 1.0)));
        g.Children.Add(Stroke(Lime,  2.0, Geo("M13.2,15.2 L13.2,23.5 M16,15.2 L16,23.5 M18.8,15.2 L18.8,23.5")));
        // Draws the same lime badge that AddBadge would, but inline, with the check mark after it.
        g.Children.Add(Fill(Lime,    new EllipseGeometry(new Point(25, 25), BadgeR, BadgeR)));
        g.Children.Add(Stroke(Ink,   2.0, Geo("M22.6,25.2 L24.4,27.0 L27.6,22.8")));
        return g;
    }

    // 15) ARCHKJ VISUAL - Zwei versetzte Rahmen mit Diagonale
    private static DrawingGroup CreateArKjVisual()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(5, 7, 14, 16), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(5, 7, 14, 16), R, R)));
        // Unlike CreateAlignViews, the dimmed frame is added second, so it covers part of the soft
        // frame.
        g.Children.Add(Fill(SoftDim, new RectangleGeometry(new Rect(13, 9, 14, 16), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(13, 9, 14, 16), R, R)));
        g.Children.Add(Stroke(Lime,  2.0, Geo("M10,12 L22,24")));
        return g;
    }

    // 16) ARCHKJ REPORT - Bericht
    private static DrawingGroup CreateArKjReport()
    {
        var g = CreateEmpty();
        g.Children.Add(Fill(Soft,    new RectangleGeometry(new Rect(6, 4, 20, 24), R, R)));
        g.Children.Add(Stroke(Ink,   S1, new RectangleGeometry(new Rect(6, 4, 20, 24), R, R)));
        // Three lime lines of decreasing length stand in for text rows.
        g.Children.Add(Stroke(Lime,  2.0, Geo("M10,12 L22,12 M10,17 L20,17 M10,22 L18,22")));
        return g;
    }

    // 17) MULTI CONNECT — Relation-Linien mit Connector-Containern
    private static DrawingGroup CreateMultiConnect()
    {
        var g = CreateEmpty();
        // Linkes Container (Wand o.ae.)
        g.Children.Add(Fill(Soft,   new RectangleGeometry(new Rect(4, 8, 10, 16), 1.5, 1.5)));
        g.Children.Add(Stroke(Ink,  S1, new RectangleGeometry(new Rect(4, 8, 10, 16), 1.5, 1.5)));
        // Rechtes Container (Decke)
        g.Children.Add(Fill(Soft,   new RectangleGeometry(new Rect(22, 4, 5, 24), 1.2, 1.2)));
        g.Children.Add(Stroke(Ink,  S1, new RectangleGeometry(new Rect(22, 4, 5, 24), 1.2, 1.2)));
        // Verbindungslinien
        g.Children.Add(Stroke(Lime, 2.0, Geo("M14,12 L22,12 M14,16 L22,16 M14,21 L22,21")));
        // Punkte links
        g.Children.Add(Fill(Lime, new EllipseGeometry(new Point(14, 12), S1, S1)));
        g.Children.Add(Fill(Lime, new EllipseGeometry(new Point(14, 16), S1, S1)));
        g.Children.Add(Fill(Lime, new EllipseGeometry(new Point(14, 21), S1, S1)));
        return g;
    }

    // 18) LINK VISIBILITY - Auge mit rotierter Verknuepfung
    private static DrawingGroup CreateLinkVisibility()
    {
        var g = CreateEmpty();
        // Auge (durchgehend)
        g.Children.Add(Stroke(Ink,  1.8, Geo("M5,12 C8,6 14,6 17,12 C14,18 8,18 5,12 Z")));
        g.Children.Add(Fill(Ink,   new EllipseGeometry(new Point(11, 12), 2.4, 2.4)));
        // Gedrehte Link-Chain
        var group = new DrawingGroup();
        // Rotates 40 degrees clockwise in WPF's y-down space around (21,21). That point is the
        // centre of both rounded bars: 14 + 14/2 = 21 and 17.5 + 7/2 = 21.
        group.Transform = new RotateTransform(40, 21, 21);
        group.Children.Add(Fill(Lime, new RectangleGeometry(new Rect(14, 17.5, 14, 7), 3.5, 3.5)));
        group.Children.Add(Stroke(Ink, S1, new RectangleGeometry(new Rect(14, 17.5, 14, 7), 3.5, 3.5)));
        group.Children.Add(Fill(Lime, new RectangleGeometry(new Rect(17.5, 14, 7, 14), 3.5, 3.5)));
        group.Children.Add(Stroke(Ink, S1, new RectangleGeometry(new Rect(17.5, 14, 7, 14), 3.5, 3.5)));
        g.Children.Add(group);
        return g;
    }

    // 19) OPENINGS — Wand mit Ausschnitt & Durchstoßung
    private static DrawingGroup CreateOpenings()
    {
        var g = CreateEmpty();
        // Wand-Querschnitt
        g.Children.Add(Fill(Soft,   new RectangleGeometry(new Rect(5, 8, 22, 16), 1.5, 1.5)));
        g.Children.Add(Stroke(Ink,  S1, new RectangleGeometry(new Rect(5, 8, 22, 16), 1.5, 1.5)));
        // Öffnung (Durchbruch)
        g.Children.Add(Fill(Lime,   new RectangleGeometry(new Rect(11, 12, 10, 8), 0.5, 0.5)));
        // Two lime strokes to the right of the wall, going up from (24,14) to (29,11) and then
        // down to (29,17).
        g.Children.Add(Stroke(Lime, S1, Geo("M24,14 L29,11 M29,11 L29,17")));
        return g;
    }

    // ─── Hilfsmethoden ───────────────────────────────────────────────

    private static void AddBadge(DrawingGroup g)
    {
        // Adds only the lime circle; callers paint their own symbol over it afterwards.
        g.Children.Add(Fill(Lime, new EllipseGeometry(new Point(BadgeX, BadgeY), BadgeR, BadgeR)));
    }

    /// <summary>
    /// The coordinates are fixed in the vector drawing space. The method must run before the group
    /// is frozen, which Load ensures.
    /// </summary>
    private static void AddUpdateBadge(DrawingGroup drawing)
    {
        drawing.Children.Add(Fill(Ink, new EllipseGeometry(new Point(25.5, 6.5), 5.5, 5.5)));
        drawing.Children.Add(Fill(UpdateOrange, new EllipseGeometry(new Point(25.5, 6.5), 4.0, 4.0)));
    }

    // ─── Pinsel & Geometrie ─────────────────────────────────────────
    private static GeometryDrawing Stroke(Brush brush, double thickness, Geometry geometry)
        => new(null, MakePen(brush, thickness), geometry);

    /// <summary>
    /// A fill with no pen, the counterpart to Stroke above.
    /// </summary>
    private static GeometryDrawing Fill(Brush brush, Geometry geometry)
        => new(brush, null, geometry);

    /// <summary>
    /// Geometry.Parse throws on invalid path text; inside Load, that ends in a null result.
    /// </summary>
    private static Geometry Geo(string data) => Geometry.Parse(data);

    private static Brush FrozenBrush(string color)
    {
        // Parses a "#RRGGBB" string into a colour. Freezing makes the brush read-only so that
        // every drawing can share it.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        b.Freeze();
        return b;
    }

    private static Pen MakePen(Brush brush, double thickness)
    {
        // Round caps and joins give every stroke soft ends and corners. The pen is frozen so the
        // frozen drawings can hold it.
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap   = PenLineCap.Round,
            LineJoin     = PenLineJoin.Round
        };
        pen.Freeze();
        return pen;
    }
}
