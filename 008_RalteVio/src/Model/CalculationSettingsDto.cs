/*
 * Mutable settings holder with scalar defaults and string-keyed dictionaries for room
 * temperatures, construction K values, and per-room infiltration and internal-gain flags and
 * coefficients. Every collection and the nested ExteriorWallTypeSettings are created up front, so
 * a new object can be read or iterated without null checks. ConstructionKRow is a separate row
 * shape holding a code, a description and a K value.
 */
using System.Collections.Generic;

namespace RalteVio.Model
{
    public class CalculationSettingsDto
    {
        /// <summary>
        /// The dictionaries below start with no entries, so any per-room or per-construction value
        /// must be added before a lookup will find it.
        /// </summary>
        public double OutdoorTemperature { get; set; } = -20.1;
        public Dictionary<string, double> RoomTemperatures { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> ConstructionKValues { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, bool> RoomInfiltrationFlags { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, double> RoomInfiltrationCoefficients { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, bool> RoomInternalGainsFlags { get; set; } = new Dictionary<string, bool>();
        /// <summary>
        /// Per-room coefficients sit beside this default and KitchenInfiltrationCoefficient, both
        /// 1.0 unless changed.
        /// </summary>
        public double DefaultInfiltrationCoefficient { get; set; } = 1.0;
        public double KitchenInfiltrationCoefficient { get; set; } = 1.0;
        public double GeneralCoefficient { get; set; } = 1.0;
        public double InternalGainsPerM2 { get; set; } = 10.0;
        public string SelectedRevitLinkName { get; set; }
        public string ExcelOutputPath { get; set; }
        public string HostModelDisplayName { get; set; }
        /// <summary>Количество надземных этажей здания.</summary>
        public int BuildingFloorsCount { get; set; } = 6;
        public List<string> ExcludedElementTypeKeywords { get; set; } = new List<string>();
        public ExteriorWallTypeSettings ExteriorWallTypeSettings { get; set; } = new ExteriorWallTypeSettings();

        /// <summary>Назначение здания.</summary>
        public string BuildingUseType { get; set; } = "Жилье";

        /// <summary>Ручные назначения помещений.</summary>
        public List<RoomBuildingUseAssignment> RoomBuildingUseAssignments { get; set; } = new List<RoomBuildingUseAssignment>();

        /// <summary>Списки имён уровней для правил назначения (жилые/коммерческие).</summary>
        public List<string> ResidentialLevelNames { get; set; } = new List<string>();
        /// <summary>
        /// Starts empty, like ResidentialLevelNames, so a new object lists no levels for either
        /// rule set.
        /// </summary>
        public List<string> CommercialLevelNames { get; set; } = new List<string>();
    }

    public class ConstructionKRow
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public double K { get; set; }
    }
}
