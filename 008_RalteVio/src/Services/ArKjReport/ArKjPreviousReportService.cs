/*
 * Reads the issue rows of a previously written report workbook directly from its zipped
 * SpreadsheetML parts, and merges them into the issues found by the current run. Read opens the
 * archive and loads the shared-string table. It then walks the second worksheet row by row,
 * turning each row into a map from column number to text, and pulls fields out of that map by
 * fixed column numbers. Merge matches current and previous issues by IssueSignature, carries old
 * comments forward and appends issues that have vanished as fixed. StatusText and ParseStatus
 * convert between the status enum and the three label strings used in the sheet.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport;

internal static class ArKjPreviousReportService
{
    public static List<ArKjPreviousIssue> Read(string path)
    {
        var result = new List<ArKjPreviousIssue>();
        // A blank or missing path gives an empty list, so the later comparison simply finds no
        // previous issues.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return result;
        }

        try
        {
            using var zip = ZipFile.OpenRead(path);
            var shared = ReadSharedStrings(zip);
            // Prefers the standard path of the second worksheet and otherwise takes any entry
            // whose name contains "sheet2", ignoring case, so the issue table is expected to be
            // the second sheet.
            var entry = zip.GetEntry("xl/worksheets/sheet2.xml")
                ?? zip.Entries.FirstOrDefault(e => e.FullName.IndexOf("sheet2", StringComparison.OrdinalIgnoreCase) >= 0);
            if (entry == null)
            {
                return result;
            }

            XDocument document;
            using (Stream stream = entry.Open())
            {
                document = XDocument.Load(stream);
            }

            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Skip(1) drops the first row as a header. Every later row is read, and rows without a
            // signature are filtered out at the end.
            var rows = document.Descendants(ns + "row").Skip(1).ToList();
            foreach (XElement row in rows)
            {
                var cells = new Dictionary<int, string>();
                foreach (XElement cell in row.Elements(ns + "c"))
                {
                    // ColumnIndex turns the cell reference into a 1-based column number. If a row
                    // holds two cells with the same column, the later one overwrites the earlier.
                    int col = ColumnIndex((string)cell.Attribute("r"));
                    cells[col] = CellText(cell, shared, ns);
                }

                if (cells.Count == 0)
                {
                    continue;
                }

                // Column numbers are 1-based, so 2 is B, 10 is J, 16 is P and 18 is R. A cell that
                // is absent reads as an empty string through Get.
                result.Add(new ArKjPreviousIssue
                {
                    IssueSignature = Get(cells, 16),
                    Comment = Get(cells, 11),
                    Status = ParseStatus(Get(cells, 12)),
                    ScreenshotFileName = Get(cells, 10),
                    LevelName = Get(cells, 2),
                    ViewName = Get(cells, 3),
                    GridLocation = Get(cells, 4),
                    CategoryName = Get(cells, 5),
                    DeviationText = Get(cells, 7),
                    ArUniqueId = Get(cells, 17),
                    KjUniqueId = Get(cells, 18)
                });
            }
        }
        catch
        {
            // Прежний файл может быть открыт или быть старым — сравнение не блокирует формирование.
        }

        // The filter runs after the try block, so rows read before an exception are still
        // returned. Rows without a signature are dropped because Merge cannot match them.
        return result.Where(i => !string.IsNullOrWhiteSpace(i.IssueSignature)).ToList();
    }

    public static void Merge(IList<ArKjIssue> current, IList<ArKjPreviousIssue> previous)
    {
        if (current == null)
        {
            return;
        }

        previous = previous ?? new List<ArKjPreviousIssue>();
        // When several rows share a signature, the first one wins.
        var previousBySignature = previous
            .Where(p => !string.IsNullOrWhiteSpace(p.IssueSignature))
            .GroupBy(p => p.IssueSignature)
            .ToDictionary(g => g.Key, g => g.First());
        // This set is built before any issues are appended, so the fixed issues added by the
        // second loop never affect the lookup.
        var currentSignatures = new HashSet<string>(current.Select(c => c.IssueSignature));

        foreach (ArKjIssue issue in current)
        {
            if (!previousBySignature.TryGetValue(issue.IssueSignature, out ArKjPreviousIssue? old))
            {
                issue.Status = ArKjIssueStatus.New;
                continue;
            }

            // A matched issue takes over the old comment. Its status stays NoFixNeeded only if it
            // was NoFixNeeded before; any other previous status, including Fixed, becomes New
            // because the issue is present again.
            issue.Comment = old.Comment;
            issue.Status = old.Status == ArKjIssueStatus.NoFixNeeded
                ? ArKjIssueStatus.NoFixNeeded
                : ArKjIssueStatus.New;
        }

        // Each previous entry whose signature is absent from this run is appended to the caller's
        // list with a fresh id and status Fixed, reusing its location, ids, screenshot file name
        // and comment.
        foreach (ArKjPreviousIssue old in previous)
        {
            if (!currentSignatures.Contains(old.IssueSignature))
            {
                current.Add(new ArKjIssue
                {
                    IssueId = Guid.NewGuid().ToString("N"),
                    IssueSignature = old.IssueSignature,
                    LevelName = old.LevelName,
                    ViewName = old.ViewName,
                    GridLocation = old.GridLocation,
                    CategoryName = old.CategoryName,
                    IssueType = "Несовпадение АР/КЖ",
                    DeviationText = old.DeviationText,
                    ArUniqueId = old.ArUniqueId,
                    KjUniqueId = old.KjUniqueId,
                    ScreenshotFileName = old.ScreenshotFileName,
                    Comment = old.Comment,
                    Status = ArKjIssueStatus.Fixed
                });
            }
        }
    }

    public static string StatusText(ArKjIssueStatus status)
    {
        // This is the inverse of ParseStatus. Any status other than Fixed or NoFixNeeded is
        // written with the New label.
        return status switch
        {
            ArKjIssueStatus.Fixed => "Исправлено",
            ArKjIssueStatus.NoFixNeeded => "Не требует исправления",
            _ => "Новое"
        };
    }

    /// <summary>
    /// Uses an ordinal, case-insensitive match, so empty or unrecognised text falls back to New.
    /// </summary>
    private static ArKjIssueStatus ParseStatus(string text)
    {
        if (string.Equals(text, "Исправлено", StringComparison.OrdinalIgnoreCase))
        {
            return ArKjIssueStatus.Fixed;
        }

        if (string.Equals(text, "Не требует исправления", StringComparison.OrdinalIgnoreCase))
        {
            return ArKjIssueStatus.NoFixNeeded;
        }

        return ArKjIssueStatus.New;
    }

    private static Dictionary<int, string> ReadSharedStrings(ZipArchive zip)
    {
        var result = new Dictionary<int, string>();
        ZipArchiveEntry? entry = zip.GetEntry("xl/sharedStrings.xml");
        if (entry == null)
        {
            return result;
        }

        XDocument document;
        using (Stream stream = entry.Open())
        {
            document = XDocument.Load(stream);
        }

        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        int index = 0;
        // Each shared string is indexed by its position among the si elements, which is the number
        // that "s"-type cells store. Rich-text runs are joined from all of their t descendants.
        foreach (XElement item in document.Root!.Elements(ns + "si"))
        {
            result[index] = string.Concat(item.Descendants(ns + "t").Select(t => (string)t));
            index++;
        }

        return result;
    }

    private static string CellText(XElement cell, Dictionary<int, string> shared, XNamespace ns)
    {
        string? type = (string?)cell.Attribute("t");
        string value = (string?)cell.Element(ns + "v") ?? "";
        // A shared-string lookup happens only when the type is "s", the value parses and the index
        // exists. Otherwise the inline string is used, else the raw v text; for an unresolved
        // shared cell that raw text is the index itself, and it is empty when there is no v.
        if (type == "s" && int.TryParse(value, out int index) && shared.TryGetValue(index, out string? text))
        {
            return text;
        }

        XElement? inline = cell.Element(ns + "is");
        if (inline != null)
        {
            return string.Concat(inline.Descendants(ns + "t").Select(t => (string)t));
        }

        return value;
    }

    /// <summary>
    /// Reads the leading letters as base-26 digits. For "AB12", A gives 1, then 1*26+2 = 28, and
    /// the loop stops at '1'. A null or empty reference gives 0.
    /// </summary>
    private static int ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return 0;
        }

        int value = 0;
        foreach (char ch in reference)
        {
            if (!char.IsLetter(ch))
            {
                break;
            }

            value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }

        return value;
    }

    private static string Get(Dictionary<int, string> cells, int col)
    {
        return cells.TryGetValue(col, out string? value) ? value : "";
    }
}
