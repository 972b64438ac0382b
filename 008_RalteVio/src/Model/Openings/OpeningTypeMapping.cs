/*
 * Defines the data-contract types for opening settings that OpeningsConfigStore serialises to
 * JSON. A root holds named profiles and the id of the active one, and each profile carries
 * placement modes plus lists of type and tag mappings. Each mapping identifies its two element
 * types by symbol unique id plus family and type names. CreateDefault builds five named profiles
 * with the first active. GetActiveProfile resolves ActiveProfileId against Profiles, repairing the
 * root when the list is empty or the id matches nothing.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

namespace RalteVio.Model.Openings
{
    /// <summary>
    /// Pairs a source type with a target type, each side identified by unique id plus family and
    /// type names.
    /// </summary>
    [DataContract]
    public sealed class OpeningTypeMapping
    {
        [DataMember]
        public string SourceSymbolUniqueId { get; set; } = string.Empty;

        [DataMember]
        public string SourceFamilyName { get; set; } = string.Empty;

        [DataMember]
        public string SourceTypeName { get; set; } = string.Empty;

        [DataMember]
        public string TargetSymbolUniqueId { get; set; } = string.Empty;

        [DataMember]
        public string TargetFamilyName { get; set; } = string.Empty;

        [DataMember]
        public string TargetTypeName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Links an opening type to a tag type, using the same unique-id, family and type-name fields
    /// as OpeningTypeMapping.
    /// </summary>
    [DataContract]
    public sealed class OpeningTagMapping
    {
        [DataMember]
        public string OpeningSymbolUniqueId { get; set; } = string.Empty;

        [DataMember]
        public string OpeningFamilyName { get; set; } = string.Empty;

        [DataMember]
        public string OpeningTypeName { get; set; } = string.Empty;

        [DataMember]
        public string TagSymbolUniqueId { get; set; } = string.Empty;

        [DataMember]
        public string TagFamilyName { get; set; } = string.Empty;

        [DataMember]
        public string TagTypeName { get; set; } = string.Empty;
    }

    [DataContract]
    public sealed class OpeningsProfile
    {
        /// <summary>
        /// New profiles get a fresh GUID in 'N' format, 32 hex digits without hyphens;
        /// GetActiveProfile matches it ignoring case.
        /// </summary>
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [DataMember]
        public string Name { get; set; } = "Пользовательская";

        /// <summary>
        /// Unset modes take the enum's zero value.
        /// </summary>
        [DataMember]
        public OpeningCoordinateMode CoordinateMode { get; set; }

        [DataMember]
        public OpeningDimensionMode DimensionMode { get; set; }

        [DataMember]
        public OpeningViewScope ViewScope { get; set; }

        [DataMember]
        public bool SelectedElementsOnly { get; set; }

        /// <summary>
        /// DataContractJsonSerializer does not run these initializers when reading, so a list or
        /// string missing from the JSON comes back null.
        /// </summary>
        [DataMember]
        public List<OpeningTypeMapping> InsertionMappings { get; set; } = new List<OpeningTypeMapping>();

        [DataMember]
        public List<OpeningTagMapping> TagMappings { get; set; } = new List<OpeningTagMapping>();

        [DataMember]
        public bool MergeDimensionChains { get; set; } = true;

        [DataMember]
        public string DimensionTypeUniqueId { get; set; } = string.Empty;

        [DataMember]
        public string DimensionTypeName { get; set; } = string.Empty;
    }

    [DataContract]
    public sealed class OpeningsConfigRoot
    {
        [DataMember]
        public string ActiveProfileId { get; set; } = string.Empty;

        [DataMember]
        public List<OpeningsProfile> Profiles { get; set; } = new List<OpeningsProfile>();

        /// <summary>
        /// Only the first profile sets ActiveProfileId, since the id is empty just on the first
        /// pass. The result therefore has five profiles with 'ОВ' active.
        /// </summary>
        public static OpeningsConfigRoot CreateDefault()
        {
            var root = new OpeningsConfigRoot();
            foreach (var name in new[] { "ОВ", "ВК", "ЭЛ", "СС", "Пользовательская" })
            {
                var profile = new OpeningsProfile { Name = name };
                root.Profiles.Add(profile);
                if (string.IsNullOrEmpty(root.ActiveProfileId))
                    root.ActiveProfileId = profile.Id;
            }
            return root;
        }

        /// <summary>
        /// Never returns null. An empty or null list is replaced by a fresh default set, and an id
        /// matching no profile is reset to the first profile's id, so calling this can change the
        /// root's state.
        /// </summary>
        public OpeningsProfile GetActiveProfile()
        {
            if (Profiles == null || Profiles.Count == 0)
            {
                var fresh = CreateDefault();
                Profiles = fresh.Profiles;
                ActiveProfileId = fresh.ActiveProfileId;
            }

            var active = Profiles.Find(p => string.Equals(p.Id, ActiveProfileId, StringComparison.OrdinalIgnoreCase));
            if (active != null)
                return active;

            ActiveProfileId = Profiles[0].Id;
            return Profiles[0];
        }
    }
}
