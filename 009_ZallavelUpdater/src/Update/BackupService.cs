/*
 * Snapshots one year's plugin install into a backup folder, copies it back on demand, and trims
 * old snapshots per product. CreateBackup and RestoreBackup share one layout: a plugin subfolder
 * plus copies of two addin manifests. CopyDirectory is the recursive file copy used in both
 * directions.
 */
using System.IO;
using Zallavel.Install;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Update;

public sealed class BackupService
{
    private readonly FileLogger _log;

    public BackupService(FileLogger log) { _log = log; }

    public string CreateBackup(string product, string version, string revitYear, string pluginDirectory)
    {
        // An existing backup at this path is wiped first, so the new snapshot never merges with
        // older files.
        var backupDir = AppPaths.ProductBackupDir(product, version, revitYear);
        if (Directory.Exists(backupDir)) Directory.Delete(backupDir, recursive: true);
        Directory.CreateDirectory(backupDir);

        // Parts that don't exist are left out of the backup, and RestoreBackup then leaves the
        // matching live item untouched.
        if (Directory.Exists(pluginDirectory))
            CopyDirectory(pluginDirectory, Path.Combine(backupDir, "RALTEVIO"));

        var addin = AppPaths.AddinPath(revitYear);
        if (File.Exists(addin))
            File.Copy(addin, Path.Combine(backupDir, "RALTEVIO.addin"), overwrite: true);

        var export = PluginPaths.ExportProcessorAddinPath(revitYear);
        if (File.Exists(export))
            File.Copy(export, Path.Combine(backupDir, "ZALLAVEL Export Processor.addin"), overwrite: true);

        _log.Info($"Backup created: {backupDir}");
        return backupDir;
    }

    public void RestoreBackup(string backupDir, string revitYear)
    {
        var pluginBackup = Path.Combine(backupDir, "RALTEVIO");
        var target = AppPaths.PluginDir(revitYear);
        if (Directory.Exists(pluginBackup))
        {
            // Deleting first stops files that are absent from the backup from surviving next to
            // the restored ones.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            CopyDirectory(pluginBackup, target);
        }

        var addin = Path.Combine(backupDir, "RALTEVIO.addin");
        if (File.Exists(addin))
            File.Copy(addin, AppPaths.AddinPath(revitYear), overwrite: true);

        var export = Path.Combine(backupDir, "ZALLAVEL Export Processor.addin");
        if (File.Exists(export))
            File.Copy(export, PluginPaths.ExportProcessorAddinPath(revitYear), overwrite: true);

        _log.Info($"Backup restored for Revit {revitYear} from {backupDir}");
    }

    public void Prune(string product, int keep)
    {
        var productDir = Path.Combine(AppPaths.BackupsRoot, product);
        if (!Directory.Exists(productDir)) return;

        // Folders are sorted newest first, and Math.Max keeps at least one. For example, with five
        // folders, keep 0 deletes four and keep 3 deletes two.
        var dirs = Directory.GetDirectories(productDir)
            .Select(d => new DirectoryInfo(d))
            .OrderByDescending(d => d.LastWriteTimeUtc)
            .Skip(Math.Max(1, keep))
            .ToList();

        foreach (var d in dirs)
        {
            // A failure is only logged, so one locked folder doesn't stop the rest from being
            // pruned.
            try { d.Delete(recursive: true); _log.Info($"Pruned backup {d.FullName}"); }
            catch (Exception ex) { _log.Warn($"Failed to prune backup: {ex.Message}"); }
        }
    }

    public static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}
