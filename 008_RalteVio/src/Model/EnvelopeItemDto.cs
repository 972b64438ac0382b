using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    /// <summary>
    /// One envelope element of a room's heat-loss result: sizes in metres and square metres, K in W/(m²·°C),
    /// DeltaT in °C, the additions β as fractions and AddTotalCoefficient = 1 + Σβ; Quantity counts the like
    /// elements the row stands for.
    /// </summary>
    public class EnvelopeItemDto
    {
        public ElementId SourceElementId { get; set; } = ElementId.InvalidElementId;
        public string SourceUniqueId { get; set; }
        public ElementId HostElementId { get; set; } = ElementId.InvalidElementId;
        public string HostUniqueId { get; set; }
        public string ConstructionCode { get; set; }
        public string ConstructionName { get; set; }
        public string Orientation { get; set; }
        public int Quantity { get; set; } = 1;
        public double WidthM { get; set; }
        public double HeightM { get; set; }
        public double AreaM2 { get; set; }
        public double K { get; set; }
        public double DeltaT { get; set; }
        public double AddByOrientation { get; set; }
        public double AddByHeight { get; set; }
        public double AddByWind { get; set; }
        public double AddByTwoExternalWalls { get; set; }
        public double AddTotalCoefficient { get; set; } = 1;
        public bool IsFromLoggia { get; set; }
        public string SourceRoomNumber { get; set; }
        public string SourceRoomName { get; set; }
        public string DetectionReason { get; set; }
    }
}
