/*
 * Carries every setting for one export run as a data contract, so a job can be written out and
 * read back by a data contract serializer, with only members marked DataMember taking part. The
 * class has no logic: all members are plain get/set properties, the strings and the list start as
 * null, the flags as false, and only NwcFacetingFactor starts at a non-zero value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;

namespace ObsaNia
{
    /// <summary>
    /// DataContract makes serialization opt-in, so a property added later without DataMember would
    /// be left out of the serialized job.
    /// </summary>
    [DataContract]
    public sealed class ExportJob
    {
        [DataMember] public string Source { get; set; }
        [DataMember] public string ServerHost { get; set; }
        [DataMember] public string ServerUploadPath { get; set; }
        [DataMember] public string ResultPath { get; set; }
        [DataMember] public string ProgressPath { get; set; }
        [DataMember] public string RvtDestination { get; set; }
        [DataMember] public string NwcDestination { get; set; }
        [DataMember] public string View3dName { get; set; }
        [DataMember] public bool Detach { get; set; }

        [DataMember] public bool Clean { get; set; }
        [DataMember] public bool PurgeUnused { get; set; }
        [DataMember] public bool RemoveLinks { get; set; }
        [DataMember] public bool RemoveDwg { get; set; }
        [DataMember] public bool RemoveUnplacedRooms { get; set; }
        [DataMember] public bool RemoveUnusedViews { get; set; }
        [DataMember] public bool KeepSheetViewsOnly { get; set; }

        [DataMember] public bool ExportLinks { get; set; }

        /// <summary>
        /// No initializer, so KeepViewTypes is null unless it is set or present in the input, and
        /// code that enumerates it must handle null.
        /// </summary>
        [DataMember] public List<string> KeepViewTypes { get; set; }

        [DataMember] public bool IncludeRevitLinks { get; set; }
        [DataMember] public bool IncludeCadLinks { get; set; }
        [DataMember] public bool IncludeKeynotes { get; set; }
        [DataMember] public bool IncludeDecalImages { get; set; }
        [DataMember] public bool IncludeDwfMarkups { get; set; }
        [DataMember] public bool IncludeReports { get; set; }

        [DataMember] public bool UpgradeModels { get; set; }
        [DataMember] public bool DisableWorksets { get; set; }

        /// <summary>
        /// NwcCoordinates and NwcParameters are free strings, and no allowed values are checked
        /// here.
        /// </summary>
        [DataMember] public string NwcCoordinates { get; set; }

        [DataMember] public string NwcParameters { get; set; }
        [DataMember] public bool NwcConvertElementProperties { get; set; }
        [DataMember] public bool NwcConvertLights { get; set; }
        [DataMember] public bool NwcConvertLinkedCad { get; set; }
        [DataMember] public bool NwcDivideLevels { get; set; }
        [DataMember] public bool NwcExportElementIds { get; set; }
        [DataMember] public bool NwcExportParts { get; set; }
        [DataMember] public bool NwcExportRoomAttributes { get; set; }
        [DataMember] public bool NwcExportRoomGeometry { get; set; }
        [DataMember] public bool NwcExportUrls { get; set; }
        [DataMember] public bool NwcFindMissingMaterials { get; set; }
        /// <summary>
        /// Starts at 1.0 for a job built in code, unlike the other settings, which take their type
        /// defaults.
        /// </summary>
        [DataMember] public double NwcFacetingFactor { get; set; } = 1.0;
    }
}
