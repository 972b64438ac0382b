/*
 * Mutable data holder pairing a floor from a linked model with its link context, host transform,
 * lookup keys and host bounding box.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    public class LinkedFloorGeometryInfo
    {
        public RevitLinkInstance Link { get; set; }
        public Document LinkDocument { get; set; }
        public Transform ToHost { get; set; }
        public Floor Floor { get; set; }
        public string GlobalKey { get; set; }
        public string NormalizedLevelName { get; set; }
        public BoundingBoxXYZ HostBoundingBox { get; set; }
    }
}
