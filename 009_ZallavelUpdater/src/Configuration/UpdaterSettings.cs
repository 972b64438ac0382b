/*
 * Serializable settings whose defaults match the fallbacks used in SettingsStore.Normalize.
 * Channel and Theme are stored as text and read as enums through the ignored Parsed properties.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zallavel.Updater.Domain;

namespace Zallavel.Updater.Configuration;

public sealed class UpdaterSettings
{
    public int CheckIntervalHours { get; set; } = 4;
    public bool AutoDownload { get; set; } = true;
    public bool AutoInstallAfterRevitClose { get; set; } = true;
    public bool LaunchWithWindows { get; set; } = true;
    public bool NotifyNewVersions { get; set; } = true;
    public bool NotifyAfterInstall { get; set; } = true;
    public string Channel { get; set; } = "stable";
    public string Theme { get; set; } = "System";
    public DateTimeOffset? LastCheckUtc { get; set; }
    public string? LastKnownRemoteVersion { get; set; }
    public string ManifestBaseUrl { get; set; } = "https://updates.example/downloads/updater";
    public int MaxBackups { get; set; } = 3;

    /// <summary>
    /// Not written to the file; text is matched case-insensitively, and unrecognized text falls
    /// back to Stable.
    /// </summary>
    [JsonIgnore]
    public UpdateChannel ParsedChannel =>
        Enum.TryParse<UpdateChannel>(Channel, true, out var c) ? c : UpdateChannel.Stable;

    /// <summary>
    /// Text that is not a ThemePreference name falls back to System.
    /// </summary>
    [JsonIgnore]
    public ThemePreference ParsedTheme =>
        Enum.TryParse<ThemePreference>(Theme, true, out var t) ? t : ThemePreference.System;
}
