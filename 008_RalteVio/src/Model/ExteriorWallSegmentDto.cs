/*
 * Carries one exterior wall segment of a room: room and source wall ids, start, end and midpoint,
 * orientation text, and width and height named in metres.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public class ExteriorWallSegmentDto
    {
        public ElementId RoomId { get; set; }
        public ElementId SourceWallId { get; set; }
        public XYZ Start { get; set; }
        public XYZ End { get; set; }
        public XYZ MidPoint { get; set; }
        public string Orientation { get; set; }
        public double WidthM { get; set; }
        public double HeightM { get; set; }
    }
}
