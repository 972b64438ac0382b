/*
 * Drives UpdateOrchestrator end to end. It checks a manifest served over HTTP, downloads and
 * verifies a package against its SHA-256, stages it, and installs it with a backup, and it also
 * resumes a pending update stored on disk. Each test sets up an old install with InstallOld and
 * publishes a zip and a manifest into the served folder with Publish. It then builds the services
 * with Orchestrator and checks targets, status text, settings and files. Environment variables and
 * the working directory are process-wide, so parallel runs are off for the assembly and Dispose
 * restores the working directory before deleting the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Zallavel.Install;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Logging;
using Zallavel.Updater.Networking;
using Zallavel.Updater.Revit;
using Zallavel.Updater.Update;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zallavel.Updater.Tests;

// The updater's folders follow the user profile: roaming (settings, Revit Addins) is XDG_CONFIG_HOME
// and local (updates, backups, logs) XDG_DATA_HOME here, both in a temporary folder per test.
// RevitDetector's registry lookup can't run here; its first look, Revit.exe under
// "C:\Program Files\Autodesk\Revit <year>", is on Linux a folder name relative to the working
// directory, so each test works in its folder and puts Revit.exe there, as an installed Revit has it.
// The update server is python3 -m http.server over the folder "server".
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The one Revit year installed and published unless a test adds more.
    /// </summary>
    private const string Year = "2025";
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _dir = Directory.CreateTempSubdirectory("zallavel-updater-").FullName;
    /// <summary>
    /// Saved before the constructor changes the working directory, so Dispose can restore it.
    /// </summary>
    private readonly string _cwd = Environment.CurrentDirectory;
    /// <summary>
    /// One logger shared by every service a test builds.
    /// </summary>
    private readonly FileLogger _log = new();
    /// <summary>
    /// Set only by StartServer; tests that never start one leave it null, which Dispose allows for.
    /// </summary>
    private Process? _server;

    public UpdaterTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_dir, "local")).FullName);
        Environment.CurrentDirectory = _dir;
        // The backslash is part of a folder name on Linux, while each '/' makes a nested folder,
        // so Revit.exe lands under the test folder.
        Write(@"C:\Program Files/Autodesk/Revit " + Year + "/Revit.exe");
    }

    public void Dispose()
    {
        // Killed only while still running; disposed either way.
        if (_server is { HasExited: false }) _server.Kill();
        _server?.Dispose();
        // Restored before the delete, so the process isn't left inside the removed folder.
        Environment.CurrentDirectory = _cwd;
        Directory.Delete(_dir, true);
    }

    private string Write(string relative, string content = "x")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private static string Addin(string assembly) => "<RevitAddIns><AddIn><Assembly>" + assembly + "</Assembly></AddIn></RevitAddIns>";


    private string StartServer()
    {
        // Serves the "server" subfolder, which Publish writes into, and keeps the process for
        // Dispose.
        _server = TestServers.StartStatic(Path.Combine(_dir, "server"), out var url);
        return url;
    }

    /// <summary>The services as AppServices joins them, the settings pointing at the server.</summary>
    private (UpdateOrchestrator, SettingsStore) Orchestrator(string baseUrl)
    {
        // Load reads the settings file from the roaming folder. The manifest client gets a
        // delegate, not a value, so it reads the current base URL at each fetch and later settings
        // changes reach it.
        var settings = new SettingsStore();
        settings.Load();
        settings.Update(s => s.ManifestBaseUrl = baseUrl);
        var orchestrator = new UpdateOrchestrator(_log, settings,
            new ManifestClient(_log, () => settings.Current.ManifestBaseUrl), new DownloadClient(_log),
            new RevitDetector(_log), new PluginInstaller(_log, new BackupService(_log)), new PendingUpdateStore());
        return (orchestrator, settings);
    }

    /// <summary>
    /// A complete install for Year at 1.0.0 (RALTEVIO.dll is a real assembly of file version
    /// 1.0.0.0); its manifests name absolute paths, which Linux resolves.
    /// </summary>
    private void InstallOld()
    {
        var plugin = AppPaths.PluginDir(Year);
        // The loader texts "old loader" and "new loader" are what later asserts compare to tell
        // the old install, the new one and the backup apart.
        var loader = Write(plugin + "/RALTEVIO.Loader.dll", "old loader");
        File.Copy(typeof(PluginPaths).Assembly.Location, Path.Combine(plugin, "RALTEVIO.dll"));
        var processor = Write(plugin + "/ExternalTools/ModelExportProcessor/" + Year + "/ObsaNia.dll");
        Write(plugin + "/Families/Door.rfa");
        File.WriteAllText(AppPaths.AddinPath(Year), Addin(loader));
        File.WriteAllText(PluginPaths.ExportProcessorAddinPath(Year), Addin(processor));
    }

    /// <summary>The plugin folder of a new build, as a package carries it.</summary>
    private string Payload(string root)
    {
        Write(root + "/RALTEVIO.dll", "new plugin");
        Write(root + "/RALTEVIO.Loader.dll", "new loader");
        Write(root + "/Families/Door.rfa");
        // This payload carries the processor in its own ExternalTools folder.
        Write(root + "/ExternalTools/ModelExportProcessor/" + Year + "/ObsaNia.dll", "new processor");
        return Path.Combine(_dir, root);
    }

    /// <summary>The package zip for Year and stable/manifest.json naming it, with its real hash unless one is given.</summary>
    private void Publish(string baseUrl, string version, string? sha256 = null)
    {
        // The zip is built only on the first call and reused on republishing, so its hash stays
        // the same between Publish calls.
        var zip = Path.Combine(_dir, "server", "packages", $"RALTEVIO-{Year}.zip");
        if (!File.Exists(zip))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            ZipFile.CreateFromDirectory(Payload("build"), zip);
        }
        // Each package entry carries URL, hash and byte size. A supplied sha256 replaces the real
        // one, as the wrong-hash test does with 64 '0' characters.
        var package = new { url = $"{baseUrl}/packages/RALTEVIO-{Year}.zip", sha256 = sha256 ?? PluginInstallEngine.ComputeSha256(zip), size = new FileInfo(zip).Length };
        // The manifest goes to stable/manifest.json with the packages keyed by year.
        Write("server/stable/manifest.json", JsonSerializer.Serialize(new { version, channel = "stable", packages = new Dictionary<string, object> { [Year] = package } }));
    }

    /// <summary>
    /// Keeps every progress report, so a test can look at the last one.
    /// </summary>
    private sealed class Collect(List<DownloadProgress> into) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => into.Add(value);
    }

    [Fact]
    public async Task Check_offers_a_newer_version_a_repair_and_nothing_for_the_same_one()
    {
        InstallOld();
        var url = StartServer();
        // Published 1.0.21 against installed 1.0.0 is expected to give one target with an update
        // available, and the check stores the remote version in settings.
        Publish(url, "1.0.21");
        var (orch, settings) = Orchestrator(url);

        Assert.Equal("1.0.21", (await orch.CheckForUpdatesAsync(true, None))!.Version);
        var target = Assert.Single(orch.Targets);
        Assert.Equal("1.0.0", target.InstalledVersion);
        Assert.Equal(TargetUpdateState.UpdateAvailable, target.State);
        Assert.True(orch.HasUpdateAvailable());
        Assert.Equal("Доступна версия 1.0.21", orch.StatusText);
        Assert.Equal("1.0.21", settings.Current.LastKnownRemoteVersion);

        // Republishing the installed version leaves the single target up to date.
        Publish(url, "1.0.0");
        await orch.CheckForUpdatesAsync(true, None);
        Assert.Equal(TargetUpdateState.UpToDate, Assert.Single(orch.Targets).State);
        Assert.False(orch.HasUpdateAvailable());
        Assert.Equal("Обновлений нет", orch.StatusText);

        // Removing the family keeps the version but damages the install, which the check is
        // expected to report as repair only.
        File.Delete(Path.Combine(AppPaths.PluginDir(Year), "Families", "Door.rfa"));
        await orch.CheckForUpdatesAsync(true, None);
        Assert.True(orch.HasRepairOnly());
        Assert.Equal("Нужно восстановить установку", orch.StatusText);
    }

    [Fact]
    public async Task Check_without_a_server_is_no_network_and_a_scheduled_one_falls_back_to_latest_json()
    {
        InstallOld();
        // A free port with no listener: the call with false throws HttpRequestException, sets the
        // failure status and keeps no manifest.
        var (orch, settings) = Orchestrator($"http://127.0.0.1:{TestServers.FreePort()}");
        await Assert.ThrowsAsync<HttpRequestException>(() => orch.CheckForUpdatesAsync(false, None));
        Assert.Equal("Не удалось проверить обновления", orch.StatusText);
        Assert.Null(orch.LastManifest);

        var url = StartServer();
        // This takes effect without a new orchestrator because the manifest client reads the URL
        // through its delegate.
        settings.Update(s => s.ManifestBaseUrl = url);
        // Only latest.json is served, with no stable/manifest.json. The call with true still
        // throws, while the one with false takes 1.0.21 from latest.json.
        Write("server/latest.json", "{\"version\":\"1.0.21\"}");
        await Assert.ThrowsAsync<HttpRequestException>(() => orch.CheckForUpdatesAsync(true, None));
        Assert.Equal("1.0.21", (await orch.CheckForUpdatesAsync(false, None))!.Version);
        Assert.True(orch.HasUpdateAvailable());
    }

    [Fact]
    public async Task Update_refuses_a_wrong_hash_then_stages_and_installs_the_package_with_a_backup()
    {
        InstallOld();
        var url = StartServer();
        Publish(url, "1.0.21", new string('0', 64));
        var (orch, _) = Orchestrator(url);
        await orch.CheckForUpdatesAsync(true, None);

        // The mismatched hash throws InvalidDataException mentioning SHA. It leaves an empty
        // staging folder, no downloaded zip and no pending state in memory or on disk.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => orch.PrepareUpdateAsync(null, None));
        Assert.Contains("SHA", error.Message);
        // The update folder is per product and version.
        var updateDir = AppPaths.ProductUpdateDir("ZALLAVEL.BIM", "1.0.21");
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(updateDir, "staging")));
        Assert.False(File.Exists(Path.Combine(updateDir, "package.zip")));
        Assert.Null(orch.Pending);
        Assert.False(File.Exists(AppPaths.PendingStatePath));

        // Republishing with the real hash and checking again refreshes the manifest that
        // PrepareUpdateAsync works from.
        Publish(url, "1.0.21");
        await orch.CheckForUpdatesAsync(true, None);
        var progress = new List<DownloadProgress>();
        await orch.PrepareUpdateAsync(new Collect(progress), None);
        // The last progress report has fraction 1, a finished download.
        Assert.Equal(1, progress[^1].Fraction);
        Assert.True(orch.Pending!.Ready);
        Assert.True(File.Exists(AppPaths.PendingStatePath));
        Assert.Equal("new loader", File.ReadAllText(Path.Combine(orch.Pending.PreparedYears[Year], "RALTEVIO.Loader.dll")));
        Assert.Equal(TargetUpdateState.ReadyToInstall, Assert.Single(orch.Targets).State);

        // The call installs the ready years and returns them; the plugin folder and main manifest
        // then hold the new build.
        Assert.Equal(new[] { Year }, orch.InstallReadyYears(onlyClosedRevit: true));
        Assert.Equal("new loader", File.ReadAllText(Path.Combine(AppPaths.PluginDir(Year), "RALTEVIO.Loader.dll")));
        Assert.Contains("RalteVio.Loader.LoaderApplication", File.ReadAllText(AppPaths.AddinPath(Year)));
        // The backup folder is named after the new version with "-pre" and holds the old plugin
        // folder and the main manifest.
        var backup = AppPaths.ProductBackupDir("ZALLAVEL.BIM", "1.0.21-pre", Year);
        Assert.Equal("old loader", File.ReadAllText(Path.Combine(backup, "RALTEVIO", "RALTEVIO.Loader.dll")));
        Assert.True(File.Exists(Path.Combine(backup, "RALTEVIO.addin")));
        // A successful install clears the pending state both in memory and on disk.
        Assert.Null(orch.Pending);
        Assert.False(File.Exists(AppPaths.PendingStatePath));
    }

    [Fact]
    public async Task Update_with_a_package_per_year_stages_the_shared_one_for_a_year_the_manifest_does_not_name()
    {
        // Three installed years, each with a real plugin dll, but the manifest below names only
        // Year and 2026.
        foreach (var year in new[] { "2024", Year, "2026" })
        {
            Write(@"C:\Program Files/Autodesk/Revit " + year + "/Revit.exe");
            File.Copy(typeof(PluginPaths).Assembly.Location, Path.Combine(Directory.CreateDirectory(AppPaths.PluginDir(year)).FullName, "RALTEVIO.dll"));
        }
        var url = StartServer();
        Publish(url, "1.0.21");
        var zip = Path.Combine(_dir, "server", "packages", $"RALTEVIO-{Year}.zip");
        // One zip under two URLs is two packages; 2024 gets the first, 2025's.
        object Package(string year) => new { url = $"{url}/packages/RALTEVIO-{Year}.zip?{year}", sha256 = PluginInstallEngine.ComputeSha256(zip) };
        // Both URLs differ only by their query string, which python's static server ignores, so
        // both fetch the same zip with the same hash.
        Write("server/stable/manifest.json", JsonSerializer.Serialize(new { version = "1.0.21", packages = new Dictionary<string, object> { [Year] = Package(Year), ["2026"] = Package("2026") } }));
        var (orch, _) = Orchestrator(url);
        await orch.CheckForUpdatesAsync(true, None);

        await orch.PrepareUpdateAsync(null, None);
        // 2024 is staged too, though the manifest has no entry for it, and its staged loader is
        // the new one.
        Assert.Equal(new[] { "2024", Year, "2026" }, orch.Pending!.PreparedYears.Keys.Order());
        Assert.Equal("new loader", File.ReadAllText(Path.Combine(orch.Pending.PreparedYears["2024"], "RALTEVIO.Loader.dll")));
    }

    [Fact]
    public void Pending_update_is_resumed_after_a_restart_and_a_failed_install_is_restored_from_its_backup()
    {
        InstallOld();
        // A staged folder written directly, without any download.
        var staged = Payload("staged");
        // The pending state is saved before the orchestrator exists, so ResumePendingAfterStartup
        // has to read it from disk.
        new PendingUpdateStore().Save(new PendingUpdateState
        {
            Product = "ZALLAVEL.BIM",
            Version = "1.0.21",
            StagingRoot = staged,
            TargetYears = new List<string> { Year },
            PreparedYears = new Dictionary<string, string> { [Year] = staged },
            Ready = true
        });
        // The main manifest can't be written: the install fails after the plugin folder was replaced.
        File.Delete(AppPaths.AddinPath(Year));
        // A folder at the manifest path makes writing that file fail.
        Directory.CreateDirectory(AppPaths.AddinPath(Year));

        // No server is started at this address; the test uses only the stored pending state.
        var (orch, _) = Orchestrator("http://127.0.0.1:9");
        orch.ResumePendingAfterStartup();
        Assert.Equal("Найдено подготовленное обновление", orch.StatusText);
        // The failed install returns no years and the old loader is back from the backup. The
        // pending state stays on disk for another try.
        Assert.Empty(orch.InstallReadyYears(onlyClosedRevit: true));
        Assert.Equal("old loader", File.ReadAllText(Path.Combine(AppPaths.PluginDir(Year), "RALTEVIO.Loader.dll")));
        Assert.Equal(new[] { Year }, new PendingUpdateStore().Load()!.TargetYears);

        // Once the manifest path is free again, the same call installs the year and deletes the
        // pending state.
        Directory.Delete(AppPaths.AddinPath(Year));
        Assert.Equal(new[] { Year }, orch.InstallReadyYears(onlyClosedRevit: true));
        Assert.Equal("new loader", File.ReadAllText(Path.Combine(AppPaths.PluginDir(Year), "RALTEVIO.Loader.dll")));
        Assert.Null(new PendingUpdateStore().Load());
    }

    [Fact]
    public async Task Settings_reset_a_blank_url_trim_a_trailing_slash_and_choose_the_channel_manifest()
    {
        var settings = new SettingsStore();
        settings.Load();
        // A blank URL and an empty channel are expected to fall back to the default base URL and
        // the stable channel.
        settings.Update(s => { s.ManifestBaseUrl = " "; s.Channel = ""; });
        Assert.Equal("https://updates.example/downloads/updater", settings.Current.ManifestBaseUrl);
        Assert.Equal(UpdateChannel.Stable, settings.Current.ParsedChannel);

        var url = StartServer();
        Write("server/beta/manifest.json", "{\"version\":\"1.1.0-beta\"}");
        // A settings file written by hand with a trailing slash and the beta channel. Load is
        // expected to trim the slash, and FetchAsync reads beta/manifest.json.
        File.WriteAllText(AppPaths.SettingsPath, $"{{\"manifestBaseUrl\":\"{url}/\",\"channel\":\"beta\"}}");
        settings.Load();
        Assert.Equal(url, settings.Current.ManifestBaseUrl);
        var manifest = await new ManifestClient(_log, () => settings.Current.ManifestBaseUrl).FetchAsync(settings.Current.ParsedChannel, None);
        Assert.Equal("1.1.0-beta", manifest.Version);
    }
}
