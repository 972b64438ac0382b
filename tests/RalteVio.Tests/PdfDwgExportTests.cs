/*
 * Tests sheet export. RevitExportSelectionService turns a model's sheets, or the sheets of a print
 * set, into export items with paper format, orientation and status, and PdfDwgExportService writes
 * those items under a temporary folder that Dispose removes. Sheet() builds a sheet whose optional
 * title block bounding box gives the paper size. Files() lists what was written as relative paths
 * in ordinal order, so the assertions compare exact arrays.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «PDF / DWG» below its window: the list the selection service gives (paper from the title blocks,
// sections by parameter), then the export service writing one file per item. The stand-in writes each
// export as a text file whose first line names the PDF paper.
public sealed class PdfDwgExportTests : IDisposable
{
    private const double Mm = 1 / 304.8;
    private readonly Document _document = new Application("2025").NewProjectDocument("");
    /// <summary>
    /// Each test shares one instance of each service across all its calls, which the last fact
    /// relies on to check that their lists are kept per document.
    /// </summary>
    private readonly RevitExportSelectionService _selection = new RevitExportSelectionService();
    private readonly PdfDwgExportService _export = new PdfDwgExportService();
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-pdfdwg-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A sheet with a title block of widthMm × heightMm (none when 0) and its section in «ADSK_Шифр комплекта».</summary>
    private ViewSheet Sheet(string number, string name, double widthMm, double heightMm, string section = null, ElementId titleBlockType = null)
    {
        var sheet = _document.Add(new ViewSheet { SheetNumber = number, Name = name });
        if (section != null)
            sheet.Parameters.Insert(new Parameter { Definition = new Definition("ADSK_Шифр комплекта"), Value = section });
        // A width of 0 gives a sheet with no title block. Such a sheet is still given A3
        // landscape, and its status says so.
        if (widthMm > 0)
        {
            // The title block is a view-specific element owned by the sheet, and its bounding box,
            // converted to feet, is the size that gets measured.
            var block = _document.Add(new Element
            {
                Category = Category.GetCategory(_document, BuiltInCategory.OST_TitleBlocks),
                ViewSpecific = true,
                OwnerViewId = sheet.Id,
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(widthMm * Mm, heightMm * Mm, 0) }
            });
            // Unless a type is passed in, each sheet gets a fresh title block type, so only the
            // sheets given the same type share one.
            block.ChangeTypeId(titleBlockType ?? _document.Add(new FamilySymbol { Name = "Рамка" }).Id);
        }
        return sheet;
    }

    private string[] Files() => Directory.GetFiles(_dir, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(_dir, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    [Fact]
    public void A_print_set_of_two_sections_is_exported_to_pdf_and_dwg_in_a_folder_per_section()
    {
        var plan = Sheet("АР-1", "План 1 этажа", 420, 297, "АР");
        var slab = Sheet("КЖ-1", "Плита", 594, 841, "КЖ");
        // АР-2 is left out of the print set, so no files are written for it.
        Sheet("АР-2", "Разрезы", 420, 297, "АР");
        var set = new ViewSet();
        set.Insert(plan);
        set.Insert(slab);
        _document.Add(new ViewSheetSet { Name = "Выдача", Views = set });
        _document.Add(new ExportDWGSettings { Name = "ГОСТ" });

        var ids = _selection.GetPrintSetIds(_document, _selection.GetPrintSetNames(_document).Single());
        var items = _selection.CreateMissingItems(_document, ids, "", new HashSet<ElementId>());
        _selection.EnsureExportMetadata(_document, items, "");
        var profile = new ExportProfile { ExportDwg = true, DwgSetupName = _export.GetDwgSetupNames(_document).Single(), OutputFolder = _dir };
        // The profile only asks for DWG, yet the files below show that a PDF is written for each
        // sheet too.
        var result = _export.Export(_document, items, profile);

        Assert.Empty(result.Failed);
        // Each sheet goes into a folder named after the value of its ADSK_Шифр комплекта
        // parameter.
        Assert.Equal(new[]
        {
            Path.Combine("АР", "АР-1 - План 1 этажа.dwg"), Path.Combine("АР", "АР-1 - План 1 этажа.pdf"),
            Path.Combine("КЖ", "КЖ-1 - Плита.dwg"), Path.Combine("КЖ", "КЖ-1 - Плита.pdf")
        }, Files());
        // 594 × 841 mm matches ISO A1, and with height greater than width the sheet is portrait.
        Assert.Equal("PDF ISO_A1 Portrait", File.ReadLines(Path.Combine(_dir, "КЖ", "КЖ-1 - Плита.pdf")).First());
        Assert.StartsWith("Выгружено файлов: 4 (PDF: 2, DWG: 2).", result.Report());
    }

    [Fact]
    public void Sheets_get_the_iso_paper_and_orientation_of_their_title_block()
    {
        var frame = _document.Add(new FamilySymbol { Name = "Рамка ADSK" }).Id;
        Sheet("1", "A3", 420, 297, titleBlockType: frame);
        // The same title block type at another size (a format set per instance) is measured anew.
        Sheet("2", "A1", 594.4, 841, titleBlockType: frame);
        Sheet("3", "Без рамки", 0, 0);
        // 1783 × 841 matches no ISO size, so the format is written out from the size and the
        // orientation follows from width being greater than height.
        Sheet("4", "A1x3", 1783, 841);

        var items = _selection.CollectSheets(_document, "");

        Assert.Equal(new[]
        {
            ("1", "A3", "Альбомная", "Ок"),
            ("2", "A1", "Книжная", "Ок"),
            ("3", "A3", "Альбомная", "Нет основной надписи: A3"),
            ("4", "1783x841", "Альбомная", "Нестандартный формат")
        }, items.Select(i => (i.Number, i.PaperFormat, i.Orientation, i.Status)));
        // Detection is reported for every sheet, including the one that has no title block.
        Assert.All(items, i => Assert.True(i.PaperDetected));
    }

    [Fact]
    public void A_sheet_that_cannot_be_printed_is_reported_and_the_rest_still_export()
    {
        Sheet("1", "Фасад", 420, 297);
        Sheet("2", "Схема", 420, 297).CanBePrinted = false;
        _document.Add(new ExportDWGSettings { Name = "ГОСТ" });
        var items = _selection.Collect(_document, "");

        // A DWG setup the model lacks stops the export before any file.
        var missing = new ExportProfile { ExportDwg = true, DwgSetupName = "Нет такой", OutputFolder = _dir };
        // The unknown setup name throws before any file is written.
        Assert.Throws<InvalidOperationException>(() => _export.Export(_document, items, missing));
        Assert.Empty(Files());

        // The sheet that cannot be printed fails only its PDF: its DWG is still written, and the
        // other sheet exports in full.
        var result = _export.Export(_document, items, new ExportProfile { ExportDwg = true, DwgSetupName = "ГОСТ", OutputFolder = _dir });

        Assert.Equal(new[] { "1 - Фасад.dwg", "1 - Фасад.pdf", "2 - Схема.dwg" }, Files());
        Assert.StartsWith("2 - Схема (PDF): ", Assert.Single(result.Failed));
        Assert.Contains("Не выгружено: 1", result.Report());
    }

    [Fact]
    public void Another_document_gets_its_own_lists_not_the_cached_ones()
    {
        Sheet("1", "Первый", 420, 297);
        _document.Add(new ExportDWGSettings { Name = "Первая" });
        // These calls fill the services' lists for the first document before the second one is
        // asked.
        _selection.Collect(_document, "");
        _export.GetDwgSetupNames(_document);
        var other = new Application("2025").NewProjectDocument("");
        other.Add(new ViewSheet { SheetNumber = "9", Name = "Второй" });
        other.Add(new ExportDWGSettings { Name = "Вторая" });

        _selection.GetPrintSetNames(other);

        Assert.Equal(new[] { "Вторая" }, _export.GetDwgSetupNames(other));
        Assert.Equal("9", _selection.Collect(other, "").Single().Number);
    }
}
