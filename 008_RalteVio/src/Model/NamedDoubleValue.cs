using System.Runtime.Serialization;

namespace RalteVio.Model
{
    /// <summary>A named number of the heat-loss settings (room temperature, construction K).</summary>
    [DataContract]
    public class NamedDoubleValue
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public double Value { get; set; }
    }
}
