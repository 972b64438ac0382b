using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// A placed room of the AR model as the heat-loss windows list it. LevelName is the normalised level
    /// name ("План 2 этажа"), OriginalLevelName the level as the model names it; Area in m², Volume in m³.
    /// </summary>
    public class RoomInfo
    {
        public ElementId Id { get; set; }
        public string UniqueId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string LevelName { get; set; }
        public string NormalizedLevelName { get; set; }
        public string OriginalLevelName { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }

        /// <summary>
        /// One room across runs: number, name and level, trimmed and joined by "||" ("101||Кухня||План 1 этажа"),
        /// a blank name or level as "&lt;БЕЗ ИМЕНИ&gt;". Three parts, so it never equals a name-and-level key.
        /// </summary>
        public static string BuildInstanceKey(string number, string name, string levelName)
        {
            return (number ?? string.Empty).Trim() + "||" + RoomBuildingUse.NormalizeKey(name) + "||" + RoomBuildingUse.NormalizeKey(levelName);
        }
    }
}
