/*
 * Persisted Revit UI preferences: delete confirmations and protections, sync and local-copy
 * options, and paths and dates. Two methods clamp the stored numbers to usable values.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace RalteVio.Model
{
    [DataContract]
    public sealed class RevitUiSettings
    {
        /// <summary>
        /// ResolvedLocalCopyRetentionDays snaps the stored day count to the nearest of these
        /// values.
        /// </summary>
        public static readonly int[] LocalCopyRetentionPresets = new[] { 5, 7, 10, 14, 30 };

        [DataMember] public bool ConfirmDeleteGroupsAndAssemblies { get; set; }
        [DataMember] public bool ConfirmDeleteManyElements { get; set; }
        [DataMember] public bool ConfirmDeleteSheetedViews { get; set; }
        [DataMember] public bool ProtectSheetedSections { get; set; }
        [DataMember] public bool ProtectSheetedSchedules { get; set; }
        [DataMember] public bool RelinquishElementsAfterSync { get; set; }
        [DataMember] public bool SaveLocalCopyToAltDisk { get; set; }
        [DataMember] public int MassDeleteThreshold { get; set; } = 10;
        [DataMember] public bool ShowDeleteBreakdown { get; set; } = true;
        [DataMember] public bool ProtectSheetedFloorPlans { get; set; } = true;
        [DataMember] public bool StampLocalCopyOnConflict { get; set; } = true;
        [DataMember] public int LocalCopyRetentionDays { get; set; } = 14;
        [DataMember] public string PreviousRevitProjectPath { get; set; }
        [DataMember] public string LastLocalBackupCleanupDate { get; set; }

        /// <summary>
        /// Runs before stored members are read, restoring three defaults that the serializer would
        /// otherwise leave false or 0 when absent; MassDeleteThreshold and ShowDeleteBreakdown are
        /// not reset here, so they come back 0 and false when absent.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            ProtectSheetedFloorPlans = true;
            StampLocalCopyOnConflict = true;
            LocalCopyRetentionDays = 14;
        }

        /// <summary>
        /// Clamps to 1..100000, with values below 1 mapped to 10: 0 gives 10, 50 stays 50, 250000
        /// gives 100000.
        /// </summary>
        public int ResolvedMassDeleteThreshold()
        {
            var value = MassDeleteThreshold;
            if (value < 1) return 10;
            return value > 100000 ? 100000 : value;
        }

        /// <summary>
        /// OrderBy is stable, so ties go to the earlier preset: 20 gives distances 15, 13, 10, 6,
        /// 10 and picks 14; 12 ties 10 and 14 and picks 10.
        /// </summary>
        public int ResolvedLocalCopyRetentionDays()
        {
            return LocalCopyRetentionPresets
                .OrderBy(preset => Math.Abs(preset - LocalCopyRetentionDays))
                .First();
        }
    }
}
