/*
 * Checks UpdateService.CheckAsync against manifest files served over HTTP from a temporary folder.
 * The updater settings written first choose the base URL and the channel, and the channel picks
 * the subfolder whose manifest.json is read. The result compares that version with the test
 * assembly's version. It builds category-prefixed change lines from the release notes, or from the
 * changelog entry for that version.
 */
using System.Diagnostics;
using System.Net.Http;
using RalteVio.Services;

namespace RalteVio.Tests;

// The update check reads the updater's settings (%APPDATA%\ZALLAVEL\Updater\settings.json, here
// under XDG_CONFIG_HOME in a temporary folder) and asks python3 -m http.server over the folder
// "server"; the installed version is that of the RALTEVIO.dll beside the tests.
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-update-").FullName;
    /// <summary>
    /// Set only by StartServer. Dispose kills the process if it is still running.
    /// </summary>
    private Process? _server;

    public UpdateServiceTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);
    }

    public void Dispose()
    {
        if (_server is { HasExited: false }) _server.Kill();
        _server?.Dispose();
        Directory.Delete(_dir, true);
    }

    private void Write(string relative, string content)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private void PointUpdaterAt(string baseUrl, string channel) =>
        Write("roaming/ZALLAVEL/Updater/settings.json", $$"""{"checkIntervalHours": 4, "channel": "{{channel}}", "manifestBaseUrl": "{{baseUrl}}/", "lastCheckUtc": "2025-01-31T10:00:00+00:00"}""");


    private string StartServer()
    {
        // Serves the server subfolder and returns the URL it listens on.
        _server = TestServers.StartStatic(Path.Combine(_dir, "server"), out var url);
        return url;
    }

    [Fact]
    public async Task NewerVersionOnTheUpdatersChannelIsOfferedWithItsChanges()
    {
        var baseUrl = StartServer();
        PointUpdaterAt(baseUrl, "beta");
        // A stable manifest is present as well, to show that the beta channel is the one read.
        Write("server/stable/manifest.json", """{"version":"1.0.0"}""");
        Write("server/beta/manifest.json", """
            {"version":"v99.1.0-beta","releaseDate":"2025-01-31","packages":{"2025":{"url":"x","sha256":"","size":1}},
             "releaseNotes":{"new":["Окно «О программе»"],"improvements":[],"fixes":["Нумерация листов"]},
             "changelog":[{"version":"1.0.0","notes":{"new":["Старое"]}}]}
            """);

        var result = await new UpdateService().CheckAsync();

        // v99.1.0-beta counts as newer than the installed assembly version.
        Assert.True(result.IsNewer);
        Assert.Equal("v99.1.0-beta", result.Version);
        Assert.Equal("2025-01-31", result.ReleaseDate);
        // Empty categories are skipped and each note carries its category's label. With release
        // notes present, the changelog's Старое entry is not used.
        Assert.Equal(new[] { "Новое: Окно «О программе»", "Исправления: Нумерация листов" }, result.Changes);
    }

    [Fact]
    public async Task InstalledVersionIsNotOfferedAndChangesComeFromItsChangelogEntry()
    {
        var baseUrl = StartServer();
        PointUpdaterAt(baseUrl, "stable");
        // The product's version RALTEVIO.dll is built as (its <Version>, three numbers as a manifest writes them).
        var installed = typeof(UpdateService).Assembly.GetName().Version!.ToString(3);
        // $$$ lets the JSON's single and double braces stand as text while {{{installed}}}
        // interpolates.
        Write("server/stable/manifest.json", $$$"""
            {"version":"{{{installed}}}","changelog":[{"version":"0.9"},{"version":"{{{installed}}}","notes":{"improvements":["Быстрее"]}}]}
            """);

        var result = await new UpdateService().CheckAsync();

        Assert.False(result.IsNewer);
        Assert.Equal(installed, result.Version);
        // Without release notes, the changes come from the changelog entry whose version equals
        // the manifest's. The 0.9 entry is ignored.
        Assert.Equal(new[] { "Улучшения: Быстрее" }, result.Changes);
    }

    [Fact]
    public async Task UnreachableServerOrMissingManifestThrowsForTheUnavailablePath()
    {
        // Nothing listens on this port, so the request fails with HttpRequestException.
        PointUpdaterAt($"http://127.0.0.1:{TestServers.FreePort()}", "stable");
        await Assert.ThrowsAsync<HttpRequestException>(() => new UpdateService().CheckAsync());

        // The server runs, but no stable/manifest.json exists under it, and that missing file also
        // surfaces as HttpRequestException.
        PointUpdaterAt(StartServer(), "stable");
        await Assert.ThrowsAsync<HttpRequestException>(() => new UpdateService().CheckAsync());
    }
}
