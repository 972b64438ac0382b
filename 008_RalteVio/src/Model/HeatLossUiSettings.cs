/*
 * Persisted heat-loss inputs: outdoor temperature, floor count, infiltration and general
 * coefficients, internal gains per square metre, NamedDoubleValue lists for room temperatures and
 * construction K values, building use, and level-name lists for residential and commercial levels.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RalteVio.Model
{
    [DataContract]
    public class HeatLossUiSettings
    {
        /// <summary>
        /// These defaults apply to new instances only; DataContractSerializer skips initializers,
        /// so members missing from stored data come back as 0, false or null.
        /// </summary>
        [DataMember(Order = 1)]
        public double OutdoorTemperature { get; set; } = -20.1;

        [DataMember(Order = 2)]
        public int BuildingFloorsCount { get; set; } = 6;

        [DataMember(Order = 3)]
        public double DefaultInfiltrationCoefficient { get; set; } = 1.0;

        [DataMember(Order = 4)]
        public double KitchenInfiltrationCoefficient { get; set; } = 1.0;

        [DataMember(Order = 5)]
        public double GeneralCoefficient { get; set; } = 1.0;

        [DataMember(Order = 6)]
        public double InternalGainsPerM2 { get; set; } = 10.0;

        [DataMember(Order = 7)]
        public List<NamedDoubleValue> RoomTemperatures { get; set; } = new List<NamedDoubleValue>();

        [DataMember(Order = 8)]
        public List<NamedDoubleValue> ConstructionKValues { get; set; } = new List<NamedDoubleValue>();

        /// <summary>
        /// Holds a RoomBuildingUse value; passing it through RoomBuildingUse.Normalize turns null
        /// or unknown text into Housing.
        /// </summary>
        [DataMember(Order = 9)]
        public string BuildingUseType { get; set; } = RoomBuildingUse.Housing;

        [DataMember(Order = 10)]
        public List<string> ResidentialLevelNames { get; set; } = new List<string>();

        [DataMember(Order = 11)]
        public List<string> CommercialLevelNames { get; set; } = new List<string>();
    }
}
