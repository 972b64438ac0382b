using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// One row of the PDF/DWG export list: a sheet, view or schedule with its section, revision and
    /// the paper it prints on. SourceWidthMm/SourceHeightMm and SourcePaperFormat are the size read
    /// from the sheet; PaperFormat and Orientation are the paper the export uses.
    /// </summary>
    public sealed class ExportItem
    {
        public ElementId Id { get; set; }
        public ExportItemKind Kind { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Section { get; set; }
        public string Revision { get; set; }
        public string Status { get; set; }
        public bool CanBePrinted { get; set; }
        public bool IsSelected { get; set; } = true;
        public bool PaperDetected { get; set; }
        public string? PaperFormat { get; set; }
        public string? SourcePaperFormat { get; set; }
        public string? Orientation { get; set; }
        public double SourceWidthMm { get; set; }
        public double SourceHeightMm { get; set; }

        /// <summary>The paper found for the item: both formats, its orientation and size, and the status shown.</summary>
        public void SetDetectedPaper(string format, string orientation, string status, double widthMm, double heightMm)
        {
            PaperFormat = format;
            SourcePaperFormat = format;
            Orientation = orientation;
            Status = status;
            SourceWidthMm = widthMm;
            SourceHeightMm = heightMm;
            PaperDetected = true;
        }
    }
}
