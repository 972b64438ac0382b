using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Commands;

/// <summary>
/// Spot elevation types whose symbol is unset, or names a symbol that is gone, get the spot
/// elevation symbol of their own name, else the first one the project has, so that every mark the
/// command places shows its symbol. Runs inside the command's transaction.
/// </summary>
internal static class SpotElevationTypeBootstrap
{
    public static void ForceAssignSymbols(Document doc)
    {
        var symbols = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_SpotElevSymbols)
            .WhereElementIsElementType()
            .OrderBy(static symbol => symbol.Name)
            .ToList();
        if (symbols.Count == 0)
        {
            return;
        }

        foreach (DimensionType type in new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                     .Where(static type => type.StyleType == DimensionStyleType.SpotElevation))
        {
            Parameter symbol = type.get_Parameter(BuiltInParameter.SPOT_ELEV_SYMBOL);
            if (symbol == null || symbol.IsReadOnly || doc.GetElement(symbol.AsElementId()) != null)
            {
                continue;
            }

            Element match = symbols.FirstOrDefault(s => string.Equals(s.Name, type.Name, StringComparison.OrdinalIgnoreCase)) ?? symbols[0];
            symbol.Set(match.Id);
        }
    }
}
