/*
 * Builds the updater's services once, in dependency order, and then runs its background work.
 * Three things can start work: a timer that polls for update checks, a named-pipe listener that
 * brings the main window forward, and a Revit-close event that retries installation. A check cycle
 * fetches the manifest and may hand off to a self-update and shut the app down. Otherwise it
 * notifies the user, downloads if allowed and tries to install. Installation only goes ahead for a
 * pending download marked Ready, and years whose Revit is open are watched so that closing one
 * retries it. The constructor must finish before StartBackground, and Dispose stops the timer and
 * the pipe listener.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Logging;
using Zallavel.Updater.Networking;
using Zallavel.Updater.Revit;
using Zallavel.Updater.SelfUpdate;
using Zallavel.Updater.Startup;
using Zallavel.Updater.Update;

namespace Zallavel.Updater.Application;

public sealed class AppServices : IDisposable
{
    public FileLogger Log { get; }
    public SettingsStore Settings { get; }
    public RevitDetector Revit { get; }
    public RevitProcessMonitor RevitMonitor { get; }
    public UpdateOrchestrator Orchestrator { get; }
    public AutostartService Autostart { get; }
    public SelfUpdateService SelfUpdate { get; }
    public NotificationService Notifications { get; }
    public TrayController Tray { get; }

    private CancellationTokenSource? _ipcCts;
    private System.Threading.Timer? _scheduleTimer;

    public AppServices()
    {
        // Runs before the logger and settings store are built; Load below repeats it under its own
        // lock.
        AppPaths.EnsureLayout();
        Log = new FileLogger();
        Settings = new SettingsStore();
        Settings.Load();

        var download = new DownloadClient(Log);
        // The client gets a delegate rather than a string, so it can read the latest saved
        // ManifestBaseUrl instead of the value at startup.
        var manifestClient = new ManifestClient(Log, () => Settings.Current.ManifestBaseUrl);
        Revit = new RevitDetector(Log);
        var backups = new BackupService(Log);
        var installer = new PluginInstaller(Log, backups);
        var pending = new PendingUpdateStore();
        Orchestrator = new UpdateOrchestrator(
            Log,
            Settings,
            manifestClient,
            download,
            Revit,
            installer,
            pending);
        Autostart = new AutostartService(Log);
        SelfUpdate = new SelfUpdateService(Log, download);
        Notifications = new NotificationService(Settings);
        // Tray receives the whole object while it is still being built, so during its constructor
        // RevitMonitor is still null.
        Tray = new TrayController(this);
        RevitMonitor = new RevitProcessMonitor(Revit, Log);
        RevitMonitor.RevitYearClosed += OnRevitYearClosed;
    }

    public void StartBackground()
    {
        Autostart.Apply(Settings.Current.LaunchWithWindows);
        Orchestrator.ResumePendingAfterStartup();
        StartIpcServer();
        // The first tick comes after 8 seconds, then every 15 minutes, on a thread-pool thread;
        // whether a tick does any work is left to Orchestrator.ShouldCheckNow.
        _scheduleTimer = new System.Threading.Timer(
            async _ => await SafeScheduledCheckAsync(),
            null,
            TimeSpan.FromSeconds(8),
            TimeSpan.FromMinutes(15));
        Tray.UpdateStatus();
    }

    /// <summary>
    /// force goes straight to CheckForUpdatesAsync; interactive only decides whether the "no
    /// updates" and failure messages are shown. ConfigureAwait(true) resumes on the caller's
    /// context, so when called from the dispatcher the tray and Shutdown calls stay on the UI
    /// thread.
    /// </summary>
    public async Task RunCheckCycleAsync(bool force, bool interactive)
    {
        try
        {
            var manifest = await Orchestrator.CheckForUpdatesAsync(force, CancellationToken.None).ConfigureAwait(true);
            Tray.UpdateStatus();
            // A null manifest ends the cycle silently, even for an interactive check.
            if (manifest is null)
                return;
            // A self-update takes priority over plugin updates; if it fails, the error is logged
            // and the plugin steps still run.
            if (SelfUpdate.IsUpdateAvailable(manifest) && manifest.Updater is not null)
            {
                Log.Info($"Updater self-update available: {manifest.Updater.Version}");
                try
                {
                    await SelfUpdate.ApplyAsync(manifest.Updater, CancellationToken.None).ConfigureAwait(true);
                    Log.Info("Bootstrapper launched; updater will restart.");
                    // The app exits so the launched bootstrapper can restart it, and the plugin
                    // steps below are skipped.
                    System.Windows.Application.Current?.Shutdown();
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("Self-update failed; continuing with plugin update", ex);
                }
            }

            if (!Orchestrator.HasUpdateAvailable())
            {
                if (interactive)
                    Notifications.Show("ZALLAVEL", "Обновлений нет.");
                return;
            }

            // This notice is shown even when AutoDownload is off and nothing is fetched.
            if (Settings.Current.NotifyNewVersions)
                Notifications.Show(
                    $"ZALLAVEL.BIM {Domain.SemanticVersion.NormalizeDisplay(manifest.Version)}",
                    "Доступно обновление.");

            if (Settings.Current.AutoDownload)
            {
                await Orchestrator.PrepareUpdateAsync(null, CancellationToken.None).ConfigureAwait(true);
                Notifications.Show(
                    $"ZALLAVEL.BIM {Domain.SemanticVersion.NormalizeDisplay(manifest.Version)}",
                    "Обновление скачано. Можно ставить после закрытия Revit.");
                // Called with interactive false, so AutoInstallAfterRevitClose decides whether
                // anything is installed now.
                TryInstallReady();
            }

            Tray.UpdateStatus();
        }
        catch (Exception ex)
        {
            Log.Error("RunCheckCycle failed", ex);
            // Scheduled runs only log failures; only a user-started check shows a message.
            if (interactive)
                Notifications.Show("ZALLAVEL", "Не удалось проверить обновления. Проверьте интернет.");
        }
    }

    /// <summary>
    /// Installs only when the pending download is marked Ready. interactive is the user's click on
    /// "Установить", which installs even with AutoInstallAfterRevitClose off.
    /// </summary>
    public void TryInstallReady(bool interactive = false)
    {
        // The pattern covers both a null Pending and one not yet Ready.
        if (Orchestrator.Pending is not { Ready: true })
            return;

        // With auto-install off, nothing is installed automatically; running host years are only
        // watched, and closing one re-enters this method.
        if (!interactive && !Settings.Current.AutoInstallAfterRevitClose)
        {
            // Example: with TargetYears 2023 and 2024 and only 2024 running, only 2024 is watched;
            // with none running, nothing is watched.
            var running = Orchestrator.Pending.TargetYears
                .Where(y => Revit.IsRevitYearRunning(y))
                .ToList();
            if (running.Count > 0)
                RevitMonitor.WatchYears(running);
            return;
        }

        // onlyClosedRevit is true even for a user click, so years whose Revit is open are left for
        // later.
        var installed = Orchestrator.InstallReadyYears(onlyClosedRevit: true);
        if (installed.Count > 0 && Settings.Current.NotifyAfterInstall)
            Notifications.Show(
                $"ZALLAVEL.BIM {Domain.SemanticVersion.NormalizeDisplay(Orchestrator.Pending?.Version ?? Orchestrator.LastManifest?.Version)}",
                "Обновление установлено.");

        // Still Ready means some years were skipped; watching every target year lets any later
        // close retry the install.
        if (Orchestrator.Pending is { Ready: true })
            RevitMonitor.WatchYears(Orchestrator.Pending.TargetYears);

        Tray.UpdateStatus();
    }

    private void OnRevitYearClosed(string year)
    {
        // The event may arrive off the UI thread; Invoke blocks the monitor until the install
        // attempt finishes. Nothing happens once Application.Current is gone.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            Log.Info($"Installing after Revit {year} closed.");
            TryInstallReady();
        });
    }

    /// <summary>
    /// The timer callback is an async lambda, so every exception is caught here to keep it from
    /// escaping to the thread pool. ShouldCheckNow runs on the timer thread, and the cycle itself
    /// is sent to the dispatcher.
    /// </summary>
    private async Task SafeScheduledCheckAsync()
    {
        try
        {
            if (!Orchestrator.ShouldCheckNow())
                return;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                await RunCheckCycleAsync(force: false, interactive: false));
        }
        catch (Exception ex)
        {
            Log.Error("Scheduled check failed", ex);
        }
    }

    private void StartIpcServer()
    {
        _ipcCts = new CancellationTokenSource();
        var ct = _ipcCts.Token;
        // Each pass opens a fresh inbound pipe for one client, reads one line, and acts only on
        // "SHOW" in any letter case; any other message is ignored.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        "ZALLAVEL.UPDATER.IPC",
                        PipeDirection.In);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    var msg = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (string.Equals(msg, "SHOW", StringComparison.OrdinalIgnoreCase))
                        System.Windows.Application.Current?.Dispatcher.Invoke(() => MainWindowHost.ShowMain());
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Dispose ends the loop.
                    break;
                }
                catch (Exception ex)
                {
                    Log.Warn($"IPC: {ex.Message}");
                    // The one-second pause keeps repeated pipe errors from spinning; if
                    // cancellation arrives during the pause, the delay throws and the background
                    // task ends.
                    await Task.Delay(1_000, ct).ConfigureAwait(false);
                }
            }
        }, ct);
    }

    public void Dispose()
    {
        // The timer is disposed first so no new cycle starts while the pipe, the monitor and the
        // tray are torn down.
        _scheduleTimer?.Dispose();
        _ipcCts?.Cancel();
        _ipcCts?.Dispose();
        RevitMonitor.Dispose();
        Tray.Dispose();
    }
}

/// <summary>
/// Show forwards to BalloonHandler.
/// </summary>
public sealed class NotificationService
{
    private readonly Configuration.SettingsStore _settings;

    public NotificationService(Configuration.SettingsStore settings)
    {
        _settings = settings;
    }

    public void Show(string title, string body)
    {
        BalloonHandler?.Invoke(title, body);
    }

    /// <summary>
    /// Until a handler is assigned, Show calls are dropped.
    /// </summary>
    public Action<string, string>? BalloonHandler { get; set; }
}
