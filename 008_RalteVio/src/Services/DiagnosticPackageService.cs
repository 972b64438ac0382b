/*
 * Builds a zip diagnostic bundle in a folder on the user's desktop and returns its path. Create
 * writes a system summary entry through AddText, then copies the pending-tasks file and each
 * top-level .log file from the plugin's user data folder through CopyIfExists. A missing file or
 * data folder is skipped rather than reported.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RalteVio.Services;

internal sealed class DiagnosticPackageService
{
    public string Create()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZALLAVEL Diagnostics");
        Directory.CreateDirectory(folder);
        // The name carries local time to the second, so bundles made at different times sort by
        // name.
        var path = Path.Combine(folder, "ZALLAVEL-BIM-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
        // Disposing the archive at method exit writes the zip's central directory, after the path
        // is already chosen for return.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        AddText(archive, "system.txt", "Product: ZALLAVEL BIM" + Environment.NewLine +
                                         "Version: " + AppInfo.FullAssemblyVersion + Environment.NewLine +
                                         "Compatibility: Revit 2021–2026" + Environment.NewLine +
                                         "Windows: " + Environment.OSVersion + Environment.NewLine +
                                         ".NET: " + Environment.Version + Environment.NewLine +
                                         "Machine: " + Environment.MachineName + Environment.NewLine +
                                         "Created: " + DateTimeOffset.Now.ToString("O"));
        CopyIfExists(archive, Path.Combine(PluginPaths.UserDataDirectory, "pending-tasks.json"), "pending-tasks.json");
        // GetFiles is not recursive, so logs in subfolders are left out.
        foreach (var log in Directory.Exists(PluginPaths.UserDataDirectory) ? Directory.GetFiles(PluginPaths.UserDataDirectory, "*.log") : Array.Empty<string>())
        {
            CopyIfExists(archive, log, "logs/" + Path.GetFileName(log));
        }
        return path;
    }

    private static void AddText(ZipArchive archive, string name, string value)
    {
        // The encoding omits a byte order mark. Disposing the writer closes the entry stream,
        // which Create mode requires before the next entry is opened.
        using var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(value);
    }

    private static void CopyIfExists(ZipArchive archive, string path, string name)
    {
        if (!File.Exists(path)) return;
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var source = File.OpenRead(path);
        using var destination = entry.Open();
        source.CopyTo(destination);
    }
}
