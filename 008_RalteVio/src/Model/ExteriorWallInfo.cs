/*
 * Describes one exterior wall found for a room: wall and room ids, level, width, height, area and
 * orientation, flags named after the rules that matched it, the linked wall type name, the source
 * room and a reason text.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public class ExteriorWallInfo
    {
        /// <summary>
        /// Both ids default to InvalidElementId rather than null.
        /// </summary>
        public ElementId WallId { get; set; } = ElementId.InvalidElementId;
        public string WallUniqueId { get; set; }
        public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
        public string RoomNumber { get; set; }
        public string RoomName { get; set; }
        public string LevelName { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Area { get; set; }
        public string Orientation { get; set; }
        public bool IsFromLoggia { get; set; }
        public bool IsFromLinkedExteriorWallTypeRule { get; set; }
        public string LinkedWallTypeName { get; set; }
        public bool IsPuiBasementSpecialRule { get; set; }
        public bool IsStainedGlassWall { get; set; }
        public string SourceRoomNumber { get; set; }
        public string SourceRoomName { get; set; }
        public string DetectionReason { get; set; }
    }
}
