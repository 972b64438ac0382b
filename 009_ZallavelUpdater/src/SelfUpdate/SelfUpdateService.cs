/*
 * Reports the running updater's own version, compares it with the updater version in a manifest,
 * and applies a newer package. Applying downloads the zip into a per-version staging folder,
 * checks it against the expected SHA-256 and extracts it fresh. It then starts a separate
 * bootstrapper process with the extracted source, the current install folder, the executable to
 * relaunch and this process id. The method returns as soon as the bootstrapper has started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Logging;
using Zallavel.Updater.Networking;
using Zallavel.Updater.Update;

namespace Zallavel.Updater.SelfUpdate;

public sealed class SelfUpdateService
{
    private readonly FileLogger _log;
    private readonly DownloadClient _download;

    public SelfUpdateService(FileLogger log, DownloadClient download)
    {
        _log = log;
        _download = download;
    }

    public string CurrentVersion
    {
        get
        {
            try
            {
                var path = typeof(SelfUpdateService).Assembly.Location;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var fv = FileVersionInfo.GetVersionInfo(path);
                    // ProductVersion is preferred over FileVersion. The first value that
                    // SemanticVersion accepts is returned in normalized form.
                    foreach (var raw in new[] { fv.ProductVersion, fv.FileVersion })
                    {
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        if (SemanticVersion.TryParse(raw, out _))
                            return SemanticVersion.NormalizeDisplay(raw);
                    }
                }
            }
            catch
            {
            }

            var ver = typeof(SelfUpdateService).Assembly.GetName().Version;
            return ver is null
                ? "1.0.0"
                : SemanticVersion.NormalizeDisplay($"{ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}");
        }
    }

    public bool IsUpdateAvailable(UpdateManifest manifest)
    {
        // A missing manifest, updater section or version means no update, never an error.
        if (manifest?.Updater == null || string.IsNullOrWhiteSpace(manifest.Updater.Version))
            return false;

        return SemanticVersion.IsNewer(manifest.Updater.Version, CurrentVersion);
    }

    public async Task ApplyAsync(UpdaterPackageInfo package, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Both the URL and the hash are required, because the download is verified before anything
        // is extracted.
        if (string.IsNullOrWhiteSpace(package.Url) || string.IsNullOrWhiteSpace(package.Sha256))
            throw new InvalidOperationException("Некорректный пакет обновления Updater.");

        var stageDir = AppPaths.ProductUpdateDir("ZALLAVEL.UPDATER", package.Version);
        Directory.CreateDirectory(stageDir);
        var zipPath = Path.Combine(stageDir, "updater.zip");
        var extractDir = Path.Combine(stageDir, "extract");

        await _download.DownloadAsync(package.Url, zipPath, progress: null, ct).ConfigureAwait(false);
        // Verification comes before extraction; extraction only runs if this call returns.
        PackageIntegrity.EnsureMatches(zipPath, package.Sha256);

        // Clears leftovers from an earlier attempt at the same version, because ExtractToDirectory
        // fails on files that already exist.
        if (Directory.Exists(extractDir))
            Directory.Delete(extractDir, recursive: true);

        ZipFile.ExtractToDirectory(zipPath, extractDir);

        var bootstrapper = FindBootstrapper();
        if (bootstrapper == null || !File.Exists(bootstrapper))
            throw new InvalidOperationException("Не найден ZALLAVEL.UPDATER.BOOTSTRAPPER.exe.");

        // The trailing separator is trimmed so the quoted argument doesn't end in a backslash that
        // would escape its closing quote.
        var targetDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var restartExe = Path.Combine(targetDir, "ZALLAVEL.UPDATER.exe");
        // Each path is quoted so that spaces survive argument parsing, and this process id is
        // passed last.
        var arguments = $"--source \"{extractDir}\" --target \"{targetDir}\" --restart \"{restartExe}\" --pid {Environment.ProcessId}";

        _log.Info("Launching bootstrapper for self-update.");

        Process.Start(new ProcessStartInfo
        {
            FileName = bootstrapper,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    private static string? FindBootstrapper()
    {
        // Рядом с обновителем или в каталоге установленного Updater.
        var beside = Path.Combine(AppContext.BaseDirectory, "ZALLAVEL.UPDATER.BOOTSTRAPPER.exe");
        if (File.Exists(beside)) return beside;

        var installed = Path.Combine(AppPaths.UpdaterAppDir, "ZALLAVEL.UPDATER.BOOTSTRAPPER.exe");
        return File.Exists(installed) ? installed : null;
    }
}
