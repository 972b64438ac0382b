using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    /// <summary>
    /// Rooms left out of the heat-loss calculation, by room name, by name on a level, or one by one
    /// (RoomInfo.BuildInstanceKey), and the building use set per group. Keep the Order values.
    /// </summary>
    [DataContract]
    public class RoomExclusionSettings
    {
        /// <summary>One of RoomExclusionGroupingModes.</summary>
        [DataMember(Order = 1)]
        public string GroupingMode { get; set; } = RoomExclusionGroupingModes.RoomName;

        [DataMember(Order = 2)]
        public List<string> ExcludedRoomTypes { get; set; } = new List<string>();

        [DataMember(Order = 3)]
        public List<RoomTypeLevelPair> ExcludedRoomTypeLevelPairs { get; set; } = new List<RoomTypeLevelPair>();

        [DataMember(Order = 4)]
        public List<string> ExcludedRoomInstanceKeys { get; set; } = new List<string>();

        /// <summary>Keyed by the group key of the grouping it was set in (see RoomGroupItem.GroupKey).</summary>
        [DataMember(Order = 5)]
        public List<RoomBuildingUseAssignment> BuildingUseAssignments { get; set; } = new List<RoomBuildingUseAssignment>();
    }

    [DataContract]
    public class RoomTypeLevelPair
    {
        [DataMember(Order = 1)]
        public string RoomType { get; set; }

        [DataMember(Order = 2)]
        public string LevelName { get; set; }
    }
}
