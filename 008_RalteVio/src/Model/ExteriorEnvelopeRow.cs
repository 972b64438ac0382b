/*
 * Describes one element in the envelope report: its ids, category, type and level, the exterior
 * verdict with envelope type and detection method, area, length and height, the room it relates
 * to, host and package id, the related base wall, a review status and comment, and three plan
 * points.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public class ExteriorEnvelopeRow
    {
        public Element Element { get; set; }
        /// <summary>
        /// Element ids default to InvalidElementId rather than null, as do RoomId and
        /// BaseWallElementId below.
        /// </summary>
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; }
        public string Category { get; set; }
        public string TypeName { get; set; }
        public string LevelName { get; set; }
        public bool IsExterior { get; set; }
        /// <summary>
        /// Starts with fixed placeholder text, so an unclassified row never has a null envelope
        /// type.
        /// </summary>
        public string EnvelopeType { get; set; } = "Не определено";
        public double AreaM2 { get; set; }
        public double LengthM { get; set; }
        public double HeightM { get; set; }
        public string DetectionMethod { get; set; } = "Ручная проверка";
        public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
        public string RoomNumber { get; set; }
        public string RoomName { get; set; }
        public string Host { get; set; }
        public string PackageId { get; set; }
        public Element BaseWallElement { get; set; }
        public ElementId BaseWallElementId { get; set; } = ElementId.InvalidElementId;
        public string BaseWallUniqueId { get; set; }
        public string BaseWallTypeName { get; set; }
        public double BaseWallThicknessMm { get; set; }
        /// <summary>
        /// Status and DetectionMethod also start with placeholder text until set.
        /// </summary>
        public string Status { get; set; } = "Требует проверки";
        public string Comment { get; set; }
        /// <summary>
        /// These points stay null unless assigned.
        /// </summary>
        public XYZ HostCenter { get; set; }
        public XYZ AxisStart { get; set; }
        public XYZ AxisEnd { get; set; }
    }
}
