using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// Persists the thermal classes set by hand as JSON in the user's roaming application data folder, beside the
/// other heat-loss settings.
/// </summary>
public class ThermalZoneSettingsService
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HeatLossPlugin", "thermal_zone_settings.json");

    /// <summary>A missing, unreadable or malformed file gives no classes set by hand.</summary>
    public ThermalZoneSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new ThermalZoneSettings();
            }

            using var stream = File.OpenRead(SettingsPath);
            var settings = new DataContractJsonSerializer(typeof(ThermalZoneSettings)).ReadObject(stream) as ThermalZoneSettings;
            return new ThermalZoneSettings { ClassByRoomKey = settings?.ClassByRoomKey ?? new Dictionary<string, string>() };
        }
        catch
        {
            return new ThermalZoneSettings();
        }
    }

    public void Save(ThermalZoneSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        using var stream = File.Create(SettingsPath);
        new DataContractJsonSerializer(typeof(ThermalZoneSettings)).WriteObject(stream, settings ?? new ThermalZoneSettings());
    }
}
