using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    /// <summary>Element id values read the same way on every Revit version the plugin supports.</summary>
    internal static class RevitElementId
    {
        public static long Long(ElementId id) => id.Value;

        /// <summary>The value as an int, as built-in category and parameter ids (all negative ints) are compared.</summary>
        public static int RawInt(ElementId id) => (int)id.Value;

        /// <summary>The value as an int; no id reads as the invalid id's -1.</summary>
        public static int Int(ElementId id) => id == null ? -1 : (int)id.Value;

        public static ElementId FromLong(long value) => new ElementId(value);
    }
}
