/*
 * Tests ActivationService against a licence server that refuses every request; a new server starts
 * on a free port in the constructor and is disposed after each test. WriteAccount writes
 * account.json at SettingsPath before the service is built, and the server address and any token
 * are read from there. Each case checks that the result message, LastMessage, CanUseTools and
 * ActiveUntil agree that the tools stay locked.
 */
using LicenseServer.StandIn;
using RalteVio.Services;

namespace RalteVio.Tests;

// The licence against the licence server stand-in, which refuses everything. The service reads the
// server's address and the stored token from %APPDATA%\Zallavel\RevitPlugin\account.json, here
// under XDG_CONFIG_HOME in a temporary folder.
public sealed class ActivationServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-activation-").FullName;
    /// <summary>
    /// A free port is picked per test instance, so that parallel test classes don't share a server.
    /// </summary>
    private readonly string _url = "http://127.0.0.1:" + TestServers.FreePort();
    private readonly LicenseServerStandIn _server;

    public ActivationServiceTests()
    {
        // Set before the service or SettingsPath is used, so that the settings file lands in the
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);
        _server = new LicenseServerStandIn(_url);
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_dir, true);
    }


    private static void WriteAccount(string json)
    {
        // The settings folder is created first, because WriteAllText doesn't create folders.
        Directory.CreateDirectory(Path.GetDirectoryName(ActivationService.SettingsPath)!);
        File.WriteAllText(ActivationService.SettingsPath, json);
    }

    [Fact]
    public void Sign_in_refused_leaves_the_tools_locked_and_shows_the_servers_message()
    {
        WriteAccount($$"""{"serverUrl": "{{_url}}"}""");
        var service = new ActivationService();

        var result = service.SignIn("user@example.org", "secret", startTrial: false);

        Assert.False(result.Success);
        Assert.Null(result.ExpiresOn);
        Assert.StartsWith("Вход для user@example.org отклонён", result.Message);
        Assert.Equal(result.Message, service.LastMessage);
        Assert.False(service.CanUseTools());
        Assert.Null(service.ActiveUntil());
        // A refused sign-in stores no token in the settings file.
        Assert.DoesNotContain("token", File.ReadAllText(ActivationService.SettingsPath));
    }

    [Fact]
    public void Trial_refused()
    {
        WriteAccount($$"""{"serverUrl": "{{_url}}"}""");
        var service = new ActivationService();

        var result = service.SignIn("user@example.org", "secret", startTrial: true);

        Assert.False(result.Success);
        Assert.StartsWith("Пробный период для user@example.org не предоставлен", result.Message);
        Assert.False(service.CanUseTools());
    }

    [Fact]
    public async Task Device_login_shows_the_code_then_is_denied()
    {
        WriteAccount($$"""{"serverUrl": "{{_url}}"}""");
        var service = new ActivationService();
        string? shown = null;

        // The callback receives the code and the address shown to the user; the denial follows
        // after it.
        var result = await service.SignInWithDeviceAsync((code, url) => shown = code + " " + url, CancellationToken.None);

        // The code is two groups of four word characters, followed by the server's /device page.
        Assert.Matches(@"^\w{4}-\w{4} " + _url + "/device", shown);
        Assert.False(result.Success);
        Assert.StartsWith("Вход с устройства", result.Message);
        Assert.Contains("отклонён", result.Message);
        Assert.False(service.CanUseTools());
    }

    [Fact]
    public void No_stored_sign_in_means_no_licence()
    {
        WriteAccount($$"""{"serverUrl": "{{_url}}"}""");
        var service = new ActivationService();

        Assert.False(service.IsActivated());
        Assert.Null(service.ActiveUntil());
        Assert.False(service.CanUseTools());
        Assert.StartsWith("Вход не выполнен", service.LastMessage);
    }

    [Fact]
    public void Stored_token_and_end_date_count_for_nothing_without_the_servers_yes()
    {
        // A stored token and an end date, but the server refuses to confirm them.
        WriteAccount($$"""{"serverUrl": "{{_url}}", "token": "stored-token", "activeUntil": "2020-01-31"}""");
        var service = new ActivationService();

        Assert.False(service.CanUseTools());
        Assert.Null(service.ActiveUntil());
        // Neither the stored token nor the stored date is taken as proof of a licence.
        Assert.StartsWith("Лицензия не подтверждена", service.LastMessage);
    }

    [Fact]
    public void Unreachable_or_unset_server_says_so_and_keeps_the_tools_locked()
    {
        // A second free port with no server listening, so the connection fails.
        WriteAccount($$"""{"serverUrl": "http://127.0.0.1:{{TestServers.FreePort()}}"}""");
        var service = new ActivationService();

        var result = service.SignIn("user@example.org", "secret", startTrial: false);

        Assert.False(result.Success);
        Assert.StartsWith("Нет связи с сервером учётных записей", result.Message);
        Assert.False(service.CanUseTools());

        // Without a serverUrl the service reports the missing address rather than a connection
        // failure.
        WriteAccount("{}");
        Assert.StartsWith("Адрес сервера учётных записей не задан", new ActivationService().SignIn("user@example.org", "secret", false).Message);
    }
}
