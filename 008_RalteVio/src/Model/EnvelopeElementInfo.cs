using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// One envelope element of a calculation room as the detection finds it: a wall portion, a window or a door,
    /// sizes in metres. HostElementId is an opening's wall; SourceRoom* is the room it was found from (a loggia
    /// for loggia elements), Room* the room it is assigned to.
    /// </summary>
    public class EnvelopeElementInfo
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; }
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public string HostUniqueId { get; set; }
        public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
        public ElementId TargetRoomId { get; set; } = ElementId.InvalidElementId;
        public string RoomNumber { get; set; }
        public string RoomName { get; set; }
        public string LevelName { get; set; }
        public string NormalizedLevelName { get; set; }
        public string ConstructionCode { get; set; }
        public string ConstructionName { get; set; }
        public EnvelopeConstructionType ConstructionType { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Area { get; set; }
        public string Orientation { get; set; }
        public bool IsExterior { get; set; }
        public bool IsFromLoggia { get; set; }
        public bool IsMerged { get; set; }
        public bool IsFromLinkedExteriorWallTypeRule { get; set; }
        public string LinkedWallTypeName { get; set; }
        public string LinkedWallUniqueId { get; set; }
        public bool IsPuiBasementSpecialRule { get; set; }
        public bool IsStainedGlassWall { get; set; }
        public string SourceRoomNumber { get; set; }
        public string SourceRoomName { get; set; }
        public string DetectionReason { get; set; }
    }
}
