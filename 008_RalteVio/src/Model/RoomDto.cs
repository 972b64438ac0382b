/*
 * Carries one room's data as plain settable properties: its Revit id and location, level and floor
 * index, area, volume and height, and heating inputs such as inside temperature and the
 * infiltration and internal-gain switches.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public class RoomDto
    {
        public ElementId RoomId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string LevelName { get; set; }
        public int FloorIndex { get; set; }
        public double AreaM2 { get; set; }
        public double VolumeM3 { get; set; }
        public double HeightM { get; set; }
        public XYZ Location { get; set; }

        public double TemperatureInside { get; set; }
        public bool UseInfiltration { get; set; }
        public double InfiltrationCoefficient { get; set; }
        public bool UseInternalGains { get; set; }
        /// <summary>
        /// BuildingUse starts as "Жилье" unless a caller sets it; the other strings start null.
        /// </summary>
        public string BuildingUse { get; set; } = "Жилье";
    }
}
