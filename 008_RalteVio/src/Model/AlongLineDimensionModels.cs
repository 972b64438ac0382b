/*
 * Serializable settings for along-line dimensioning. AlongLineDimensionSettings holds named
 * AlongLineDimensionProfile objects, and each profile holds per-category AlongLineDimensionRule
 * entries plus an optional reference mode. A settings object built with new already contains one
 * default profile whose name equals the LastProfile default, so LastProfile names an existing
 * profile from the start.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    [DataContract]
    public sealed class AlongLineDimensionRule
    {
        /// <summary>
        /// Omitted from output when null, as for the two rules in CreateDefault that carry only a
        /// CategoryName.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string CategoryKey { get; set; }

        [DataMember]
        public string CategoryName { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool UseSurfaces { get; set; }

        [DataMember]
        public bool UseAxis { get; set; }
    }

    [DataContract]
    public sealed class AlongLineDimensionProfile
    {
        [DataMember]
        public string Name { get; set; } = "Стандартная";

        [DataMember]
        public List<AlongLineDimensionRule> Rules { get; set; } = new List<AlongLineDimensionRule>();

        /// <summary>
        /// Nullable and omitted when null, so a stored profile may leave the mode unset;
        /// CreateDefault sets Axis.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public AlongLineReferenceMode? ReferenceMode { get; set; }

        /// <summary>Стандартный профиль: стены и оси «По оси».</summary>
        public static AlongLineDimensionProfile CreateDefault()
        {
            // Each call builds a new instance holding two keyed rules and two name-only rules with
            // English names. A keyed rule's key is "BIC:" followed by the numeric category value.
            // All four rules are enabled with UseAxis on and UseSurfaces left false.
            return new AlongLineDimensionProfile
            {
                ReferenceMode = AlongLineReferenceMode.Axis,
                Rules = new List<AlongLineDimensionRule>
                {
                    new AlongLineDimensionRule { CategoryKey = "BIC:" + (long)BuiltInCategory.OST_Walls, CategoryName = "Стены", Enabled = true, UseAxis = true },
                    new AlongLineDimensionRule { CategoryKey = "BIC:" + (long)BuiltInCategory.OST_Grids, CategoryName = "Оси", Enabled = true, UseAxis = true },
                    new AlongLineDimensionRule { CategoryName = "Walls", Enabled = true, UseAxis = true },
                    new AlongLineDimensionRule { CategoryName = "Grids", Enabled = true, UseAxis = true }
                }
            };
        }
    }

    [DataContract]
    public sealed class AlongLineDimensionSettings
    {
        /// <summary>
        /// These initializers run only for objects created with new; DataContract deserialization
        /// does not run them, so a loaded object gets these values only from the stored data.
        /// </summary>
        [DataMember]
        public string LastProfile { get; set; } = "Стандартная";

        [DataMember]
        public bool RepeatUntilEscape { get; set; } = true;

        [DataMember]
        public bool SuppressZeroSegments { get; set; } = true;

        [DataMember]
        public List<AlongLineDimensionProfile> Profiles { get; set; } = new List<AlongLineDimensionProfile>
        {
            AlongLineDimensionProfile.CreateDefault()
        };
    }
}
