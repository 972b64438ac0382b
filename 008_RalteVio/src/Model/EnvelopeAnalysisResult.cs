using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// The envelope detection's result: the items of each calculation room, the plain exterior wall segments
    /// they came from, and the diagnostic lines of the run.
    /// </summary>
    public class EnvelopeAnalysisResult
    {
        public Dictionary<ElementId, List<EnvelopeItemDto>> ItemsByRoom { get; } = new Dictionary<ElementId, List<EnvelopeItemDto>>();
        public List<ExteriorWallSegmentDto> ExteriorWallSegments { get; } = new List<ExteriorWallSegmentDto>();
        public List<string> Diagnostics { get; } = new List<string>();
    }

    /// <summary>One decision of the detection about an element of a room (ElementId as its integer text).</summary>
    public class DiagnosticRecord
    {
        public string ElementId { get; set; }
        public string ElementCategory { get; set; }
        public string ElementName { get; set; }
        public string LevelName { get; set; }
        public string RoomName { get; set; }
        public string RoomNumber { get; set; }
        public string Decision { get; set; }
        public string Reason { get; set; }
    }
}
