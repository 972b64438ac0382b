/*
 * Builds the list of Revit sheets, views and schedules offered for export, and fills in their
 * paper size, section and revision. CollectSheets shares one title-block map and one paper cache
 * across all sheets and keeps the sorted list in PdfExportListCache. CollectViewsAndSchedules
 * gives views and schedules a fixed A3 paper. CreateMissingItems adds items for ids such as those
 * from GetPrintSetIds or GetSelectedIds. EnsureExportMetadata, ApplySections and the
 * DetectPaperSize methods enrich items after they are listed. Parameter values are looked up on
 * the element first and then on its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteVio.Model;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalteVio.Services
{
    public sealed class RevitExportSelectionService
    {
        /// <summary>
        /// Fallback section parameter names. ReadSection tries them in this order when no parameter
        /// is chosen, and GetParameterNames always includes them.
        /// </summary>
        private static readonly string[] DefaultSectionParameters = { "ADSK_Шифр комплекта", "Раздел проекта", "Раздел" };

        /// <summary>
        /// Gives the same result as CollectSheets, including its use of the cache.
        /// </summary>
        public List<ExportItem> Collect(Document document, string sectionParameter)
        {
            return CollectSheets(document, sectionParameter);
        }

        public List<ExportItem> CollectSheets(Document document, string sectionParameter)
        {
            List<ExportItem> cachedSheets;
            // While the cache holds a list for this document, that list is returned and the model
            // is not read again.
            if (PdfExportListCache.TryGetSheets(document, out cachedSheets))
            {
                return cachedSheets;
            }

            // Built once, so each sheet's title blocks are found by a dictionary lookup rather
            // than a collector per sheet.
            var titleBlockMap = BuildTitleBlockMap(document);
            // Shared by all sheets and handed to ApplyFast on every call.
            var paperCache = new Dictionary<ElementId, PaperSizeService.FastPaper>();
            var paperService = new PaperSizeService();
            var result = new List<ExportItem>();
            foreach (ViewSheet sheet in new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                var item = CreateSheetItem(document, sheet, sectionParameter, false);
                List<Element> titleBlocks;
                // A sheet with no title block leaves titleBlocks null, and that null is passed on
                // to ApplyFast.
                titleBlockMap.TryGetValue(sheet.Id, out titleBlocks);
                paperService.ApplyFast(document, sheet, item, titleBlocks, paperCache);
                result.Add(item);
            }
            // Ordering is textual in the current culture and ignores case, so sheet numbers "10"
            // and "2" sort as "10" before "2". Ties on number fall back to name.
            result = result.OrderBy(x => x.Number, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Stored after sorting, so a cache hit returns the same sorted order.
            PdfExportListCache.StoreSheets(document, result);
            return result;
        }

        public List<ExportItem> CollectViewsAndSchedules(Document document, string sectionParameter)
        {
            var result = new List<ExportItem>();
            foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
            {
                // Templates, sheets (which CollectSheets lists) and views that cannot be printed
                // are left out.
                if (view.IsTemplate || view is ViewSheet || !view.CanBePrinted)
                {
                    continue;
                }
                result.Add(CreateViewOrScheduleItem(document, view, sectionParameter));
            }
            // Grouped by item kind in enum order, then by name ignoring case. Views carry no
            // number to sort by.
            return result.OrderBy(x => x.Kind).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds items for ids not yet listed. Null or invalid ids, ids already in existingIds,
        /// non-views and templates are skipped. Each added id is written back into existingIds, so
        /// the caller's set changes and a repeated id yields one item. With existingIds null,
        /// nothing is filtered and duplicates give duplicate items.
        /// </summary>
        public List<ExportItem> CreateMissingItems(Document document, IEnumerable<ElementId> ids, string sectionParameter, HashSet<ElementId> existingIds)
        {
            var result = new List<ExportItem>();
            if (ids == null)
            {
                return result;
            }
            foreach (ElementId id in ids)
            {
                if (id == null || id == ElementId.InvalidElementId || (existingIds != null && existingIds.Contains(id)))
                {
                    continue;
                }
                var view = document.GetElement(id) as View;
                if (view == null || view.IsTemplate)
                {
                    continue;
                }

                var sheet = view as ViewSheet;
                // Sheets are taken without the CanBePrinted check that views must pass, and
                // without paper detection.
                if (sheet != null)
                {
                    var sheetItem = CreateSheetItem(document, sheet, sectionParameter, false);
                    result.Add(sheetItem);
                    if (existingIds != null) existingIds.Add(id);
                    continue;
                }

                if (!view.CanBePrinted)
                {
                    continue;
                }
                var item = CreateViewOrScheduleItem(document, view, sectionParameter);
                result.Add(item);
                if (existingIds != null) existingIds.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Fills paper data for one item unless it is already detected. Views and schedules get the
        /// default A3. Sheets go through the full PaperSizeService.Apply, and the result is pushed
        /// to PdfExportListCache so a later cached sheet list shows it.
        /// </summary>
        public void DetectPaperSize(Document document, ExportItem item, Dictionary<ElementId, List<Element>> titleBlocksBySheet = null)
        {
            if (item == null || item.PaperDetected)
            {
                return;
            }
            if (item.Kind != ExportItemKind.Sheet)
            {
                ApplyDefaultViewPaper(item);
                return;
            }
            var sheet = document.GetElement(item.Id) as ViewSheet;
            // A missing sheet gets an error status and stays undetected, so a later call tries it
            // again.
            if (sheet == null)
            {
                item.Status = "Ошибка: лист не найден";
                item.PaperDetected = false;
                return;
            }
            var paperService = new PaperSizeService();
            paperService.Apply(document, sheet, item, null);
            PdfExportListCache.UpdateSheet(item);
        }

        public void DetectPaperSizes(Document document, IEnumerable<ExportItem> items)
        {
            // Null items and items already detected are skipped. A null sequence does nothing.
            foreach (var item in (items ?? Array.Empty<ExportItem>()).Where(x => x != null && !x.PaperDetected))
            {
                DetectPaperSize(document, item, null);
            }
        }

        /// <summary>
        /// Fills Section and Revision only where they are still empty, so values set earlier
        /// survive. Items whose element is no longer in the document are skipped.
        /// </summary>
        public void EnsureExportMetadata(Document document, IEnumerable<ExportItem> items, string sectionParameter = null)
        {
            foreach (var item in items ?? Array.Empty<ExportItem>())
            {
                var element = document.GetElement(item.Id);
                if (element == null)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(item.Section))
                {
                    item.Section = ReadSection(document, element, sectionParameter);
                }
                if (item.Kind == ExportItemKind.Sheet && string.IsNullOrEmpty(item.Revision))
                {
                    // Only sheets get a revision, read from a fixed parameter name. A missing
                    // value stores an empty string, which the IsNullOrEmpty check treats as
                    // unfilled, so every call reads it again.
                    item.Revision = ReadValue(document, element, "Текущая редакция") ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// Groups placed title-block instances by their owner view, the sheet they sit on, and
        /// drops instances with no owner view. Sheets without title blocks get no key.
        /// </summary>
        public Dictionary<ElementId, List<Element>> BuildTitleBlockMap(Document document)
        {
            return new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(element => element.OwnerViewId != ElementId.InvalidElementId)
                .GroupBy(element => element.OwnerViewId)
                .ToDictionary(group => group.Key, group => group.ToList());
        }

        /// <summary>
        /// Unlike EnsureExportMetadata, this overwrites Section on every item whose element still
        /// exists, even when a value is already set.
        /// </summary>
        public void ApplySections(Document document, IEnumerable<ExportItem> items, string sectionParameter)
        {
            foreach (var item in items ?? Array.Empty<ExportItem>())
            {
                var element = document.GetElement(item.Id);
                if (element == null)
                {
                    continue;
                }
                item.Section = ReadSection(document, element, sectionParameter);
            }
        }

        /// <summary>
        /// Collects candidate section parameter names: the defaults plus every parameter name found
        /// on the elements of the listed items.
        /// </summary>
        public List<string> GetParameterNames(Document document, IEnumerable<ExportItem> items)
        {
            // The set ignores case, so names that differ only in case appear once, keeping the
            // first spelling added.
            var names = new HashSet<string>(DefaultSectionParameters, StringComparer.CurrentCultureIgnoreCase);
            // Only the first 100 items are scanned, which limits the work on long lists.
            foreach (var item in items.Take(100))
            {
                var element = document.GetElement(item.Id);
                if (element == null)
                {
                    continue;
                }
                foreach (Parameter p in element.Parameters)
                {
                    if (p.Definition != null)
                    {
                        names.Add(p.Definition.Name);
                    }
                }
            }
            // The final order uses the default string comparer, not the case-insensitive comparer
            // of the set.
            return names.OrderBy(x => x).ToList();
        }

        public List<string> GetPrintSetNames(Document document)
        {
            List<string> cachedNames;
            // Cached per document, like the sheet list.
            if (PdfExportListCache.TryGetPrintSetNames(document, out cachedNames))
            {
                return cachedNames;
            }

            var names = new FilteredElementCollector(document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().Select(x => x.Name).OrderBy(x => x).ToList();
            PdfExportListCache.StorePrintSetNames(document, names);
            return names;
        }

        public HashSet<ElementId> GetPrintSetIds(Document document, string name)
        {
            // The name match is exact and case-sensitive. An unknown name yields an empty set, and
            // if names repeat, the first set found wins.
            var printSet = new FilteredElementCollector(document).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().FirstOrDefault(x => x.Name == name);
            return printSet == null ? new HashSet<ElementId>() : new HashSet<ElementId>(printSet.Views.Cast<View>().Select(x => x.Id));
        }

        public HashSet<ElementId> GetSelectedIds(UIDocument uiDocument)
        {
            // A null UI document gives an empty set.
            return uiDocument == null ? new HashSet<ElementId>() : new HashSet<ElementId>(uiDocument.Selection.GetElementIds());
        }

        /// <summary>
        /// Every caller here passes detectPaper false, so sheet paper is filled later by ApplyFast
        /// or DetectPaperSize. PaperDetected false is what makes DetectPaperSize process the item.
        /// </summary>
        private static ExportItem CreateSheetItem(Document document, ViewSheet sheet, string sectionParameter, bool detectPaper)
        {
            var item = new ExportItem
            {
                Id = sheet.Id,
                Kind = ExportItemKind.Sheet,
                Number = sheet.SheetNumber,
                Name = sheet.Name,
                Section = string.Empty,
                Revision = string.Empty,
                CanBePrinted = true,
                PaperDetected = false,
                Status = "—"
            };
            if (detectPaper)
            {
                var paperService = new PaperSizeService();
                paperService.Apply(document, sheet, item, null);
            }
            return item;
        }

        private static ExportItem CreateViewOrScheduleItem(Document document, View view, string sectionParameter)
        {
            // A ViewSchedule becomes a schedule item; every other printable view becomes a view
            // item.
            var kind = view is ViewSchedule ? ExportItemKind.Schedule : ExportItemKind.View;
            var item = new ExportItem
            {
                Id = view.Id,
                Kind = kind,
                Number = string.Empty,
                Name = view.Name,
                Section = string.Empty,
                Revision = string.Empty,
                CanBePrinted = true
            };
            // Views and schedules get their paper at creation, so DetectPaperSize skips them.
            ApplyDefaultViewPaper(item);
            return item;
        }

        /// <summary>
        /// Gives a non-sheet item the A3 format with a fixed orientation label and an OK status,
        /// taking width and height in millimetres from TryGetIsoSize.
        /// </summary>
        private static void ApplyDefaultViewPaper(ExportItem item)
        {
            double widthMm;
            double heightMm;
            PaperSizeService.TryGetIsoSize("A3", true, out widthMm, out heightMm);
            item.SetDetectedPaper("A3", "Альбомная", "Ок", widthMm, heightMm);
        }

        /// <summary>
        /// A chosen parameter is read on its own: if it is absent or empty, the result is empty and
        /// the defaults are not tried. With no parameter chosen, the defaults are tried in order
        /// and the first non-blank value wins. For example, if the first default is empty and the
        /// second has a value, the second's value is returned.
        /// </summary>
        private static string ReadSection(Document document, Element element, string selected)
        {
            if (!string.IsNullOrWhiteSpace(selected))
            {
                return ReadValue(document, element, selected) ?? string.Empty;
            }
            foreach (var name in DefaultSectionParameters)
            {
                var value = ReadValue(document, element, name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return string.Empty;
        }

        private static string ReadValue(Document document, Element element, string name)
        {
            // Checks the instance parameter first, then the same name on the element's type. If
            // the type lookup gives null, the ?. chain yields null.
            var p = element.LookupParameter(name) ?? document.GetElement(element.GetTypeId())?.LookupParameter(name);
            if (p == null || !p.HasValue)
            {
                return null;
            }
            // Text parameters come back raw. Other storage types go through AsValueString, the
            // display form with units, rather than the internal number.
            return p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
        }
    }
}
