/*
 * Finds a family type by its UniqueId and, failing that, by family and type name. The search runs
 * first in the given document and then, when searchLinks is set, in each loaded link document in
 * collector order, returning the first match. ResolveSymbol and StatusFor run the same two lookups
 * in the same order, so the returned type and the status label agree.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Services.Openings;

internal static class OpeningMappingResolver
{
    public static FamilySymbol FindSymbolByUniqueId(Document doc, string uniqueId, bool searchLinks)
    {
        if (doc == null || string.IsNullOrWhiteSpace(uniqueId))
        {
            return null;
        }

        // An element with this UniqueId that is not a FamilySymbol casts to null, and the search
        // goes on in links.
        var direct = doc.GetElement(uniqueId) as FamilySymbol;
        if (direct != null)
        {
            return direct;
        }

        if (!searchLinks)
        {
            return null;
        }

        foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            // Unloaded links return no document and are skipped through the null-conditional.
            var linked = link.GetLinkDocument()?.GetElement(uniqueId) as FamilySymbol;
            if (linked != null)
            {
                return linked;
            }
        }

        return null;
    }

    public static FamilySymbol FindSymbolByName(Document doc, string familyName, string typeName, BuiltInCategory? category, bool searchLinks)
    {
        if (doc == null || string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(typeName))
        {
            return null;
        }

        var symbol = FindInDoc(doc, familyName, typeName, category);
        if (symbol != null || !searchLinks)
        {
            return symbol;
        }

        foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linked = link.GetLinkDocument();
            if (linked == null)
            {
                continue;
            }

            symbol = FindInDoc(linked, familyName, typeName, category);
            if (symbol != null)
            {
                return symbol;
            }
        }

        return null;
    }

    /// <summary>
    /// healedUniqueId is set true only when the UniqueId lookup failed and the name lookup found a
    /// type.
    /// </summary>
    public static FamilySymbol ResolveSymbol(Document doc, string uniqueId, string familyName, string typeName, BuiltInCategory? category, bool searchLinks, out bool healedUniqueId)
    {
        healedUniqueId = false;
        var bySid = FindSymbolByUniqueId(doc, uniqueId, searchLinks);
        if (bySid != null)
        {
            return bySid;
        }

        var byName = FindSymbolByName(doc, familyName, typeName, category, searchLinks);
        if (byName != null)
        {
            healedUniqueId = true;
            return byName;
        }

        return null;
    }

    /// <summary>
    /// The label is "ОК" for a UniqueId match, "По имени" for a name-only match and "Не найден"
    /// when neither lookup finds the type.
    /// </summary>
    public static string StatusFor(Document doc, string uniqueId, string familyName, string typeName, BuiltInCategory? category, bool searchLinks)
    {
        if (FindSymbolByUniqueId(doc, uniqueId, searchLinks) != null)
        {
            return "ОК";
        }

        if (FindSymbolByName(doc, familyName, typeName, category, searchLinks) != null)
        {
            return "По имени";
        }

        return "Не найден";
    }

    private static FamilySymbol FindInDoc(Document doc, string familyName, string typeName, BuiltInCategory? category)
    {
        var q = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>();
        if (category.HasValue)
        {
            q = q.Where(s => s.Category != null && s.Category.BuiltInCategory == category.Value);
        }

        // Family and type names are compared ordinally, ignoring case. With several matches the
        // first in collector order wins, and when a category is given, types without a category
        // are excluded.
        return q.FirstOrDefault(s =>
            string.Equals(s.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(s.Name, typeName, StringComparison.OrdinalIgnoreCase));
    }
}
