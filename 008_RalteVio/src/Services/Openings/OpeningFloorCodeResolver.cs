using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Services.Openings;

/// <summary>
/// Этаж/уровень отверстия в формате целочисленного кода этажа.
/// Номер в имени уровня трактуется как код этажа.
/// </summary>
internal static partial class OpeningFloorCodeResolver
{
    private static readonly LevelNormalizationService LevelNames = new();

    /// <summary>
    /// Код этажа (int, InvariantCulture) для точки вставки/элемента. Пустая строка — уровень не определён.
    /// </summary>
    public static string Resolve(Document doc, XYZ point, Element host = null)
    {
        var level = FindLevel(doc, point, host);
        return FormatLevelCode(level?.Name);
    }

    public static Level FindLevel(Document doc, XYZ point, Element host = null)
    {
        if (doc == null)
        {
            return null;
        }

        // The host element's own level takes priority over any elevation lookup from the point.
        var byElement = GetElementLevel(doc, host);
        if (byElement != null)
        {
            return byElement;
        }

        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .ToList();
        if (levels.Count == 0)
        {
            return null;
        }

        if (point == null)
        {
            return levels.First();
        }

        // The 0.000001 tolerance lets a point lying exactly on a level's elevation belong to that
        // level despite floating error.
        return levels
            .Where(l => l.Elevation <= point.Z + 0.000001)
            .OrderByDescending(l => l.Elevation)
            .FirstOrDefault() ?? levels.First();
    }

    /// <summary>
    /// Номер этажа из имени уровня.
    /// Пустая строка — номер в имени не найден.
    /// </summary>
    public static string FormatLevelCode(string levelName)
    {
        if (string.IsNullOrWhiteSpace(levelName))
        {
            return string.Empty;
        }

        var floorIndex = LevelNames.GetFloorIndex(levelName);
        // int.MinValue is the "no floor number" marker from GetFloorIndex, so it maps to an empty
        // string.
        return floorIndex != int.MinValue
            ? floorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
    }

}
