/*
 * Loads a Revit document's non-placeholder sheets into rows, previews new sheet numbers built from
 * prefix, start, step, width, decimal places and suffix, flags duplicate or blank preview numbers,
 * and writes the numbers back in one transaction. Load sorts rows by sheet number with
 * NaturalStringComparer and sets each GroupName from the sheet browser folders or a fixed label.
 * Preview and Apply both walk only rows whose GroupName appears in the supplied group names, in
 * that order. Apply writes whatever PreviewNumber and HasConflict currently hold, and Preview is
 * what sets them.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services;

public sealed class SheetRenumberService
{
    public List<SheetRenumberRow> Load(Document document, bool grouped)
    {
        // The browser organization is fetched only when grouping is requested. Otherwise every row
        // gets the same fixed group label.
        BrowserOrganization? organization = grouped
            ? BrowserOrganization.GetCurrentBrowserOrganizationForSheets(document)
            : null;

        return new FilteredElementCollector(document)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(sheet => !sheet.IsPlaceholder)
            .OrderBy(sheet => sheet.SheetNumber, NaturalStringComparer.Instance)
            .Select(sheet => new SheetRenumberRow
            {
                Id = sheet.Id,
                GroupName = grouped ? ResolveGroup(organization, sheet.Id) : "Все листы",
                OriginalNumber = sheet.SheetNumber,
                OriginalName = sheet.Name,
                PreviewNumber = sheet.SheetNumber,
                PreviewName = sheet.Name,
                IsSelected = true
            })
            .ToList();
    }

    public void Preview(
        IList<SheetRenumberRow> rows,
        IList<string> groupNames,
        SheetRenumberSettings settings,
        SheetRenumberRow? selected)
    {
        List<SheetRenumberRow> ordered = OrderedRows(rows, groupNames);
        HashSet<ElementId> visibleIds = ordered.Select(row => row.Id).ToHashSet();
        // Rows in groups that are not listed go back to their original number, so the conflict
        // check sees the numbers their sheets really have.
        foreach (SheetRenumberRow hidden in rows.Where(row => !visibleIds.Contains(row.Id)))
        {
            hidden.PreviewNumber = hidden.OriginalNumber;
        }

        List<SheetRenumberRow> selectedOrdered = ordered.Where(row => row.IsSelected).ToList();
        // If the chosen row is not among the selected rows, IndexOf returns -1 and the clamp
        // restarts numbering from the first selected row.
        int selectedIndex = settings.StartFromSelected && selected != null
            ? Math.Max(0, selectedOrdered.IndexOf(selected))
            : 0;
        int numberedIndex = 0;

        foreach (SheetRenumberRow row in ordered)
        {
            if (!row.IsSelected || !settings.PreviewEnabled)
            {
                row.PreviewNumber = row.OriginalNumber;
                continue;
            }

            // Selected rows ahead of the start row keep their original numbers and do not advance
            // numberedIndex.
            int currentSelectedIndex = selectedOrdered.IndexOf(row);
            if (currentSelectedIndex < selectedIndex)
            {
                row.PreviewNumber = row.OriginalNumber;
                continue;
            }

            // Example: StartNumber 1, Step 0.5, width 3, one decimal place and prefix "A-". The
            // third numbered row (index 2) gets 2.0, which gives "A-002.0".
            decimal number = settings.StartNumber + settings.Step * numberedIndex;
            numberedIndex++;
            row.PreviewNumber = (settings.Prefix ?? string.Empty)
                + FormatNumber(number, settings.NumberWidth, settings.DecimalPlaces)
                + (settings.Suffix ?? string.Empty);
        }

        // Conflicts are checked across all rows, including unselected ones, so a new number that
        // clashes with an untouched sheet is flagged.
        UpdateConflicts(rows);
    }

    public void Apply(Document document, IList<SheetRenumberRow> rows, IList<string> groupNames)
    {
        List<SheetRenumberRow> selected = OrderedRows(rows, groupNames)
            .Where(row => row.IsSelected)
            .ToList();
        if (selected.Count == 0)
        {
            throw new InvalidOperationException("Выберите хотя бы один лист.");
        }
        if (rows.Any(row => row.IsSelected && row.HasConflict))
        {
            throw new InvalidOperationException("Исправьте совпадающие номера листов перед применением.");
        }

        using Transaction transaction = new(document, "ZALLAVEL: нумерация листов");
        transaction.Start();

        // Two passes give every selected sheet a unique temporary number first. A swap such as 1↔2
        // then never puts two sheets on the same number partway through.
        foreach (SheetRenumberRow row in selected)
        {
            if (document.GetElement(row.Id) is ViewSheet sheet)
            {
                sheet.SheetNumber = "__ZALLAVEL__" + Guid.NewGuid().ToString("N");
            }
        }

        foreach (SheetRenumberRow row in selected)
        {
            if (document.GetElement(row.Id) is ViewSheet sheet)
            {
                sheet.SheetNumber = row.PreviewNumber;
            }
        }

        transaction.Commit();

        // Runs only after a successful commit, so the rows match the model again.
        foreach (SheetRenumberRow row in selected)
        {
            row.OriginalNumber = row.PreviewNumber;
        }
    }

    /// <summary>
    /// Formats the number with invariant digits. A negative decimalPlaces counts as 0 and a width
    /// below 1 counts as 1. Example: -3.456, width 3, two places: rounded -3.46, integer "003"
    /// becomes "-003", fraction digits 4 and 6, result "-003.46".
    /// </summary>
    internal static string FormatNumber(decimal value, int numberWidth, int decimalPlaces)
    {
        decimal scale = Math.Max(0, decimalPlaces);
        decimal rounded = decimal.Round(value, (int)scale, MidpointRounding.AwayFromZero);
        decimal integer = decimal.Truncate(rounded);
        decimal fraction = Math.Abs(rounded - integer);

        string integerText = Math.Abs(integer).ToString("0", CultureInfo.InvariantCulture)
            .PadLeft(Math.Max(1, numberWidth), '0');
        if (integer < 0)
        {
            integerText = "-" + integerText;
        }

        if (scale <= 0)
        {
            return integerText;
        }

        StringBuilder builder = new();
        decimal scaled = fraction;
        // Pulls one digit per place from the fraction, so trailing zeros are kept: 2.5 with two
        // places gives "2.50".
        for (int i = 0; i < scale; i++)
        {
            scaled *= 10;
            int digit = (int)decimal.Truncate(scaled);
            builder.Append(digit.ToString(CultureInfo.InvariantCulture));
            scaled -= digit;
        }

        return integerText + "." + builder;
    }

    private static List<SheetRenumberRow> OrderedRows(IList<SheetRenumberRow> rows, IList<string> groupNames)
    {
        // The order of the group names sets the output order. Within a group, rows keep their
        // input order.
        List<SheetRenumberRow> result = [];
        foreach (string groupName in groupNames)
        {
            result.AddRange(rows.Where(row => row.GroupName == groupName));
        }

        return result;
    }

    private static string ResolveGroup(BrowserOrganization? organization, ElementId sheetId)
    {
        if (organization == null)
        {
            return "Все листы";
        }

        try
        {
            // Folder names are joined with " / " and blank ones are skipped. No folders or any
            // exception gives "Без группы".
            IList<FolderItemInfo> folders = organization.GetFolderItems(sheetId);
            string name = string.Join(" / ", folders.Select(folder => folder.Name).Where(text => !string.IsNullOrWhiteSpace(text)));
            return string.IsNullOrWhiteSpace(name) ? "Без группы" : name;
        }
        catch
        {
            return "Без группы";
        }
    }

    private static void UpdateConflicts(IEnumerable<SheetRenumberRow> rows)
    {
        // Numbers are grouped case-insensitively in the current culture, so "a1" and "A1"
        // conflict. A blank or null number counts as a conflict even when it appears only once.
        HashSet<string> conflicts = rows
            .GroupBy(row => row.PreviewNumber ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1 || string.IsNullOrWhiteSpace(group.Key))
            .Select(group => group.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        foreach (SheetRenumberRow row in rows)
        {
            row.HasConflict = conflicts.Contains(row.PreviewNumber ?? string.Empty);
        }
    }
}
