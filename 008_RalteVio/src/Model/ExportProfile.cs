namespace RalteVio.Model
{
    /// <summary>
    /// One PDF/DWG export: the formats, the target folder and DWG setup the main window sets, and
    /// the options of Revit's PDF export that PdfExportSettingsWindow edits. The strings are the
    /// values the settings window lists; the defaults are its fallbacks and Revit's own defaults.
    /// </summary>
    public sealed class ExportProfile
    {
        public bool ExportPdf { get; set; } = true;
        public bool ExportDwg { get; set; }
        public string OutputFolder { get; set; } = string.Empty;
        public string? DwgSetupName { get; set; }

        public string PdfZoomType { get; set; } = "100%";
        public int PdfZoomPercentage { get; set; } = 100;
        public string PdfPlacement { get; set; } = "По центру";
        public double PdfOffsetXMillimeters { get; set; }
        public double PdfOffsetYMillimeters { get; set; }
        public string PdfOrientation { get; set; } = "Автоматически";
        public string PdfColorDepth { get; set; } = "Цвет";
        public string PdfExportQuality { get; set; } = "300 DPI";
        public string RasterQuality { get; set; } = "Высокое";
        public bool RasterPdf { get; set; }
        public bool HideReferencePlanes { get; set; } = true;
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; } = true;
        public bool MaskCoincidentLines { get; set; } = true;
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool ViewLinksInBlue { get; set; }
    }
}
