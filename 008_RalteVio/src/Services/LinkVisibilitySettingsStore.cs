using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace RalteVio.Services;

/// <summary>
/// Категории, применённые в «Видимости связей» последний раз (%APPDATA%\ZALLAVEL).
/// </summary>
internal static class LinkVisibilitySettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZALLAVEL",
        "link-visibility-settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file gives empty settings.
    /// </summary>
    public static LinkVisibilitySettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new LinkVisibilitySettings();
            using var stream = File.OpenRead(FilePath);
            return (LinkVisibilitySettings?)new DataContractJsonSerializer(typeof(LinkVisibilitySettings)).ReadObject(stream)
                ?? new LinkVisibilitySettings();
        }
        catch
        {
            return new LinkVisibilitySettings();
        }
    }

    /// <summary>Null saves defaults; the file is written through a temporary file, as the other stores do.</summary>
    public static void Save(LinkVisibilitySettings? value)
    {
        value ??= new LinkVisibilitySettings();
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = File.Create(temporaryPath))
            new DataContractJsonSerializer(typeof(LinkVisibilitySettings)).WriteObject(stream, value);
        if (File.Exists(path))
        {
            try { File.Replace(temporaryPath, path, path + ".bak", true); }
            catch { File.Delete(path); File.Move(temporaryPath, path); }
        }
        else
        {
            File.Move(temporaryPath, path);
        }
    }
}
