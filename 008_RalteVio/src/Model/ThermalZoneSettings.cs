using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    /// <summary>The thermal classes the user set apart from the automatic ones, by RoomInfo.BuildInstanceKey.</summary>
    [DataContract]
    public class ThermalZoneSettings
    {
        [DataMember(Order = 1)]
        public Dictionary<string, string> ClassByRoomKey { get; set; } = new Dictionary<string, string>();
    }
}
