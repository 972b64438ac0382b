/*
 * Checks the profile, then exports each item on its own to PDF and/or DWG, into the output folder
 * or into a sub-folder named after the item's section. Before the loop it drops null items, fills
 * in missing paper sizes and looks up the DWG setup. Every export goes through Run, which records
 * a written path or a failure line in one shared PdfDwgExportResult, so a failed item does not
 * stop the rest. PdfOptions turns the profile's Russian option labels into Revit's PDF settings.
 * Report sums the result up as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Exports the chosen sheets, views and schedules to PDF and DWG through Revit's Document.Export:
    /// one file per item, named by its number and name, in a sub-folder per section. An item that
    /// fails is reported and the rest go on.
    /// </summary>
    public sealed class PdfDwgExportService
    {
        /// <summary>
        /// Reads the names from the model only once per document and serves them from
        /// PdfExportListCache after that; they are sorted ignoring case in the current culture.
        /// </summary>
        public List<string> GetDwgSetupNames(Document document)
        {
            if (PdfExportListCache.TryGetDwgSetupNames(document, out var cached))
            {
                return cached;
            }
            var names = BaseExportOptions.GetPredefinedSetupNames(document).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
            PdfExportListCache.StoreDwgSetupNames(document, names);
            return names;
        }

        public PdfDwgExportResult Export(Document document, IEnumerable<ExportItem> items, ExportProfile profile)
        {
            if (!profile.ExportPdf && !profile.ExportDwg)
            {
                throw new InvalidOperationException("Выберите формат: PDF, DWG или оба.");
            }
            if (string.IsNullOrWhiteSpace(profile.OutputFolder))
            {
                throw new InvalidOperationException("Укажите папку для выгрузки.");
            }
            // Looks up the DWG setup once, before any item is exported, so a setup name missing
            // from the model stops the whole export with an error instead of failing every item; a
            // null name is looked up as an empty string.
            var dwgOptions = profile.ExportDwg
                ? DWGExportOptions.GetPredefinedOptions(document, profile.DwgSetupName ?? string.Empty)
                    ?? throw new InvalidOperationException("В модели нет настройки экспорта DWG «" + profile.DwgSetupName + "».")
                : null;

            // A null sequence gives an empty list, and then Report shows zero files.
            var list = (items ?? Enumerable.Empty<ExportItem>()).Where(x => x != null).ToList();
            // Items added from a print set or the selection have no paper yet.
            new RevitExportSelectionService().DetectPaperSizes(document, list);
            var result = new PdfDwgExportResult { Folder = profile.OutputFolder };
            foreach (var item in list)
            {
                var name = FileName(item);
                // Example: section " Раздел/1 " is trimmed and its invalid '/' replaced, giving
                // sub-folder "Раздел_1"; a blank section writes straight into the output folder.
                var folder = string.IsNullOrWhiteSpace(item.Section) ? profile.OutputFolder : Path.Combine(profile.OutputFolder, SafeName(item.Section.Trim()));
                // Each export gets a single id, so each item yields one file per format.
                var ids = new List<ElementId> { item.Id };
                if (profile.ExportPdf)
                {
                    // The PDF's file name travels inside the options (FileName), while the DWG
                    // export takes the name as an argument.
                    Run(result, folder, name, "PDF", () => document.Export(folder, ids, PdfOptions(profile, item, name)));
                }
                if (profile.ExportDwg)
                {
                    Run(result, folder, name, "DWG", () => document.Export(folder, name, ids, dwgOptions));
                }
            }
            return result;
        }

        /// <summary>
        /// Catches any exception from creating the folder or exporting and records it as a failure
        /// line, so Export's loop goes on to the next item and format; a false return from Revit is
        /// also recorded as a failure.
        /// </summary>
        private static void Run(PdfDwgExportResult result, string folder, string name, string format, Func<bool> export)
        {
            try
            {
                Directory.CreateDirectory(folder);
                if (export())
                {
                    // The path is composed from folder, name and the lowercase format (for example
                    // "A-101 - План.pdf") and is not checked on disk; Report counts formats by
                    // these extensions.
                    result.Written.Add(Path.Combine(folder, name + "." + format.ToLowerInvariant()));
                }
                else
                {
                    result.Failed.Add(name + " (" + format + "): Revit не выгрузил файл");
                }
            }
            catch (Exception ex)
            {
                result.Failed.Add(name + " (" + format + "): " + ex.Message);
            }
        }

        /// <summary>"Number - Name"; a view or schedule has no number and keeps its name alone.</summary>
        internal static string FileName(ExportItem item)
        {
            // Example: Number " A-101 " and Name "План" give "A-101 - План"; a blank Number leaves
            // the name alone; if both are blank, the element id's text is used.
            var name = string.IsNullOrWhiteSpace(item.Number) ? item.Name : item.Number.Trim() + " - " + item.Name;
            return SafeName(string.IsNullOrWhiteSpace(name) ? item.Id.ToString() : name.Trim());
        }

        /// <summary>
        /// Replaces each character from Path.GetInvalidFileNameChars with '_', so the length stays
        /// the same.
        /// </summary>
        internal static string SafeName(string name) =>
            string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        /// <summary>
        /// The profile's options; the paper is the item's (an ISO A format, else the sheet's own size),
        /// its orientation the item's unless the profile sets one.
        /// </summary>
        private static PDFExportOptions PdfOptions(ExportProfile profile, ExportItem item, string name)
        {
            // "Автоматически" takes the orientation detected for the item; any other profile value
            // is used as it stands.
            var orientation = profile.PdfOrientation == "Автоматически" ? item.Orientation : profile.PdfOrientation;
            // Keeps only the digits of the quality label, so "600 DPI" becomes "600" and parses as
            // DPI600; a label with no matching enum value falls back to DPI300.
            var dpi = new string((profile.PdfExportQuality ?? string.Empty).Where(char.IsDigit).ToArray());
            // An item's "A3" parses as ISO_A3, while a nonstandard size such as "500x700" matches
            // no enum value and gives Default; orientation labels other than the two known ones
            // give Auto, and ZoomPercentage is 100 unless the zoom type is "Заданный масштаб".
            return new PDFExportOptions
            {
                FileName = name,
                Combine = true,
                PaperFormat = Enum.TryParse<ExportPaperFormat>("ISO_" + item.PaperFormat, out var paper) ? paper : ExportPaperFormat.Default,
                PaperOrientation = orientation == "Альбомная" ? PageOrientationType.Landscape : orientation == "Книжная" ? PageOrientationType.Portrait : PageOrientationType.Auto,
                PaperPlacement = profile.PdfPlacement == "Смещение от угла" ? PaperPlacementType.LowerLeft : PaperPlacementType.Center,
                OriginOffsetX = RevitUnitService.FromMillimeters(profile.PdfOffsetXMillimeters),
                OriginOffsetY = RevitUnitService.FromMillimeters(profile.PdfOffsetYMillimeters),
                ZoomType = profile.PdfZoomType == "Вписать" ? ZoomType.FitToPage : ZoomType.Zoom,
                ZoomPercentage = profile.PdfZoomType == "Заданный масштаб" ? profile.PdfZoomPercentage : 100,
                ColorDepth = profile.PdfColorDepth == "Оттенки серого" ? ColorDepthType.GrayScale : profile.PdfColorDepth == "Чёрные линии" ? ColorDepthType.BlackLine : ColorDepthType.Color,
                ExportQuality = Enum.TryParse<PDFExportQualityType>("DPI" + dpi, out var quality) ? quality : PDFExportQualityType.DPI300,
                RasterQuality = profile.RasterQuality switch
                {
                    "Низкое" => RasterQualityType.Low,
                    "Среднее" => RasterQualityType.Medium,
                    "Презентация" => RasterQualityType.Presentation,
                    _ => RasterQualityType.High
                },
                AlwaysUseRaster = profile.RasterPdf,
                HideReferencePlane = profile.HideReferencePlanes,
                HideCropBoundaries = profile.HideCropBoundaries,
                HideScopeBoxes = profile.HideScopeBoxes,
                HideUnreferencedViewTags = profile.HideUnreferencedViewTags,
                MaskCoincidentLines = profile.MaskCoincidentLines,
                ReplaceHalftoneWithThinLines = profile.ReplaceHalftoneWithThinLines,
                ViewLinksInBlue = profile.ViewLinksInBlue
            };
        }
    }

    /// <summary>The files written and, one line each, the items and formats that failed with the reason.</summary>
    public sealed class PdfDwgExportResult
    {
        /// <summary>
        /// Report lists at most this many failure lines; the others are only counted in one closing
        /// line.
        /// </summary>
        private const int MaxListedFailures = 15;

        public string Folder { get; set; } = string.Empty;
        public List<string> Written { get; } = new List<string>();
        public List<string> Failed { get; } = new List<string>();

        public string Report()
        {
            // The PDF and DWG counts come from the extensions of the written paths.
            var lines = new List<string>
            {
                "Выгружено файлов: " + Written.Count + " (PDF: " + Written.Count(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    + ", DWG: " + Written.Count(p => p.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) + ").",
                "Папка: " + Folder
            };
            if (Failed.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add("Не выгружено: " + Failed.Count);
                lines.AddRange(Failed.Take(MaxListedFailures).Select(x => "• " + x));
                // Example: 20 failures list the first 15, then "…и ещё 5".
                if (Failed.Count > MaxListedFailures) lines.Add("…и ещё " + (Failed.Count - MaxListedFailures));
            }
            return string.Join("\n", lines);
        }
    }
}
