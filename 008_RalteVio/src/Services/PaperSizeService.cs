using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// The paper of a sheet: the size of its title block (the largest one when there are several),
    /// matched to an ISO A format and an orientation. A sheet with no title block prints on A3
    /// landscape, as views do; a size that matches no format keeps its own size.
    /// </summary>
    public sealed class PaperSizeService
    {
        /// <summary>How far a measured side may stand from the format's side (line weights, rounding).</summary>
        private const double ToleranceMm = 5;

        /// <summary>Short × long side of the ISO A formats, in millimetres.</summary>
        private static readonly (string Name, double ShortMm, double LongMm)[] IsoFormats =
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297)
        };

        /// <summary>The paper found for one title block size, reused for title blocks of the same type and size.</summary>
        public sealed class FastPaper
        {
            public double WidthMm { get; set; }
            public double HeightMm { get; set; }
            public string Format { get; set; }
            public string Orientation { get; set; }
            public string Status { get; set; }
        }

        /// <summary>Reads the sheet's own title blocks when none are given.</summary>
        public void Apply(Document document, ViewSheet sheet, ExportItem item, IList<Element>? titleBlocks)
        {
            titleBlocks ??= new FilteredElementCollector(document, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements();
            ApplyFast(document, sheet, item, titleBlocks, null);
        }

        /// <summary>
        /// The title blocks are the sheet's, already collected (null: none); the cache, keyed by
        /// title block type, spares matching again a size already matched.
        /// </summary>
        public void ApplyFast(Document document, ViewSheet sheet, ExportItem item, IList<Element>? titleBlocks, Dictionary<ElementId, FastPaper>? cache)
        {
            var measured = (titleBlocks ?? Array.Empty<Element>())
                .Select(block => (Block: block, Box: block.get_BoundingBox(sheet) ?? block.get_BoundingBox(null)))
                .Where(x => x.Box != null)
                .Select(x => (x.Block, W: RevitUnitService.ToMillimeters(x.Box.Max.X - x.Box.Min.X), H: RevitUnitService.ToMillimeters(x.Box.Max.Y - x.Box.Min.Y)))
                .OrderByDescending(x => Math.Abs(x.W * x.H))
                .FirstOrDefault();
            FastPaper paper;
            if (measured.Block == null)
            {
                paper = Match(420, 297);
                paper.Status = "Нет основной надписи: A3";
            }
            else
            {
                var w = Math.Abs(measured.W);
                var h = Math.Abs(measured.H);
                var key = measured.Block.GetTypeId();
                if (cache == null || !cache.TryGetValue(key, out paper) || Math.Abs(paper.WidthMm - w) > 0.5 || Math.Abs(paper.HeightMm - h) > 0.5)
                {
                    paper = Match(w, h);
                    if (cache != null) cache[key] = paper;
                }
            }
            item.SetDetectedPaper(paper.Format, paper.Orientation, paper.Status, paper.WidthMm, paper.HeightMm);
        }

        /// <summary>The format's width and height, the long side across for landscape; false for an unknown format.</summary>
        public static bool TryGetIsoSize(string format, bool landscape, out double widthMm, out double heightMm)
        {
            var iso = IsoFormats.FirstOrDefault(f => string.Equals(f.Name, format?.Trim(), StringComparison.OrdinalIgnoreCase));
            widthMm = landscape ? iso.LongMm : iso.ShortMm;
            heightMm = landscape ? iso.ShortMm : iso.LongMm;
            return iso.Name != null;
        }

        /// <summary>Width equal to height counts as landscape.</summary>
        private static FastPaper Match(double widthMm, double heightMm)
        {
            var shortSide = Math.Min(widthMm, heightMm);
            var longSide = Math.Max(widthMm, heightMm);
            var iso = IsoFormats.FirstOrDefault(f => Math.Abs(f.ShortMm - shortSide) <= ToleranceMm && Math.Abs(f.LongMm - longSide) <= ToleranceMm);
            return new FastPaper
            {
                WidthMm = widthMm,
                HeightMm = heightMm,
                Format = iso.Name ?? Math.Round(widthMm) + "x" + Math.Round(heightMm),
                Orientation = widthMm >= heightMm ? "Альбомная" : "Книжная",
                Status = iso.Name != null ? "Ок" : "Нестандартный формат"
            };
        }
    }
}
