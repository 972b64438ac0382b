/*
 * Collects the 3D views prepared for AR-KJ visual analysis and turns each into an
 * ArKjAnalysisViewInfo. FindPreparedViews derives the check kind and level of each view from its
 * name through ParseKind and ParseLevelName, so all three methods rely on the same "_Стены_" /
 * "_Плиты_" naming markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport;

internal static class ArKjAnalysisViewService
{
    public static List<ArKjAnalysisViewInfo> FindPreparedViews(Document document)
    {
        var result = new List<ArKjAnalysisViewInfo>();
        if (document == null)
            return result;

        const string prefix = "Визуальный анализ АР-КЖ";
        foreach (var view in new FilteredElementCollector(document)
                     .OfClass(typeof(View3D))
                     .Cast<View3D>())
        {
            // Templates and perspective views are skipped; the prefix may appear anywhere in the
            // name and is matched case-insensitively.
            if (view == null || view.IsTemplate || view.IsPerspective)
                continue;

            var name = view.Name ?? "";
            if (name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            // Every found view starts selected, and its id is stored as a long rather than an
            // ElementId.
            result.Add(new ArKjAnalysisViewInfo
            {
                ViewId = RevitElementId.Long(view.Id),
                ViewName = name,
                LevelName = ParseLevelName(name),
                Kind = ParseKind(name),
                IsSelected = true
            });
        }

        // Sorts by the enum order of Kind, then by level and view name with culture-aware,
        // case-insensitive comparison.
        return result
            .OrderBy(v => v.Kind)
            .ThenBy(v => v.LevelName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(v => v.ViewName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static ArKjCheckKind ParseKind(string viewName)
    {
        var name = viewName ?? "";
        // Underscore-delimited markers are tested before bare words. For "A_Плиты_Этаж Стены"
        // there is no "_Стены_", so the result is Floors even though "Стены" also appears. Names
        // with neither word give Mixed.
        if (name.IndexOf("_Стены_", StringComparison.OrdinalIgnoreCase) >= 0)
            return ArKjCheckKind.Walls;
        if (name.IndexOf("_Плиты_", StringComparison.OrdinalIgnoreCase) >= 0)
            return ArKjCheckKind.Floors;
        if (name.IndexOf("Стены", StringComparison.OrdinalIgnoreCase) >= 0)
            return ArKjCheckKind.Walls;
        if (name.IndexOf("Плит", StringComparison.OrdinalIgnoreCase) >= 0)
            return ArKjCheckKind.Floors;
        return ArKjCheckKind.Mixed;
    }

    public static string ParseLevelName(string viewName)
    {
        var name = viewName ?? "";
        foreach (var marker in new[] { "_Стены_", "_Плиты_" })
        {
            // The level is the trimmed text after the first marker found, so "X_Стены_ Этаж 1 "
            // gives "Этаж 1".
            var index = name.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
                return name.Substring(index + marker.Length).Trim();
        }

        // Without a marker, the text after the last underscore is used, so "A_B_Level 2" gives
        // "Level 2". A trailing underscore, or no underscore at all, returns the whole name.
        var lastUnderscore = name.LastIndexOf('_');
        if (lastUnderscore >= 0 && lastUnderscore < name.Length - 1)
            return name.Substring(lastUnderscore + 1).Trim();
        return name;
    }
}
