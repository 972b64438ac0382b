/*
 * Persists room exclusion settings as JSON in the roaming application data folder, under
 * HeatLossPlugin. Deserialized and saved objects pass through Normalize, so they carry a grouping
 * mode and non-null lists.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services;

public class RoomExclusionSettingsService
{
    private static readonly string SettingsDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HeatLossPlugin");

    private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "room_exclusion_settings.json");

    /// <summary>
    /// Nothing saved yields null; unreadable or malformed files yield default settings instead of an
    /// error.
    /// </summary>
    public RoomExclusionSettings? Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }

            using var stream = File.OpenRead(SettingsPath);
            var serializer = new DataContractJsonSerializer(typeof(RoomExclusionSettings));
            // Content that does not cast to RoomExclusionSettings yields null, which Normalize
            // turns into fresh defaults.
            return Normalize(serializer.ReadObject(stream) as RoomExclusionSettings);
        }
        catch
        {
            return new RoomExclusionSettings();
        }
    }

    public void Save(RoomExclusionSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        // File.Create overwrites any earlier file. Normalize fills in the caller's own object, so
        // its null lists are replaced as well.
        using var stream = File.Create(SettingsPath);
        var serializer = new DataContractJsonSerializer(typeof(RoomExclusionSettings));
        serializer.WriteObject(stream, Normalize(settings));
    }

    private static RoomExclusionSettings Normalize(RoomExclusionSettings? settings)
    {
        settings ??= new RoomExclusionSettings();
        // A blank GroupingMode becomes "RoomName" and null lists become empty. Values already set
        // are left unchanged.
        if (string.IsNullOrWhiteSpace(settings.GroupingMode))
        {
            settings.GroupingMode = "RoomName";
        }

        settings.ExcludedRoomTypes ??= new List<string>();
        settings.ExcludedRoomTypeLevelPairs ??= new List<RoomTypeLevelPair>();
        settings.ExcludedRoomInstanceKeys ??= new List<string>();
        return settings;
    }
}
