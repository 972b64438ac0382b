/*
 * Streams one file from a URL to disk, reporting the running byte count after each chunk is
 * written; the target file is only created once the server has answered with a success status.
 */
using System;
using System.Net.Http;
using Zallavel.Updater.Logging;

namespace Zallavel.Updater.Networking;

public sealed class DownloadClient
{
    private static readonly HttpClient Http = new();

    private readonly FileLogger _log;

    public DownloadClient(FileLogger log) => _log = log;

    /// <summary>
    /// Streams url into path, reporting bytes received against Content-Length (0 when the server
    /// gives none). A refused connection or an HTTP error status throws HttpRequestException.
    /// </summary>
    public async Task DownloadAsync(string url, string path, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        _log.Info($"Downloading {url} to {path}");
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as a
        // stream instead of being buffered whole in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // An existing file at path is truncated.
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            received += read;
            // Reads may return fewer bytes than the buffer holds, so a 200,000-byte body could
            // report 81,920, then 163,840, then 200,000.
            progress?.Report(new DownloadProgress(received, total));
        }
    }
}
