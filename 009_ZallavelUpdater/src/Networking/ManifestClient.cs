using System;
using System.Net.Http;
using System.Text.Json;
using Zallavel.Updater.Domain;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Networking;

/// <summary>
/// Reads the manifest of a channel from {base}/{channel}/manifest.json (e.g.
/// .../updater/stable/manifest.json) and the older single {base}/latest.json. The base URL is read
/// on every call.
/// </summary>
public sealed class ManifestClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly FileLogger _log;
    private readonly Func<string> _baseUrl;

    public ManifestClient(FileLogger log, Func<string> baseUrl)
    {
        _log = log;
        _baseUrl = baseUrl;
    }

    public Task<UpdateManifest> FetchAsync(UpdateChannel channel, CancellationToken ct)
        => GetAsync($"{_baseUrl()}/{channel.ToString().ToLowerInvariant()}/manifest.json", ct);

    /// <summary>
    /// Null when latest.json is missing, unreachable or unreadable.
    /// </summary>
    public async Task<UpdateManifest?> TryFetchLegacyLatestAsync(CancellationToken ct)
    {
        try
        {
            return await GetAsync($"{_baseUrl()}/latest.json", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log.Warn($"Legacy manifest failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A refused connection or an HTTP error status throws HttpRequestException.
    /// </summary>
    private async Task<UpdateManifest> GetAsync(string url, CancellationToken ct)
    {
        _log.Info("Fetching manifest " + url);
        using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, JsonOptions, ct).ConfigureAwait(false);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            throw new InvalidDataException("В manifest нет версии: " + url);
        return manifest;
    }
}
