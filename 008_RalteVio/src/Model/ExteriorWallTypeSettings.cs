/*
 * Persisted settings for picking exterior wall types from a link: link name, chosen type names,
 * keyword list and tolerance.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RalteVio.Model
{
    [DataContract]
    public class ExteriorWallTypeSettings
    {
        [DataMember(Order = 1)]
        public string SelectedLinkName { get; set; }

        [DataMember(Order = 2)]
        public List<string> SelectedWallTypeNames { get; set; } = new List<string>();

        /// <summary>
        /// DataContractSerializer skips initializers, so members absent from stored data come back
        /// null or zero.
        /// </summary>
        [DataMember(Order = 3)]
        public List<string> AutoKeywords { get; set; } = new List<string>
        {
            "(ГКЛВ)",
            "минвата",
            "minwool",
            "mineral wool",
            "утепл",
            "утеплитель"
        };

        [DataMember(Order = 4)]
        public double ToleranceMm { get; set; } = 100.0;
    }
}
