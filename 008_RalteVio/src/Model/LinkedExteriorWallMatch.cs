/*
 * Records one linked wall matched to a host room: link and wall identity, wall type, target room,
 * normalized level name, overlap length, tolerance used and a reason text.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public class LinkedExteriorWallMatch
    {
        public string LinkName { get; set; }
        public string LinkedWallUniqueId { get; set; }
        public string LinkedWallTypeName { get; set; }
        public ElementId TargetRoomId { get; set; }
        public string TargetRoomNumber { get; set; }
        public string TargetRoomName { get; set; }
        public string NormalizedLevelName { get; set; }
        public double OverlapLength { get; set; }
        public double ToleranceMm { get; set; }
        public string DetectionReason { get; set; }
    }
}
