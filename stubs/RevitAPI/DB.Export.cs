// Stand-in for the Revit API (Autodesk.Revit.DB) parts of PDF and DWG export: print sets (view sheet sets), DWG export setups, PDF export options and Document.Export to PDF and DWG, which write one plain text file under the name asked for (no renderer), and the collector's count.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ViewSet : IEnumerable
    {
        private readonly List<View> _views = new List<View>();
        public bool Insert(View view) { if (_views.Contains(view)) return false; _views.Add(view); return true; }
        public IEnumerator GetEnumerator() => _views.GetEnumerator();
    }

    /// <summary>A print set: the sheets and views it names.</summary>
    public class ViewSheetSet : Element
    {
        public ViewSet Views { get; set; } = new ViewSet();
    }

    /// <summary>A DWG export setup of the document, by its name.</summary>
    public class ExportDWGSettings : Element { }

    public class BaseExportOptions
    {
        /// <summary>The names of the document's DWG export setups.</summary>
        public static IList<string> GetPredefinedSetupNames(Document document) =>
            document.Elements.OfType<ExportDWGSettings>().Select(s => s.Name).ToList();
    }

    public class DWGExportOptions : BaseExportOptions
    {
        /// <summary>The setup's options; null when the document has no setup of that name.</summary>
        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName) =>
            document.Elements.OfType<ExportDWGSettings>().Any(s => s.Name == setupName) ? new DWGExportOptions() : null;
    }

    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4 }
    public enum PageOrientationType { Landscape, Portrait, Auto }
    public enum PaperPlacementType { Center, LowerLeft }
    public enum ZoomType { FitToPage, Zoom }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PDFExportQualityType { DPI72, DPI144, DPI300, DPI600, DPI1200, DPI2400, DPI3600, DPI4000 }
    public enum RasterQualityType { Low, Medium, High, Presentation }

    public class PDFExportOptions
    {
        public string FileName { get; set; } = "";
        public bool Combine { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public PageOrientationType PaperOrientation { get; set; } = PageOrientationType.Auto;
        public PaperPlacementType PaperPlacement { get; set; }
        public double OriginOffsetX { get; set; }
        public double OriginOffsetY { get; set; }
        public ZoomType ZoomType { get; set; } = ZoomType.Zoom;
        public int ZoomPercentage { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool AlwaysUseRaster { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool ViewLinksInBlue { get; set; }
    }

    public sealed partial class Document
    {
        /// <summary>
        /// Stand-in: the views combined into FileName + ".pdf" in the folder, a text file naming the paper
        /// and each view. As in Revit, every view must exist and be printable; only a combined file is made.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            if (!options.Combine)
                throw new Exceptions.ArgumentException("Стенд выгружает PDF только одним файлом (Combine).");
            var views = ExportedViews(viewIds);
            var unprintable = views.FirstOrDefault(v => !v.CanBePrinted);
            if (unprintable != null)
                throw new Exceptions.ArgumentException("Вид нельзя напечатать: " + unprintable.Name);
            File.WriteAllLines(Path.Combine(folder, options.FileName + ".pdf"),
                new[] { "PDF " + options.PaperFormat + " " + options.PaperOrientation }.Concat(views.Select(Describe)));
            return true;
        }

        /// <summary>Stand-in: the views written to name + ".dwg" in the folder, a text file naming each view.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (options == null)
                throw new Exceptions.ArgumentException("Нет настроек экспорта DWG.");
            File.WriteAllLines(Path.Combine(folder, name + ".dwg"), new[] { "DWG" }.Concat(ExportedViews(views).Select(Describe)));
            return true;
        }

        private List<View> ExportedViews(ICollection<ElementId> ids)
        {
            var views = (ids ?? new List<ElementId>()).Select(id => GetElement(id) as View).ToList();
            if (views.Count == 0 || views.Any(v => v == null || v.IsTemplate))
                throw new Exceptions.ArgumentException("Нет видов для выгрузки.");
            return views;
        }

        private static string Describe(View view) =>
            view.ViewType + ": " + (view is ViewSheet sheet ? sheet.SheetNumber + " - " : "") + view.Name;
    }

    public partial class FilteredElementCollector
    {
        public int GetElementCount() => _items.Count();
    }
}
