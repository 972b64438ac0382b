/*
 * Installs the plugin per supported year with rollback, and detects and removes it. InstallYear
 * snapshots an existing install through BackupService, runs the install engine on the staging
 * folder, checks for a plugin DLL and prunes backups. Any failure restores the snapshot and
 * rethrows. Presence comes from plugin files or a per-user uninstall registry key. UninstallPlugin
 * removes each year's files, and only when all of them succeed does it remove that key and a
 * cached setup file.
 */
using System.IO;
using Zallavel.Install;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Update;

/// <summary>
/// First install / reinstall / uninstall of the plugin.
/// </summary>
public sealed class PluginInstaller
{
    private readonly FileLogger _log;
    private readonly BackupService _backup;
    /// <summary>
    /// This is the per-user uninstall registration key. HasInstalledPlugin counts its existence as
    /// an install, and UnregisterArp deletes its whole tree.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZALLAVEL.BIM";

    public PluginInstaller(FileLogger log, BackupService backup)
    {
        _log = log;
        _backup = backup;
    }

    /// <summary>Install or update the plugin for one supported Revit year, fetched from a prepared staging dir.</summary>
    public void InstallYear(string revitYear, string stagingYearDir, string product, string version, int maxBackups)
    {
        var target = AppPaths.PluginDir(revitYear);
        Directory.CreateDirectory(AppPaths.RevitAddinsRoot);
        Directory.CreateDirectory(Path.Combine(AppPaths.RevitAddinsRoot, revitYear));

        string? backupDir = null;
        try
        {
            // A snapshot is taken only when the plugin folder already exists, and it is tagged
            // with the version plus "-pre". On a first install backupDir stays null, so a failure
            // is rethrown with no rollback.
            if (Directory.Exists(target))
                backupDir = _backup.CreateBackup(product, version + "-pre", revitYear, target);

            PluginInstallEngine.InstallPreparedYear(stagingYearDir, revitYear);
            ValidateInstallation(target);
            // Pruning runs only after validation passes, so a failed install never deletes older
            // backups.
            _backup.Prune(product, maxBackups);
            _log.Info($"Installed {product} {version} for Revit {revitYear}");
        }
        catch (Exception ex)
        {
            _log.Error($"Install failed for Revit {revitYear}", ex);
            // If rollback itself throws, the caller gets an exception wrapping the rollback error.
            // Otherwise it gets one wrapping the original error and its message.
            if (backupDir != null)
            {
                try
                {
                    _backup.RestoreBackup(backupDir, revitYear);
                    _log.Info($"Rollback succeeded for Revit {revitYear}");
                }
                catch (Exception rb)
                {
                    _log.Error($"Rollback failed for Revit {revitYear}", rb);
                    throw new InvalidOperationException(
                        $"Не удалось установить обновление для Revit {revitYear}, и откат тоже завершился ошибкой. Откройте папку логов.", rb);
                }
            }
            throw new InvalidOperationException(
                $"Не удалось установить обновление для Revit {revitYear}: {ex.Message}", ex);
        }
    }

    public bool HasInstalledPlugin()
    {
        // Plugin files for any year skip the registry check. A registry access error counts as not
        // installed.
        if (PluginPaths.SupportedYears.Any(YearHasPluginFiles))
            return true;

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    public static bool YearHasPluginFiles(string revitYear)
    {
        return Directory.Exists(PluginPaths.PluginDir(revitYear))
            || File.Exists(PluginPaths.AddinPath(revitYear))
            || File.Exists(PluginPaths.ExportProcessorAddinPath(revitYear));
    }

    public void UninstallPlugin()
    {
        // Every year is attempted even after one fails, and the failed years are reported together
        // in one exception.
        var failed = new List<string>();
        foreach (var year in PluginPaths.SupportedYears)
        {
            if (!YearHasPluginFiles(year)) continue;
            try
            {
                RemoveYear(year);
                _log.Info($"Uninstalled ZALLAVEL.BIM for Revit {year}");
            }
            catch (Exception ex)
            {
                _log.Error($"Uninstall failed for Revit {year}", ex);
                failed.Add($"Revit {year}");
            }
        }

        // Throwing here skips the registry and cached-setup cleanup, so the uninstall entry
        // remains while any year's files remain and the uninstall can be retried.
        if (failed.Count > 0)
            throw new IOException(
                $"Не удалось удалить плагин: {string.Join(", ", failed)}. Закройте Revit и повторите.");

        UnregisterArp();
        TryDeleteCachedSetup();
        _log.Info("ZALLAVEL.BIM uninstalled. Updater left in place.");
    }

    private static void RemoveYear(string revitYear)
    {
        DeleteDirectoryIfExists(PluginPaths.PluginDir(revitYear));
        DeleteFileIfExists(PluginPaths.AddinPath(revitYear));
        DeleteFileIfExists(PluginPaths.ExportProcessorAddinPath(revitYear));
    }

    private void UnregisterArp()
    {
        try
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            _log.Info("ARP entry removed.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to remove ARP entry: {ex.Message}");
        }
    }

    private void TryDeleteCachedSetup()
    {
        var cached = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZALLAVEL", "BIM", "ZALLAVEL-BIM-Setup.exe");
        try
        {
            DeleteFileIfExists(cached);
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to delete cached setup: {ex.Message}");
        }
    }

    private static void DeleteFileIfExists(string path)
    {
        if (!File.Exists(path)) return;
        // Clearing attributes such as read-only lets the delete succeed on files marked that way.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    private static void DeleteDirectoryIfExists(string path)
    {
        if (!Directory.Exists(path)) return;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            // Attribute resets are per file and best effort. A file that still can't be removed
            // makes the recursive delete throw.
            try { File.SetAttributes(file, FileAttributes.Normal); } catch { /* best effort */ }
        }
        Directory.Delete(path, recursive: true);
    }

    private static void ValidateInstallation(string target)
    {
        // The live target is checked after the engine has run, and either DLL name counts as
        // valid. A throw here triggers the rollback in InstallYear.
        if (!Directory.Exists(target))
            throw new InvalidOperationException("Staging-папка пакета пуста.");
        if (!File.Exists(Path.Combine(target, "RALTEVIO.dll"))
            && !File.Exists(Path.Combine(target, "RALTEVIO.Loader.dll")))
            throw new InvalidOperationException("В пакете нет DLL плагина ZALLAVEL.BIM.");
    }
}
