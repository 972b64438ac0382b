/*
 * Gathers UniqueIds for the current UI selection and formats a text summary of an opening
 * insertion run. OpeningInsertionReport holds counters and warnings filled in by its user.
 * ToDisplayText prints the fixed totals, then sorts the rest into a critical section and a
 * warnings section.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalteVio.Services.Openings;

internal static class OpeningSelectionHelper
{
    public static HashSet<string> CollectSelectedUniqueIds(UIDocument uiDoc, Document linkDoc = null)
    {
        // Comparison ignores case, so an id added twice from different sources is kept once. A
        // null uiDoc returns this empty set.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (uiDoc == null)
        {
            return ids;
        }

        var doc = uiDoc.Document;
        foreach (var id in uiDoc.Selection.GetElementIds())
        {
            var local = doc.GetElement(id);
            if (local != null)
            {
                ids.Add(local.UniqueId);
                // Besides the element's own id, the source UniqueId that OpeningsStorage reads
                // from it is added when non-empty.
                var source = OpeningsStorage.GetSourceUniqueId(local);
                if (!string.IsNullOrEmpty(source))
                {
                    ids.Add(source);
                }
            }

            if (linkDoc != null)
            {
                // The selected ElementId is looked up unchanged in the link document, and any
                // element found there adds its UniqueId as well.
                var linked = linkDoc.GetElement(id);
                if (linked != null)
                {
                    ids.Add(linked.UniqueId);
                }
            }
        }

        return ids;
    }
}

internal sealed class OpeningInsertionReport
{
    public string LinkName { get; set; } = string.Empty;
    public int TotalAssignments { get; set; }
    public int Inserted { get; set; }
    public int FloorFilled { get; set; }
    public int MarkFilled { get; set; }
    public int DisciplineFilled { get; set; }
    public int NoHost { get; set; }
    public int AmbiguousHost { get; set; }
    public int NoMapping { get; set; }
    public int EmptyMark { get; set; }
    public int EmptyDiscipline { get; set; }
    public int Hosted { get; set; }
    public int Unhosted { get; set; }
    public List<string> Warnings { get; } = new();

    public string ToDisplayText()
    {
        // The hosted/unhosted split follows the inserted count only when at least one of those two
        // counters is above zero.
        var info = new List<string>
        {
            "ВНЕДРЕНИЕ ОТВЕРСТИЙ",
            string.Empty,
            $"Связанный файл:",
            LinkName,
            string.Empty,
            $"Всего заданий: {TotalAssignments}",
            $"Внедрено: {Inserted}{(Hosted > 0 || Unhosted > 0 ? $" (в основу: {Hosted}, без основы: {Unhosted})" : string.Empty)}",
            string.Empty,
            $"BI_этаж заполнен: {FloorFilled}",
            $"BI_марка_конструкции заполнен: {MarkFilled}",
            $"BI_отверстие_назначение заполнен: {DisciplineFilled}"
        };
        var problems = new List<string>();
        var notices = new List<string>();
        if (NoHost > 0)
            notices.Add($"{NoHost} — не найдены конструктивные элементы, вставлено по координатам");

        // Of the counters, only NoMapping goes to the critical section; NoHost, EmptyMark and
        // EmptyDiscipline are warnings.
        if (NoMapping > 0)
            problems.Add($"{NoMapping} — нет сопоставления типа");

        if (EmptyMark > 0)
            notices.Add($"{EmptyMark} — не определена марка конструкции");

        if (EmptyDiscipline > 0)
            notices.Add($"{EmptyDiscipline} — не определено назначение");

        foreach (var warning in Warnings)
        {
            if (string.IsNullOrWhiteSpace(warning))
                continue;

            // Free-text warnings are classed by substring, ignoring case. For example, "Семейство
            // не найдено" contains "не найден" and goes to critical, while anything else goes to
            // warnings. Blank entries are dropped.
            if (warning.IndexOf("не найден", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("Ошибка", StringComparison.OrdinalIgnoreCase) >= 0 ||
                warning.IndexOf("Не удалось", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                problems.Add(warning);
            }
            else
            {
                notices.Add(warning);
            }
        }

        // Each section is added only when non-empty, critical first, with counter lines before
        // free-text warnings.
        if (problems.Count > 0)
        {
            info.Add(string.Empty);
            info.Add("Критичные:");
            info.AddRange(problems);
        }

        if (notices.Count > 0)
        {
            info.Add(string.Empty);
            info.Add("Предупреждения:");
            info.AddRange(notices);
        }

        return string.Join("\n", info);
    }
}
