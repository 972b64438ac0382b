using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    /// <summary>The typical-floor groups of the building. Keep the Order values.</summary>
    [DataContract]
    public class TypicalFloorSettings
    {
        [DataMember(Order = 1)]
        public List<TypicalFloorGroup> Groups { get; set; } = new List<TypicalFloorGroup>();
    }

    /// <summary>
    /// Floors built alike: only the calculation floor is calculated, and its result counts Multiplier times
    /// (the number of floors in the group).
    /// </summary>
    [DataContract]
    public class TypicalFloorGroup
    {
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        /// <summary>Level names as the AR model names them.</summary>
        [DataMember(Order = 3)]
        public List<string> LevelNames { get; set; } = new List<string>();

        [DataMember(Order = 4)]
        public string CalculationLevelName { get; set; }

        [DataMember(Order = 5)]
        public int Multiplier { get; set; } = 1;

        [DataMember(Order = 6)]
        public bool IsActive { get; set; } = true;
    }
}
