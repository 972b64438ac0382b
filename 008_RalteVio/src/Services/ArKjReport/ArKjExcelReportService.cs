/*
 * Builds an Excel workbook with two sheets and saves it to the given path: a label-and-value
 * summary of the run's settings and counts, then one row per issue under a fixed header. Column
 * positions on the issue sheet are fixed by IssueHeaders and shared with
 * ArKjPreviousReportService. Its StatusText also gives the status texts, so the statuses written
 * here and offered in the drop-down are ones the next report can read back.
 */
using System.Globalization;
using ClosedXML.Excel;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport;

/// <summary>
/// Writes the AR/KJ report: a summary on the first sheet and the issues on the second, in the
/// columns ArKjPreviousReportService reads back, so the next report can carry the statuses over.
/// </summary>
internal static class ArKjExcelReportService
{
    /// <summary>
    /// Issue columns, 1-based; ArKjPreviousReportService.Read parses the same numbers (status 12,
    /// comment 11, screenshot 10, signature 16, unique ids 17 and 18).
    /// </summary>
    private static readonly string[] IssueHeaders =
    {
        "№", "Уровень", "Вид", "Оси", "Категория", "Тип замечания", "Отклонение", "ID АР", "ID КЖ",
        "Скриншот", "Комментарий", "Статус", "X, мм", "Y, мм", "Z, мм", "Сигнатура", "UniqueId АР", "UniqueId КЖ"
    };

    public static void Write(string path, ArKjReportSettings settings, ArKjReportResult result, IList<ArKjIssue> issues)
    {
        using var workbook = new XLWorkbook();
        // Sheets are added in this order, so the summary is the first sheet the workbook opens on.
        WriteSummary(workbook.AddWorksheet("Сводка"), settings, result);
        WriteIssues(workbook.AddWorksheet("Замечания"), issues);
        workbook.SaveAs(path);
    }

    private static void WriteSummary(IXLWorksheet sheet, ArKjReportSettings settings, ArKjReportResult result)
    {
        var rows = new List<(string Label, object? Value)>
        {
            ("Отчёт", "Сравнение моделей АР и КЖ"),
            ("Дата", DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)),
            ("Модель", settings.HostTitle),
            ("Путь к модели", settings.ProjectPath),
            ("Версия Revit", settings.RevitVersion),
            ("Модель АР", settings.ArModelName),
            ("Модель КЖ", settings.KjModelName),
            ("Допуск, мм", settings.ToleranceMm),
            ("Предыдущий отчёт", settings.ComparePrevious ? settings.PreviousReportPath : "—"),
            ("Проверенные виды", string.Join("; ", result.CheckedViews)),
            ("Замечаний (открытых)", result.IssueCount),
            ("Новых", result.NewCount),
            ("Исправлено", result.FixedCount),
            ("Не требует исправления", result.NoFixCount),
            ("Проверено элементов", result.CheckedElementCount),
            ("Пропущено", result.SkippedElementCount),
            ("Время анализа", result.Elapsed.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)),
            ("Папка скриншотов", result.ScreenshotsFolder)
        };
        // Each warning takes its own row below the fixed ones, and only the first is labelled:
        // three warnings give rows labelled "Предупреждения", "" and "".
        rows.AddRange(result.Warnings.Select((w, i) => (i == 0 ? "Предупреждения" : "", (object?)w)));

        for (int i = 0; i < rows.Count; i++)
        {
            sheet.Cell(i + 1, 1).Value = rows[i].Label;
            // FromObject keeps numbers numeric and texts as text; a null value becomes an empty
            // string.
            sheet.Cell(i + 1, 2).Value = XLCellValue.FromObject(rows[i].Value ?? "");
        }

        sheet.Column(1).Style.Font.Bold = true;
        sheet.Column(1).Width = 26;
        sheet.Column(2).Width = 90;
    }

    private static void WriteIssues(IXLWorksheet sheet, IList<ArKjIssue> issues)
    {
        for (int c = 0; c < IssueHeaders.Length; c++)
        {
            sheet.Cell(1, c + 1).Value = IssueHeaders[c];
        }

        for (int i = 0; i < issues.Count; i++)
        {
            ArKjIssue issue = issues[i];
            // Row 1 holds the headers, so issue i goes to row i + 2, while column 1 numbers the
            // rows in list order from 1.
            int row = i + 2;
            sheet.Cell(row, 1).Value = i + 1;
            sheet.Cell(row, 2).Value = issue.LevelName ?? "";
            sheet.Cell(row, 3).Value = issue.ViewName ?? "";
            sheet.Cell(row, 4).Value = issue.GridLocation ?? "";
            sheet.Cell(row, 5).Value = issue.CategoryName ?? "";
            // The sub-type is shown in preference to the type.
            sheet.Cell(row, 6).Value = issue.IssueSubType ?? issue.IssueType ?? "";
            sheet.Cell(row, 7).Value = issue.DeviationText ?? "";
            // An element id is written as a number; an absent one leaves the cell blank rather
            // than holding empty text.
            sheet.Cell(row, 8).Value = issue.ArElementId is long ar ? ar : Blank.Value;
            sheet.Cell(row, 9).Value = issue.KjElementId is long kj ? kj : Blank.Value;
            sheet.Cell(row, 10).Value = issue.ScreenshotFileName ?? "";
            // The picture stays a file beside the report; the cell links to it.
            if (!string.IsNullOrWhiteSpace(issue.ScreenshotPath))
            {
                // The path is made absolute against the current directory and written as a file
                // URI.
                sheet.Cell(row, 10).SetHyperlink(new XLHyperlink(new Uri(Path.GetFullPath(issue.ScreenshotPath)).AbsoluteUri));
            }

            sheet.Cell(row, 11).Value = issue.Comment ?? "";
            sheet.Cell(row, 12).Value = ArKjPreviousReportService.StatusText(issue.Status);
            // Issues carried over from the earlier report name no element and have no point.
            if (issue.ArElementId.HasValue || issue.KjElementId.HasValue)
            {
                // Coordinates are converted to millimetres and rounded to whole millimetres; when
                // neither element id is set, the three cells stay empty.
                sheet.Cell(row, 13).Value = Math.Round(RevitUnitService.ToMillimeters(issue.X));
                sheet.Cell(row, 14).Value = Math.Round(RevitUnitService.ToMillimeters(issue.Y));
                sheet.Cell(row, 15).Value = Math.Round(RevitUnitService.ToMillimeters(issue.Z));
            }

            sheet.Cell(row, 16).Value = issue.IssueSignature ?? "";
            sheet.Cell(row, 17).Value = issue.ArUniqueId ?? "";
            sheet.Cell(row, 18).Value = issue.KjUniqueId ?? "";
            // The status cell is coloured: Fixed and NoFixNeeded each have their own fill, and
            // every other status, New included, gets the third.
            sheet.Cell(row, 12).Style.Fill.BackgroundColor = issue.Status switch
            {
                ArKjIssueStatus.Fixed => XLColor.FromHtml("#C6EFCE"),
                ArKjIssueStatus.NoFixNeeded => XLColor.FromHtml("#D9D9D9"),
                _ => XLColor.FromHtml("#FFC7CE")
            };
        }

        IXLRow header = sheet.Row(1);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
        sheet.SheetView.FreezeRows(1);
        // The status is picked from the texts the next report reads back.
        if (issues.Count > 0)
        {
            // The drop-down covers only the filled rows, rows 2 to Count + 1 of column 12 (three
            // issues give rows 2 to 4), and is skipped when there are none. Its list is the three
            // status texts joined by commas inside quotes.
            sheet.Range(2, 12, issues.Count + 1, 12).CreateDataValidation().List(
                "\"" + string.Join(",", new[] { ArKjIssueStatus.New, ArKjIssueStatus.Fixed, ArKjIssueStatus.NoFixNeeded }
                    .Select(ArKjPreviousReportService.StatusText)) + "\"");
        }

        // One width per column, in the order of IssueHeaders.
        double[] widths = { 6, 14, 36, 12, 14, 26, 16, 10, 10, 34, 30, 22, 10, 10, 10, 40, 20, 20 };
        for (int c = 0; c < widths.Length; c++)
        {
            sheet.Column(c + 1).Width = widths[c];
        }
    }
}
