using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    /// <summary>Keywords of element type names that never count as envelope (insulation, facade finish, partitions).</summary>
    [DataContract]
    public class ElementTypeExclusionSettings
    {
        [DataMember(Order = 1)]
        public List<string> Keywords { get; set; } = new List<string>();
    }
}
