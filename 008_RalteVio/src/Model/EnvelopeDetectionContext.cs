using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RalteVio.Model
{
    /// <summary>
    /// The rooms one envelope detection works on: all placed rooms (neighbours and loggias), those calculated,
    /// those excluded, the loggias; MinWallSegmentLength in metres; thermal classes by integer room id.
    /// </summary>
    public class EnvelopeDetectionContext
    {
        public Document MainDocument { get; set; }
        public List<Room> AllRooms { get; set; } = new List<Room>();
        public List<Room> CalculationRooms { get; set; } = new List<Room>();
        public HashSet<ElementId> ExcludedRoomIds { get; set; } = new HashSet<ElementId>();
        public List<Room> ExcludedRooms { get; set; } = new List<Room>();
        public List<Room> LoggiaRooms { get; set; } = new List<Room>();
        public CalculationSettingsDto Settings { get; set; }
        public double MinWallSegmentLength { get; set; }
        public Dictionary<int, string> ThermalClassByRoomId { get; set; } = new Dictionary<int, string>();
    }
}
