/*
 * Runs the plugin update cycle: it checks a remote manifest, downloads and stages packages, and
 * installs them for each Revit year. CheckForUpdatesAsync has to run first, because
 * PrepareUpdateAsync reads LastManifest and the Targets that the check refreshed.
 * PrepareUpdateAsync then saves a PendingUpdateState, and InstallReadyYears works through it,
 * possibly over several calls or restarts, by way of the pending store. Targets is replaced on
 * every RefreshTargets, and the pending state is then applied again so staged years keep their
 * ready or waiting status. The long-running steps report through StatusText, IsBusy and each
 * target's State, and notify listeners with StateChanged.
 */
using System.IO.Compression;
using System.Text.Json;
using Zallavel.Install;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Logging;
using Zallavel.Updater.Networking;
using Zallavel.Updater.Revit;

namespace Zallavel.Updater.Update;

public sealed class UpdateOrchestrator
{
    private readonly FileLogger _log;
    private readonly SettingsStore _settings;
    private readonly ManifestClient _manifestClient;
    private readonly DownloadClient _downloadClient;
    private readonly RevitDetector _revit;
    private readonly PluginInstaller _installer;
    private readonly PendingUpdateStore _pendingStore;
    /// <summary>
    /// Lock object used only around setting IsBusy and StatusText together at the start of a check
    /// or download.
    /// </summary>
    private readonly object _gate = new();

    public UpdateManifest? LastManifest { get; private set; }
    /// <summary>
    /// Starts empty so HasUpdateAvailable and the lookups by year work before the first detection.
    /// </summary>
    public IReadOnlyList<InstalledBimTarget> Targets { get; private set; } = Array.Empty<InstalledBimTarget>();
    /// <summary>
    /// Loaded from the pending store in the constructor, so a download prepared in an earlier run
    /// is known from the start.
    /// </summary>
    public PendingUpdateState? Pending { get; private set; }
    public string StatusText { get; private set; } = "Ready.";
    public bool IsBusy { get; private set; }

    /// <summary>
    /// Carries no arguments; listeners are expected to read the public properties again when it
    /// fires.
    /// </summary>
    public event Action? StateChanged;

    public UpdateOrchestrator(
        FileLogger log,
        SettingsStore settings,
        ManifestClient manifestClient,
        DownloadClient downloadClient,
        RevitDetector revit,
        PluginInstaller installer,
        PendingUpdateStore pendingStore)
    {
        _log = log;
        _settings = settings;
        _manifestClient = manifestClient;
        _downloadClient = downloadClient;
        _revit = revit;
        _installer = installer;
        _pendingStore = pendingStore;
        // Only loads the state; targets are not detected here, so the per-year status is applied
        // later by RefreshTargets or ResumePendingAfterStartup.
        Pending = _pendingStore.Load();
    }

    public void RefreshTargets(bool raiseEvent = true)
    {
        // Detection produces new target objects, so any State set on the old list is lost until
        // the pending state is applied again.
        Targets = _revit.DetectInstalledTargets();
        // Without this step, years already staged for install would show their plain detected
        // state after every refresh.
        ApplyPendingStateToTargets();
        if (raiseEvent) RaiseChanged();
    }

    public bool ShouldCheckNow()
    {
        var s = _settings.Current;
        if (s.LastCheckUtc is null) return true;
        // Example: with a last check at 10:00 UTC and an interval of 6 hours, the next check is
        // due at 16:00 UTC or later.
        var next = s.LastCheckUtc.Value.AddHours(s.CheckIntervalHours);
        return DateTimeOffset.UtcNow >= next;
    }

    public async Task<UpdateManifest?> CheckForUpdatesAsync(bool forceNetwork, CancellationToken ct)
    {
        // A cached manifest is returned only when the check is not forced, the interval has not
        // elapsed and a manifest exists; otherwise the network is used.
        if (!forceNetwork && !ShouldCheckNow() && LastManifest is not null)
            return LastManifest;

        lock (_gate)
        {
            IsBusy = true;
            StatusText = "Проверка обновлений…";
        }
        RaiseChanged();

        try
        {
            RefreshTargets();
            var s = _settings.Current;
            UpdateManifest? manifest = null;
            try
            {
                manifest = await _manifestClient.FetchAsync(s.ParsedChannel, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // When the check is forced, the primary error is passed on unchanged; otherwise
                // the legacy source is tried, and if it also yields nothing the original exception
                // is rethrown.
                _log.Warn($"Primary manifest failed: {ex.Message}");
                if (forceNetwork) throw;
                manifest = await _manifestClient.TryFetchLegacyLatestAsync(ct).ConfigureAwait(false);
                if (manifest is null) throw;
                _log.Info("Using legacy latest.json bridge.");
            }

            LastManifest = manifest;
            // The check time is saved only after a manifest was obtained, so a failed check leaves
            // ShouldCheckNow due at once.
            _settings.Update(x =>
            {
                x.LastCheckUtc = DateTimeOffset.UtcNow;
                x.LastKnownRemoteVersion = manifest.Version;
            });

            foreach (var t in Targets.Where(t => t.IsPluginInstalled))
            {
                // A target with no version counts as 0.0.0, so any remote version is newer; a
                // target at the remote version can still need an update when its folder layout
                // needs repair, which is why the message tells a newer version apart from a
                // repair.
                if (TargetNeedsUpdate(t, manifest.Version))
                {
                    t.State = TargetUpdateState.UpdateAvailable;
                    t.StatusMessage = SemanticVersion.IsNewer(manifest.Version, t.InstalledVersion ?? "0.0.0")
                        ? "Доступно обновление"
                        : "Нужно восстановить установку";
                }
                else
                {
                    t.State = TargetUpdateState.UpToDate;
                    t.StatusMessage = "Обновлений нет";
                }
            }

            // Applied after the per-target loop so a year that is already staged shows ready or
            // waiting rather than update available.
            ApplyPendingStateToTargets();
            StatusText = HasUpdateAvailable()
                ? StatusForAvailable(manifest.Version)
                : "Обновлений нет";

            _log.Info($"Check complete. Remote={manifest.Version}; status={StatusText}");
            return manifest;
        }
        catch (Exception ex)
        {
            StatusText = "Не удалось проверить обновления";
            _log.Error("CheckForUpdates failed", ex);
            throw;
        }
        finally
        {
            // Runs on success and on failure, so listeners always see the busy flag cleared and
            // the final status.
            IsBusy = false;
            RaiseChanged();
        }
    }

    public bool HasUpdateAvailable()
    {
        if (LastManifest is null) return false;
        // Uses the current Targets, so the result changes after RefreshTargets even when the
        // manifest stays the same.
        return Targets.Any(t => TargetNeedsUpdate(t, LastManifest.Version));
    }

    public bool CanUninstallPlugin() => _installer.HasInstalledPlugin();

    /// <summary>Revit years with plugin files that are still running (locked DLLs).</summary>
    public IReadOnlyList<string> RevitYearsBlockingUninstall() =>
        PluginPaths.SupportedYears.Where(year =>
            PluginInstaller.YearHasPluginFiles(year) && _revit.IsRevitYearRunning(year)).ToList();

    /// <summary>Removes ZALLAVEL.BIM from all supported Revit plugin folders.</summary>
    public void UninstallPlugin()
    {
        // The check runs before anything is removed, so no files are touched while any year with
        // plugin files has Revit running.
        var blocking = RevitYearsBlockingUninstall();
        if (blocking.Count > 0)
        {
            throw new InvalidOperationException(
                $"Закройте {string.Join(", ", blocking.Select(y => $"Revit {y}"))}. " +
                "Пока Revit открыт, файлы плагина заняты.");
        }

        _installer.UninstallPlugin();
        // Any staged update is dropped along with the plugin, so it cannot be installed afterwards
        // into removed folders.
        _pendingStore.Clear();
        Pending = null;
        RefreshTargets();
        StatusText = "Плагин удалён";
        _log.Info("Plugin uninstall finished.");
        RaiseChanged();
    }

    /// <summary>True only when every plugin install is at the remote version but folder layout is incomplete/corrupt.</summary>
    public bool HasRepairOnly()
    {
        if (LastManifest is null) return false;
        if (!HasUpdateAvailable()) return false;
        // Repair-only: every installed year already matches remote version but layout is broken.
        return !Targets.Any(t =>
            t.IsPluginInstalled &&
            SemanticVersion.IsNewer(LastManifest.Version, t.InstalledVersion ?? "0.0.0"));
    }

    public bool YearNeedsRepair(InstalledBimTarget target)
    {
        if (!target.IsPluginInstalled)
            return false;
        // Only installed targets are checked for layout repair; a year with no plugin never counts
        // as broken.
        return PluginLayout.NeedsRepair(target.PluginDirectory, target.RevitYear);
    }

    public async Task PrepareUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // The year list and the package mapping are computed before the busy flag is set, so these
        // early errors leave IsBusy and StatusText unchanged.
        var manifest = LastManifest ?? throw new InvalidOperationException("Сначала выполните проверку обновлений.");
        var years = Targets.Where(t => TargetNeedsUpdate(t, manifest.Version))
            .Select(t => t.RevitYear)
            .ToList();
        if (years.Count == 0)
            throw new InvalidOperationException("Нет установленных копий ZALLAVEL.BIM для обновления.");

        var packagesByYear = ResolveYearPackages(manifest, years);

        lock (_gate)
        {
            IsBusy = true;
            StatusText = "Скачивание обновления…";
        }

        foreach (var t in Targets.Where(t => years.Contains(t.RevitYear)))
        {
            t.State = TargetUpdateState.Downloading;
            t.StatusMessage = "Скачивание…";
        }
        RaiseChanged();

        var updateDir = AppPaths.ProductUpdateDir("ZALLAVEL.BIM", manifest.Version);
        Directory.CreateDirectory(updateDir);
        var stagingRoot = Path.Combine(updateDir, "staging");
        string? packagePath = null;
        string? packageSha = null;

        try
        {
            // The staging folder is wiped first so files left by an earlier attempt for the same
            // version cannot mix with the new extraction.
            if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true);
            Directory.CreateDirectory(stagingRoot);

            // Years that share the same URL and hash are grouped so each distinct package is
            // downloaded once. Example: 2023 and 2024 on one package and 2025 on another give two
            // groups and two zip files.
            var unique = packagesByYear
                .GroupBy(kv => $"{kv.Value.Url}|{kv.Value.Sha256}", StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (var i = 0; i < unique.Count; i++)
            {
                var group = unique[i];
                var package = group.First().Value;
                var groupYears = group.Select(g => g.Key).ToList();
                // One package is named package.zip; with several, each zip is named after the
                // first year of its group so the names do not collide.
                var zipName = unique.Count == 1 ? "package.zip" : $"package-{groupYears[0]}.zip";
                var zipPath = Path.Combine(updateDir, zipName);
                // Only the first package's path and hash are kept in the pending state.
                packagePath ??= zipPath;
                packageSha ??= package.Sha256;

                var dlProgress = progress;
                if (unique.Count > 1 && progress is not null)
                {
                    // Progress from several downloads is merged into one running total based on
                    // the manifest sizes. Example: with sizes 100 and 300, 50 bytes received in
                    // the second download is reported as 150 of 400. When no sizes are known, the
                    // current download's total times the number of packages is used as the
                    // estimate.
                    var prior = unique.Take(i).Sum(g => Math.Max(0L, g.First().Value.Size));
                    var totalEst = unique.Sum(g => Math.Max(0L, g.First().Value.Size));
                    dlProgress = new Progress<DownloadProgress>(p =>
                    {
                        var received = prior + p.Received;
                        var total = totalEst > 0 ? totalEst : (p.Total > 0 ? p.Total * unique.Count : 0);
                        progress.Report(new DownloadProgress(received, total));
                    });
                }

                await _downloadClient.DownloadAsync(package.Url, zipPath, dlProgress, ct).ConfigureAwait(false);
                // The hash is checked before extraction, so a mismatching archive never reaches
                // the staging folder.
                PackageIntegrity.EnsureMatches(zipPath, package.Sha256);

                // A single package extracts straight into staging; several go to _pkg/<year> for
                // every year of their group so their contents do not collide. PrepareYearFolders
                // relies on this layout.
                var extractDirs = unique.Count == 1
                    ? new List<string> { stagingRoot }
                    : groupYears.Select(y => Path.Combine(stagingRoot, "_pkg", y)).ToList();
                foreach (var extractTo in extractDirs)
                {
                    Directory.CreateDirectory(extractTo);
                    ZipFile.ExtractToDirectory(zipPath, extractTo);
                }
            }

            var manifestPath = Path.Combine(updateDir, "manifest.json");
            // A copy of the manifest is kept next to the downloaded packages in the version's
            // update folder.
            await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), ct).ConfigureAwait(false);

            // Years for which no source folder is found are left out of the map; InstallReadyYears
            // later logs and skips them.
            var yearDirs = PrepareYearFolders(stagingRoot, years);

            Pending = new PendingUpdateState
            {
                Product = "ZALLAVEL.BIM",
                Version = manifest.Version,
                Channel = manifest.Channel,
                StagingRoot = stagingRoot,
                PackagePath = packagePath ?? Path.Combine(updateDir, "package.zip"),
                Sha256 = packageSha ?? string.Empty,
                TargetYears = years,
                PreparedYears = yearDirs,
                DownloadedAt = DateTimeOffset.UtcNow,
                Ready = true
            };
            // Saving the state makes the prepared update survive a restart;
            // ResumePendingAfterStartup reads it back.
            _pendingStore.Save(Pending);

            ApplyPendingStateToTargets();
            StatusText = "Обновление готово к установке";
            _log.Info("Update prepared for years: " + string.Join(",", years));
        }
        catch (OperationCanceledException)
        {
            StatusText = "Скачивание отменено";
            _log.Info("PrepareUpdate cancelled.");
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(packagePath);
            StatusText = "Ошибка подготовки обновления";
            _log.Error("PrepareUpdate failed", ex);
            throw;
        }
        finally
        {
            IsBusy = false;
            RaiseChanged();
        }
    }

    public IReadOnlyList<string> InstallReadyYears(bool onlyClosedRevit)
    {
        // Returns an empty list when nothing is prepared, leaving the status and targets
        // unchanged.
        if (Pending is null || !Pending.Ready) return Array.Empty<string>();
        var installed = new List<string>();
        var settings = _settings.Current;

        // Loops over a copy of the year list; the pending list itself is changed only after the
        // loop.
        foreach (var year in Pending.TargetYears.ToArray())
        {
            // A running Revit year is skipped and marked as waiting, and it stays pending for a
            // later call.
            if (onlyClosedRevit && _revit.IsRevitYearRunning(year))
            {
                var t = Targets.FirstOrDefault(x => x.RevitYear == year);
                if (t is not null)
                {
                    t.State = TargetUpdateState.WaitingForRevit;
                    t.StatusMessage = "Ожидание закрытия Revit";
                }
                continue;
            }

            if (!Pending.PreparedYears.TryGetValue(year, out var src) || !Directory.Exists(src))
            {
                _log.Warn($"No staging folder for Revit {year}");
                continue;
            }

            try
            {
                var t = Targets.FirstOrDefault(x => x.RevitYear == year);
                if (t is not null)
                {
                    t.State = TargetUpdateState.Installing;
                    t.StatusMessage = "Установка…";
                    // Raised before the install so listeners can show the year as installing while
                    // the files are copied.
                    RaiseChanged();
                }

                _installer.InstallYear(year, src, Pending.Product, Pending.Version, settings.MaxBackups);
                installed.Add(year);
                if (t is not null)
                {
                    t.State = TargetUpdateState.Installed;
                    t.StatusMessage = "Установлено";
                    t.InstalledVersion = Pending.Version;
                }
            }
            catch (Exception ex)
            {
                // A failed year is logged and marked failed, and the loop moves on; that year is
                // not added to the installed list, so it stays pending.
                _log.Error($"Install year {year} failed", ex);
                var t = Targets.FirstOrDefault(x => x.RevitYear == year);
                if (t is not null)
                {
                    t.State = TargetUpdateState.Failed;
                    t.StatusMessage = "Ошибка установки";
                }
            }
        }

        // Remove completed years from pending set
        if (Pending is not null)
        {
            // Example: pending 2023 and 2024 with only 2024 installed leaves 2023 pending and
            // saved; when every year is done, the stored state is cleared.
            Pending.TargetYears = Pending.TargetYears.Except(installed, StringComparer.OrdinalIgnoreCase).ToList();
            if (Pending.TargetYears.Count == 0)
            {
                _pendingStore.Clear();
                Pending = null;
                StatusText = "ZALLAVEL.BIM успешно обновлён";
            }
            else
            {
                _pendingStore.Save(Pending);
                StatusText = "Часть версий ожидает закрытия Revit";
            }
        }

        // The refresh raises StateChanged, which also publishes the final status set above.
        RefreshTargets();
        return installed;
    }

    public void ResumePendingAfterStartup()
    {
        Pending = _pendingStore.Load();
        RefreshTargets();
        // The status and notice are changed only for a ready update; otherwise the refresh alone
        // reports the detected targets.
        if (Pending is { Ready: true })
        {
            StatusText = "Найдено подготовленное обновление";
            ApplyPendingStateToTargets();
            RaiseChanged();
        }
    }

    /// <summary>
    /// Maps each year to the folder its files will be installed from, trying the candidate layouts
    /// in a fixed order and keeping the first match.
    /// </summary>
    private Dictionary<string, string> PrepareYearFolders(
        string stagingRoot,
        IReadOnlyList<string> years)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var payloadRoot = Path.Combine(stagingRoot, "payload");
        var hasPayload = Directory.Exists(payloadRoot);

        foreach (var year in years)
        {
            string? source = null;

            // 1) Preferred: staging/payload/<Year>/
            if (hasPayload)
            {
                var candidate = Path.Combine(payloadRoot, year);
                if (Directory.Exists(candidate)) source = candidate;
            }

            // 2) Single-year package: _pkg/<Year>/ is already the ZALLAVEL.BIM plugin folder.
            if (source is null)
            {
                var pkgYear = Path.Combine(stagingRoot, "_pkg", year);
                if (LooksLikePluginFolder(pkgYear)) source = pkgYear;
                else if (Directory.Exists(Path.Combine(pkgYear, "payload", year)))
                    source = Path.Combine(pkgYear, "payload", year);
            }

            // 3) Classic zip layout: staging/<Year>/
            if (source is null)
            {
                var candidate = Path.Combine(stagingRoot, year);
                if (Directory.Exists(candidate)) source = candidate;
            }

            // As a last resort, the staging root itself is used for any year whose files were
            // extracted straight into it.
            if (source is null && LooksLikePluginFolder(stagingRoot))
                source = stagingRoot;

            if (source is not null)
                result[year] = source;
        }

        // Runs after the year map is built, because the tools are copied into the folders chosen
        // above.
        SeedExternalTools(stagingRoot, result);

        var addinSources = new[]
        {
            Path.Combine(stagingRoot, "RALTEVIO.addin"),
            Path.Combine(stagingRoot, "RALTEVIO", "RALTEVIO.addin"),
        }.Where(File.Exists).ToList();
        // If the addin manifest exists only in the subfolder, it is copied to the staging root;
        // when it is already at the root, nothing changes.
        if (addinSources.Count > 0)
        {
            var addinDest = Path.Combine(stagingRoot, "RALTEVIO.addin");
            if (!File.Exists(addinDest))
                File.Copy(addinSources[0], addinDest, overwrite: true);
        }

        return result;
    }

    private static void SeedExternalTools(
        string stagingRoot,
        Dictionary<string, string> yearDirs)
    {
        // Returns without copying when no ExternalTools folder is found under staging.
        var source = PluginLayout.FindExternalTools(stagingRoot);
        if (source is null) return;

        // Several years can map to the same folder, so each distinct folder receives the tools
        // only once.
        foreach (var yearDir in yearDirs.Values.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var dest = Path.Combine(yearDir, "ExternalTools");
            // Skips the copy when the source is already that year's ExternalTools folder, since it
            // would copy a folder onto itself.
            if (string.Equals(
                    Path.GetFullPath(source),
                    Path.GetFullPath(dest),
                    StringComparison.OrdinalIgnoreCase))
                continue;

            BackupService.CopyDirectory(source, dest);
        }
    }

    /// <summary>
    /// A folder counts as plugin content when it exists and holds at least one of the marker files
    /// or the marker subfolder.
    /// </summary>
    private static bool LooksLikePluginFolder(string dir) =>
        Directory.Exists(dir) &&
        (File.Exists(Path.Combine(dir, "RALTEVIO.dll")) ||
         File.Exists(Path.Combine(dir, "RALTEVIO.Loader.dll")) ||
         Directory.Exists(Path.Combine(dir, "RALTEVIO")));

    private static Dictionary<string, PackageInfo> ResolveYearPackages(
        UpdateManifest manifest,
        IReadOnlyList<string> years)
    {
        var result = new Dictionary<string, PackageInfo>(StringComparer.OrdinalIgnoreCase);

        foreach (var year in years)
        {
            // A package entry counts only when it is not null and has a non-blank URL.
            if (manifest.Packages.TryGetValue(year, out var pkg) && pkg is not null &&
                !string.IsNullOrWhiteSpace(pkg.Url))
            {
                result[year] = pkg;
            }
        }

        // Single-package manifest serves every installed/pending year.
        if (result.Count == 0)
        {
            // When no year has its own package, the first package with a URL serves every year; if
            // there is none, the update cannot proceed.
            var fallback = manifest.Packages.Values
                .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.Url))
                ?? throw new InvalidOperationException("В manifest нет ссылки на пакет обновления.");

            foreach (var year in years)
                result[year] = fallback;

            return result;
        }

        // Years without their own package reuse the first matched one. Example: years 2023 and
        // 2024 with only 2024 in the manifest give 2023 the 2024 package.
        var fallbackPackage = result.Values.First();
        foreach (var year in years)
        {
            if (!result.ContainsKey(year))
                result[year] = fallbackPackage;
        }

        return result;
    }

    private bool TargetNeedsUpdate(InstalledBimTarget target, string remoteVersion)
    {
        if (!target.IsPluginInstalled) return false;
        // A year with a missing version compares as 0.0.0; otherwise a layout repair alone can
        // make the target count as needing an update.
        if (SemanticVersion.IsNewer(remoteVersion, target.InstalledVersion ?? "0.0.0")) return true;
        return PluginLayout.NeedsRepair(target.PluginDirectory, target.RevitYear);
    }

    private string StatusForAvailable(string remoteVersion)
    {
        // Shows the version when at least one installed year is older than the remote version;
        // otherwise only repairs remain.
        var hasNewer = Targets.Any(t =>
            t.IsPluginInstalled &&
            SemanticVersion.IsNewer(remoteVersion, t.InstalledVersion ?? "0.0.0"));

        return hasNewer
            ? $"Доступна версия {SemanticVersion.NormalizeDisplay(remoteVersion)}"
            : "Нужно восстановить установку";
    }

    private void ApplyPendingStateToTargets()
    {
        // Only a ready pending update affects targets; pending years with no detected target are
        // ignored.
        if (Pending is not { Ready: true }) return;

        foreach (var year in Pending.TargetYears)
        {
            var t = Targets.FirstOrDefault(x => x.RevitYear == year);
            if (t is null) continue;
            if (_revit.IsRevitYearRunning(year))
            {
                t.State = TargetUpdateState.WaitingForRevit;
                t.StatusMessage = "Ожидание закрытия Revit";
            }
            else
            {
                t.State = TargetUpdateState.ReadyToInstall;
                t.StatusMessage = "Обновление готово";
            }
        }
    }

    private void RaiseChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Cleanup is best effort: a blank path or an error while deleting is ignored so the original
    /// failure is still the one passed on.
    /// </summary>
    private static void TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* ignore */ }
    }
}
