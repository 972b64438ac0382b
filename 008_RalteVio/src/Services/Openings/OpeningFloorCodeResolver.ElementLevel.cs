using Autodesk.Revit.DB;

namespace RalteVio.Services.Openings;

internal static partial class OpeningFloorCodeResolver
{
    /// <summary>
    /// The level the element stands on (a wall's base level, a floor's or an instance's level), else its host's
    /// for a hosted instance; null when there is none, so that FindLevel goes by the point's height.
    /// </summary>
    public static Level GetElementLevel(Document doc, Element element)
    {
        if (doc == null || element == null)
        {
            return null;
        }

        if (doc.GetElement(element.LevelId) is Level level)
        {
            return level;
        }

        return element is FamilyInstance { Host: { } host } && host != element
            ? GetElementLevel(doc, host)
            : null;
    }
}
