/*
 * Stores task-creation preferences as JSON in the plugin's user data directory using
 * DataContractJsonSerializer. Load falls back to defaults, and Save writes a complete temp file
 * before moving it over the target.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using RalteVio.Model;

namespace RalteVio.Services;

internal sealed class TaskCreatePreferencesStore
{
    private readonly string _path = Path.Combine(PluginPaths.UserDataDirectory, "task-create-prefs.json");

    public TaskCreatePreferences Load()
    {
        try
        {
            if (!File.Exists(_path)) return new TaskCreatePreferences();
            using var stream = File.OpenRead(_path);
            return (TaskCreatePreferences?)new DataContractJsonSerializer(typeof(TaskCreatePreferences)).ReadObject(stream)
                   ?? new TaskCreatePreferences();
        }
        catch
        {
            return new TaskCreatePreferences();
        }
    }

    public void Save(TaskCreatePreferences value)
    {
        value ??= new TaskCreatePreferences();
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? PluginPaths.UserDataDirectory);
        // A unique name per call keeps concurrent saves from sharing a temp file.
        var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = File.Create(temp))
            new DataContractJsonSerializer(typeof(TaskCreatePreferences)).WriteObject(stream, value);

        if (File.Exists(_path))
        {
            // Replace keeps the previous file as a .bak; if it throws, the old file is deleted and
            // the temp moved in.
            try { File.Replace(temp, _path, _path + ".bak", ignoreMetadataErrors: true); }
            catch { File.Delete(_path); File.Move(temp, _path); }
        }
        else
        {
            File.Move(temp, _path);
        }
    }
}
