/*
 * Computes every filesystem location the updater uses. Downloads, backups, logs and the app folder
 * go under the local ZALLAVEL folder, settings go under the roaming one, and Revit add-ins go
 * under roaming Autodesk\Revit\Addins. Each property rebuilds its path on every access. For
 * example, PluginDir("2024") gives Addins\2024\RALTEVIO, and AddinPath("2024") gives the
 * RALTEVIO.addin file beside it.
 */
using System;
using System.IO;

namespace Zallavel.Updater.Configuration;

public static class AppPaths
{
    public static string LocalRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALLAVEL");

    public static string RoamingRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALLAVEL");

    public static string UpdaterAppDir => Path.Combine(LocalRoot, "Apps", "Updater");
    public static string UpdatesRoot => Path.Combine(LocalRoot, "Updates");
    public static string BackupsRoot => Path.Combine(LocalRoot, "Backups");
    public static string LogsRoot => Path.Combine(LocalRoot, "Logs", "Updater");

    public static string SettingsDir => Path.Combine(RoamingRoot, "Updater");
    public static string SettingsPath => Path.Combine(SettingsDir, "settings.json");
    public static string PendingStatePath => Path.Combine(UpdatesRoot, "ZALLAVEL.BIM", "pending.json");

    public static string RevitAddinsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

    public static string PluginDir(string revitYear) =>
        Path.Combine(RevitAddinsRoot, revitYear, "RALTEVIO");

    public static string AddinPath(string revitYear) =>
        Path.Combine(RevitAddinsRoot, revitYear, "RALTEVIO.addin");

    public static string ProductUpdateDir(string product, string version) =>
        Path.Combine(UpdatesRoot, product, version);

    /// <summary>
    /// One backup folder per product, version and Revit year, for example
    /// Backups\product\version\2024.
    /// </summary>
    public static string ProductBackupDir(string product, string version, string revitYear) =>
        Path.Combine(BackupsRoot, product, version, revitYear);

    /// <summary>
    /// Creates only the shared roots; per-product, per-version and add-in folders are not created
    /// here. CreateDirectory does nothing for folders that already exist.
    /// </summary>
    public static void EnsureLayout()
    {
        Directory.CreateDirectory(UpdaterAppDir);
        Directory.CreateDirectory(UpdatesRoot);
        Directory.CreateDirectory(BackupsRoot);
        Directory.CreateDirectory(LogsRoot);
        Directory.CreateDirectory(SettingsDir);
    }
}
