/*
 * Describes one envelope element tied to a room: level and floor index, kind, origin, source
 * element ids as ints, endpoints, width and height, a facade point with an inward vector, stable
 * and geometry keys, assignment method and a dimension view name.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RalteVio.Model
{
    public class GostEnvelopeElementDto
    {
        public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
        public string LevelName { get; set; }
        public int FloorIndex { get; set; }
        public string Kind { get; set; }
        public string Origin { get; set; } = "FACADE";
        /// <summary>
        /// Get-only and pre-created, so callers add ids instead of assigning a list.
        /// </summary>
        public List<int> SourceElementIds { get; } = new List<int>();
        public XYZ Start { get; set; }
        public XYZ End { get; set; }
        public double WidthM { get; set; }
        public double HeightM { get; set; }
        public XYZ FacadePoint { get; set; }
        public XYZ Inward { get; set; }
        public string StableId { get; set; }
        public string GeometryKey { get; set; }
        public string AssignmentMethod { get; set; }
        public string DimensionViewName { get; set; }
    }
}
