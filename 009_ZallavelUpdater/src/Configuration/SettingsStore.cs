/*
 * Holds the updater settings in memory and in settings.json behind one lock. Current hands out a
 * copy, so edits to it take effect only when passed to Save, while Update changes the live
 * instance under the lock. Every write normalizes the values, writes a temporary file and swaps it
 * in. Load must run before Current reflects what is on disk.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallavel.Updater.Configuration;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly object _gate = new();
    private UpdaterSettings _current = new();

    public UpdaterSettings Current
    {
        get
        {
            // Every field is a value type or a string, so the copy shares no mutable state with
            // the stored instance.
            lock (_gate)
                return Clone(_current);
        }
    }

    public void Load()
    {
        lock (_gate)
        {
            AppPaths.EnsureLayout();
            // On first run, the defaults are written out to create the file.
            if (!File.Exists(AppPaths.SettingsPath))
            {
                _current = new UpdaterSettings();
                SaveUnlocked(_current);
                return;
            }

            try
            {
                var json = File.ReadAllText(AppPaths.SettingsPath);
                // A file containing JSON null also gives defaults; Normalize repairs values that
                // are out of range.
                _current = JsonSerializer.Deserialize<UpdaterSettings>(json, JsonOptions) ?? new UpdaterSettings();
                Normalize(_current);
            }
            catch
            {
                // An unreadable or malformed file gives defaults in memory only; the file on disk
                // stays unchanged until the next Save or Update.
                _current = new UpdaterSettings();
            }
        }
    }

    public void Save(UpdaterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_gate)
        {
            // This normalizes the caller's object too, then stores a copy so the caller's later
            // edits don't leak in.
            Normalize(settings);
            _current = Clone(settings);
            SaveUnlocked(_current);
        }
    }

    public void Update(Action<UpdaterSettings> mutate)
    {
        lock (_gate)
        {
            // If mutate throws, its partial changes stay in memory and are not saved.
            mutate(_current);
            Normalize(_current);
            SaveUnlocked(_current);
        }
    }

    private void SaveUnlocked(UpdaterSettings settings)
    {
        Directory.CreateDirectory(AppPaths.SettingsDir);
        var path = AppPaths.SettingsPath;
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
        // Replace needs an existing destination and keeps no backup copy, so a first save uses
        // Move instead.
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    private static void Normalize(UpdaterSettings s)
    {
        // For example, an interval of 6 becomes 4 and a MaxBackups of 0 becomes 3; all trailing
        // slashes are trimmed from the URL.
        if (s.CheckIntervalHours is not (1 or 4 or 12 or 24))
            s.CheckIntervalHours = 4;
        if (s.MaxBackups < 1)
            s.MaxBackups = 3;
        if (string.IsNullOrWhiteSpace(s.Channel))
            s.Channel = "stable";
        if (string.IsNullOrWhiteSpace(s.Theme))
            s.Theme = "System";
        if (string.IsNullOrWhiteSpace(s.ManifestBaseUrl))
            s.ManifestBaseUrl = "https://updates.example/downloads/updater";
        s.ManifestBaseUrl = s.ManifestBaseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Every property must be listed here, or it is lost through Current and Save.
    /// </summary>
    private static UpdaterSettings Clone(UpdaterSettings s) => new()
    {
        CheckIntervalHours = s.CheckIntervalHours,
        AutoDownload = s.AutoDownload,
        AutoInstallAfterRevitClose = s.AutoInstallAfterRevitClose,
        LaunchWithWindows = s.LaunchWithWindows,
        NotifyNewVersions = s.NotifyNewVersions,
        NotifyAfterInstall = s.NotifyAfterInstall,
        Channel = s.Channel,
        Theme = s.Theme,
        LastCheckUtc = s.LastCheckUtc,
        LastKnownRemoteVersion = s.LastKnownRemoteVersion,
        ManifestBaseUrl = s.ManifestBaseUrl,
        MaxBackups = s.MaxBackups
    };
}
