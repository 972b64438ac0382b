/*
 * Keeps sheet entries, print-set names and DWG setup names for one Revit document in static
 * fields, so the PDF window can skip rebuilding them when it opens again. Each Store call first
 * binds the cache to its document through TouchDocument, and that clears everything when the
 * document instance changes. A TryGet call succeeds only for the same document instance, with an
 * unchanged path key and a live sheet count equal to the one recorded. Sheets are kept as
 * CachedSheet snapshots and turned into new ExportItem objects and new lists on each read.
 * Invalidate empties all state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Быстрый список листов и наборов печати между открытиями PDF-окна.
    /// </summary>
    internal static class PdfExportListCache
    {
        /// <summary>
        /// The document the lists belong to, compared by reference rather than by path.
        /// </summary>
        private static Document? _document;
        /// <summary>
        /// Path, or title for an unsaved document, taken at bind time. After a rename or save-as it
        /// no longer matches, and reads miss.
        /// </summary>
        private static string? _pathKey;
        /// <summary>
        /// Sheet count recorded at bind or store time, or -1 when nothing is bound. When a sheet is
        /// added or deleted, the live count differs and every TryGet misses.
        /// </summary>
        private static int _sheetCount = -1;
        /// <summary>
        /// Null means "not cached yet", which differs from a cached empty list.
        /// </summary>
        private static List<CachedSheet>? _sheets;
        private static List<string>? _printSetNames;
        private static List<string>? _dwgSetupNames;

        /// <summary>
        /// On a miss, items is null and the caller is expected to rebuild the list and call
        /// StoreSheets.
        /// </summary>
        public static bool TryGetSheets(Document? document, out List<ExportItem> items)
        {
            items = null!;
            if (!IsValid(document) || _sheets == null)
            {
                return false;
            }

            // Every read rebuilds the items through ToItem, so the detection flag and status come
            // back reset (see ToItem).
            items = _sheets.Select(ToItem).ToList();
            return true;
        }

        public static void StoreSheets(Document? document, IEnumerable<ExportItem>? items)
        {
            if (document == null)
            {
                return;
            }

            // Lists stored for another document are dropped with it.
            TouchDocument(document);
            // The count is taken again after TouchDocument, because TouchDocument only sets it
            // while it is -1. This ties the count to the sheet list now stored, even if names were
            // stored earlier for the same document.
            _sheetCount = CountSheets(document);
            // Null input stores an empty list, which later reads as a hit. Null entries and
            // non-sheet kinds are dropped.
            _sheets = (items ?? Enumerable.Empty<ExportItem>())
                .Where(x => x != null && x.Kind == ExportItemKind.Sheet)
                .Select(FromItem)
                .ToList();
        }

        /// <summary>
        /// Replaces the first cached copy whose Id equals item.Id. It does nothing when no sheet
        /// list is cached or the id is absent, and it checks neither the document nor the sheet
        /// count.
        /// </summary>
        public static void UpdateSheet(ExportItem item)
        {
            if (item == null || item.Kind != ExportItemKind.Sheet || _sheets == null)
            {
                return;
            }

            for (var i = 0; i < _sheets.Count; i++)
            {
                if (_sheets[i].Id == item.Id)
                {
                    _sheets[i] = FromItem(item);
                    return;
                }
            }
        }

        public static bool TryGetPrintSetNames(Document? document, out List<string> names)
        {
            names = null!;
            if (!IsValid(document) || _printSetNames == null)
            {
                return false;
            }

            // A copy is returned, so the caller's edits never reach the cache.
            names = new List<string>(_printSetNames);
            return true;
        }

        public static void StorePrintSetNames(Document? document, IEnumerable<string>? names)
        {
            if (document == null)
            {
                return;
            }

            // Rebinds the cache to this document without resetting the sheet list or the stored
            // count; another document's lists are dropped.
            TouchDocument(document);
            // Null names are stored as an empty list, so later reads hit with no names.
            _printSetNames = names?.ToList() ?? new List<string>();
        }

        public static bool TryGetDwgSetupNames(Document? document, out List<string> names)
        {
            names = null!;
            if (!IsValid(document) || _dwgSetupNames == null)
            {
                return false;
            }

            names = new List<string>(_dwgSetupNames);
            return true;
        }

        public static void StoreDwgSetupNames(Document? document, IEnumerable<string>? names)
        {
            if (document == null)
            {
                return;
            }

            TouchDocument(document);
            // Same binding rules as StorePrintSetNames.
            _dwgSetupNames = names?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// Full reset. TouchDocument also calls it when a different document instance arrives.
        /// </summary>
        public static void Invalidate()
        {
            _document = null;
            _pathKey = null;
            _sheetCount = -1;
            _sheets = null;
            _printSetNames = null;
            _dwgSetupNames = null;
        }

        /// <summary>
        /// Runs three checks in order: the same instance, the same path key compared ordinally, and
        /// the same sheet count. The count check runs a collector on every call. Example: lists
        /// stored with 12 sheets, the user adds one, 13 ≠ 12, so sheets, print sets and DWG setups
        /// all miss.
        /// </summary>
        private static bool IsValid(Document? document)
        {
            if (document == null || _document == null || !ReferenceEquals(_document, document))
            {
                return false;
            }

            if (!string.Equals(_pathKey, PathKey(document), StringComparison.Ordinal))
            {
                return false;
            }

            return _sheetCount == CountSheets(document);
        }

        private static void TouchDocument(Document document)
        {
            // Switching to another document instance wipes the previous document's lists before
            // rebinding.
            if (!ReferenceEquals(_document, document)) Invalidate();
            _document = document;
            // The path key is refreshed on each store, so storing after a rename makes reads hit
            // again.
            _pathKey = PathKey(document);
            // The count is only captured while unset, so storing print-set or DWG names does not
            // overwrite the count the sheet list was checked against.
            if (_sheetCount < 0)
            {
                _sheetCount = CountSheets(document);
            }
        }

        /// <summary>
        /// Saved documents are keyed by full path, unsaved ones by title, and an empty string if
        /// the title is null.
        /// </summary>
        private static string PathKey(Document document)
        {
            if (!string.IsNullOrWhiteSpace(document.PathName))
            {
                return document.PathName;
            }

            return document.Title ?? string.Empty;
        }

        private static int CountSheets(Document document)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .GetElementCount();
        }

        private static CachedSheet FromItem(ExportItem item)
        {
            return new CachedSheet
            {
                Id = item.Id,
                Number = item.Number,
                Name = item.Name,
                PaperFormat = item.PaperFormat,
                SourcePaperFormat = item.SourcePaperFormat,
                Orientation = item.Orientation,
                Status = item.Status,
                SourceWidthMm = item.SourceWidthMm,
                SourceHeightMm = item.SourceHeightMm,
                PaperDetected = item.PaperDetected
            };
        }

        /// <summary>
        /// The rebuilt item always gets blank Section and Revision and CanBePrinted set to true.
        /// </summary>
        private static ExportItem ToItem(CachedSheet cached)
        {
            var item = new ExportItem
            {
                Id = cached.Id,
                Kind = ExportItemKind.Sheet,
                Number = cached.Number,
                Name = cached.Name,
                Section = string.Empty,
                Revision = string.Empty,
                CanBePrinted = true,
                PaperDetected = false,
                Status = "—"
            };

            // Paper data is reapplied only when detection was recorded and both sides exceed 20
            // mm. Otherwise only the format names are copied.
            if (cached.PaperDetected && cached.SourceWidthMm > 20 && cached.SourceHeightMm > 20)
            {
                // Width ≥ height gives "Альбомная", otherwise "Книжная", so a square sheet counts
                // as landscape.
                var orient = cached.SourceWidthMm >= cached.SourceHeightMm ? "Альбомная" : "Книжная";
                // The stored label is kept only if it is one of the two known labels and agrees
                // with the dimensions. Example: 420×297 stored as "Книжная" gives landscapeSource
                // true, the label does not match, so "Альбомная" is kept.
                if (!string.IsNullOrWhiteSpace(cached.Orientation)
                    && (string.Equals(cached.Orientation, "Книжная", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cached.Orientation, "Альбомная", StringComparison.OrdinalIgnoreCase)))
                {
                    var landscapeSource = cached.SourceWidthMm >= cached.SourceHeightMm;
                    if (landscapeSource == string.Equals(cached.Orientation, "Альбомная", StringComparison.OrdinalIgnoreCase))
                    {
                        orient = cached.Orientation;
                    }
                }

                // The format falls back to the source format and then "A3". A blank or "—" status
                // becomes "Ок".
                item.SetDetectedPaper(
                    cached.PaperFormat ?? cached.SourcePaperFormat ?? "A3",
                    orient,
                    string.IsNullOrWhiteSpace(cached.Status) || cached.Status == "—" ? "Ок" : cached.Status,
                    cached.SourceWidthMm,
                    cached.SourceHeightMm);
                // Whatever SetDetectedPaper left in the flag and status is overwritten, so the
                // item shows the paper data but reads as not detected with status "—".
                item.PaperDetected = false;
                item.Status = "—";
            }
            else
            {
                // ExportItem's own defaults stay wherever the cached names are null.
                item.SourcePaperFormat = cached.SourcePaperFormat ?? item.SourcePaperFormat;
                item.PaperFormat = cached.PaperFormat ?? item.PaperFormat;
            }

            return item;
        }

        /// <summary>
        /// Snapshot of the ExportItem fields kept between window openings, rebuilt into items by
        /// ToItem.
        /// </summary>
        internal sealed class CachedSheet
        {
            public ElementId Id { get; set; } = null!;

            public string Number { get; set; } = null!;

            public string Name { get; set; } = null!;

            public string PaperFormat { get; set; } = null!;

            public string SourcePaperFormat { get; set; } = null!;

            public string Orientation { get; set; } = null!;

            public string Status { get; set; } = null!;

            public double SourceWidthMm { get; set; }

            public double SourceHeightMm { get; set; }

            public bool PaperDetected { get; set; }
        }
    }
}
