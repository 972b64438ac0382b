using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    /// <summary>Element id values read the same way on every Revit version the plugin supports.</summary>
    internal static class RevitElementId
    {
        public static long Long(ElementId id) => id.Value;

        public static int RawInt(ElementId id) => (int)id.Value;

        public static ElementId FromLong(long value) => new ElementId(value);
    }
}
