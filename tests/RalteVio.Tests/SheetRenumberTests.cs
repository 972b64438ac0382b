/*
 * Drives SheetRenumberService through load, preview and apply on in-memory project documents. The
 * checks cover sort order, number format, conflicts and browser grouping. Preview writes
 * PreviewNumber onto the loaded rows and Apply reads those same rows back into the document, so
 * one row list must pass through both calls.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// Sheet renumbering as its window drives it: load the sheets, preview the new numbers, apply.
public sealed class SheetRenumberTests
{
    /// <summary>
    /// Adds one named sheet per number plus a placeholder numbered X. Load leaves the placeholder
    /// out, as the row counts in the tests show.
    /// </summary>
    private static Document Project(params string[] numbers)
    {
        var document = new Application("2025").NewProjectDocument("");
        foreach (var number in numbers)
            document.Add(new ViewSheet { SheetNumber = number, Name = "Лист " + number });
        document.Add(new ViewSheet { SheetNumber = "X", IsPlaceholder = true });
        return document;
    }

    [Fact]
    public void Sheets_are_renumbered_in_natural_order()
    {
        var document = Project("A-10", "A-2", "A-1");
        var service = new SheetRenumberService();
        var rows = service.Load(document, grouped: false);
        // Natural order compares digit runs as numbers, so A-10 comes after A-2 instead of between
        // A-1 and A-2.
        Assert.Equal(new[] { "A-1", "A-2", "A-10" }, rows.Select(r => r.OriginalNumber));

        // Prefix plus a two-digit width turns positions 1, 2, 3 into АР-01, АР-02, АР-03.
        service.Preview(rows, new[] { "Все листы" }, new SheetRenumberSettings { Prefix = "АР-", NumberWidth = 2 }, null);
        Assert.Equal(new[] { "АР-01", "АР-02", "АР-03" }, rows.Select(r => r.PreviewNumber));
        service.Apply(document, rows, new[] { "Все листы" });

        var numbers = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder).Select(s => s.SheetNumber).OrderBy(n => n);
        Assert.Equal(new[] { "АР-01", "АР-02", "АР-03" }, numbers);
        // After Apply, each row's OriginalNumber matches the number the sheet now carries.
        Assert.All(rows, r => Assert.Equal(r.PreviewNumber, r.OriginalNumber));
    }

    [Fact]
    public void Preview_starts_at_the_chosen_sheet_and_steps_with_decimals()
    {
        var service = new SheetRenumberService();
        var rows = service.Load(Project("1", "2", "3", "4"), grouped: false);
        // An unselected row keeps its number and is skipped by the counter.
        rows[2].IsSelected = false;

        service.Preview(rows, new[] { "Все листы" },
            new SheetRenumberSettings { StartNumber = 10, Step = 0.5m, DecimalPlaces = 1, StartFromSelected = true }, rows[1]);

        // Numbering starts at the selected rows[1], so row 0 keeps 1 and row 1 gets 10.0. Row 2 is
        // unselected and keeps 3. Row 3 gets 10 + 0.5 = 10.5, shown with one decimal.
        Assert.Equal(new[] { "1", "10.0", "3", "10.5" }, rows.Select(r => r.PreviewNumber));
        Assert.DoesNotContain(rows, r => r.HasConflict);
    }

    [Fact]
    public void Conflicts_with_sheets_left_out_block_apply()
    {
        var document = Project("1", "2", "5");
        var service = new SheetRenumberService();
        var rows = service.Load(document, grouped: false);
        rows[1].IsSelected = false;

        // Sheet 1 would become 2, which the unselected sheet keeps.
        service.Preview(rows, new[] { "Все листы" }, new SheetRenumberSettings { StartNumber = 2 }, null);

        Assert.True(rows[0].HasConflict);
        Assert.True(rows[1].HasConflict);
        // Apply refuses with this message and renames nothing, as the check on sheet 1 confirms.
        var error = Assert.Throws<InvalidOperationException>(() => service.Apply(document, rows, new[] { "Все листы" }));
        Assert.Equal("Исправьте совпадающие номера листов перед применением.", error.Message);
        Assert.Equal("1", ((ViewSheet)document.GetElement(rows[0].Id)).SheetNumber);
    }

    [Fact]
    public void Grouped_sheets_take_their_browser_folders()
    {
        var document = Project("1", "2");
        var rows = new SheetRenumberService().Load(document, grouped: false);
        // Puts sheet 1 in the folders АР, then Планы, of the sheet browser organization. Sheet 2
        // gets no folders.
        BrowserOrganization.GetCurrentBrowserOrganizationForSheets(document).Folders[rows[0].Id] =
            new List<FolderItemInfo> { new("АР"), new("Планы") };

        var grouped = new SheetRenumberService().Load(document, grouped: true);

        // Folder names are joined with " / ". A sheet with no folders falls under Без группы.
        Assert.Equal(new[] { "АР / Планы", "Без группы" }, grouped.Select(r => r.GroupName));
    }
}
