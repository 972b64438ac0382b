using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// Persists the typical-floor groups as JSON in the user's roaming application data folder, beside the other
/// heat-loss settings.
/// </summary>
public class TypicalFloorSettingsService
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HeatLossPlugin", "typical_floor_settings.json");

    /// <summary>A missing, unreadable or malformed file gives no groups.</summary>
    public TypicalFloorSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new TypicalFloorSettings();
            }

            using var stream = File.OpenRead(SettingsPath);
            var settings = new DataContractJsonSerializer(typeof(TypicalFloorSettings)).ReadObject(stream) as TypicalFloorSettings;
            // The serializer runs no initializers: a file without groups gives null.
            return new TypicalFloorSettings { Groups = settings?.Groups?.Where(g => g != null).ToList() ?? new List<TypicalFloorGroup>() };
        }
        catch
        {
            return new TypicalFloorSettings();
        }
    }

    public void Save(TypicalFloorSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        using var stream = File.Create(SettingsPath);
        new DataContractJsonSerializer(typeof(TypicalFloorSettings)).WriteObject(stream, settings ?? new TypicalFloorSettings());
    }
}
