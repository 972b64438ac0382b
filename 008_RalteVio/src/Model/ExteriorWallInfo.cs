using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// Exterior wall portion assigned to a room. The Is* flags record which detection rule produced
    /// it. WallId and WallUniqueId are the element's ElementId and UniqueId.
    /// </summary>
    public class ExteriorWallInfo : EnvelopeElementInfo
    {
        public ElementId WallId { get => ElementId; set => ElementId = value; }
        public string WallUniqueId { get => UniqueId; set => UniqueId = value; }
    }
}
