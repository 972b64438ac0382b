/*
 * Checks RevitServerClient against a RevitServerStandIn. The server lists, over HTTP on a loopback
 * port, the folder tree that each test writes into its own temporary directory. Each test writes
 * files with Write and asks a client for a folder's contents by a pipe-separated path. It then
 * compares the node names, the folder and occupied flags, and the occupants. ServerTreeCache is
 * keyed by host, so a brand-new client can still get an older listing until that host is cleared.
 */
using System.Net.Http;
using RevitServer.StandIn;
using WorksetReleaser.Launcher.Services;

namespace WorksetReleaser.Launcher.Tests;

// The client against the Revit Server stand-in, which serves a folder tree each test makes as the
// service of Revit 2023, a year older than the client tries first.
public sealed class RevitServerClientTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which is the root the server lists; Dispose deletes
    /// it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("revit-server-").FullName;
    private readonly string _host = "127.0.0.1:" + TestServers.FreePort();
    private readonly RevitServerStandIn _server;

    public RevitServerClientTests() => _server = new RevitServerStandIn("http://" + _host, "2023", _dir);

    public void Dispose()
    {
        // The server is disposed before the folder it serves is deleted.
        _server.Dispose();
        Directory.Delete(_dir, true);
    }


    /// <summary>
    /// Missing parent folders are created, so a file two folders deep is written in one call; empty
    /// content is enough for a model file.
    /// </summary>
    private void Write(string relative, string content = "")
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Names are joined with ", ", so a whole listing, order included, is compared as one string.
    /// </summary>
    private static string Names(IEnumerable<ServerNode> nodes) => string.Join(", ", nodes.Select(n => n.Name));

    [Fact]
    public async Task Finds_the_older_service_and_lists_folders_first_with_the_occupants_of_models()
    {
        Write("Alpha.rvt");
        Write("Проекты/Дом.rvt");
        // The .locks file beside a model holds one user name per line. The test expects it to mark
        // the model occupied with those two names, and not to appear as a node of its own.
        Write("Проекты/Дом.rvt.locks", "ivanov\npetrov\n");
        Write("Проекты/Sub/Deep.rvt");
        var client = new RevitServerClient(_host);

        var root = (await client.GetContentsAsync("")).ToList();
        // The folder is expected before the model at the root, and "Sub" before "Дом.rvt" one
        // level down, so folders come first in a listing.
        Assert.Equal("Проекты, Alpha.rvt", Names(root));
        Assert.True(root[0].IsFolder);
        Assert.False(root[1].IsFolder || root[1].IsOccupied);

        var sub = (await client.GetContentsAsync(root[0].PipePath)).ToList();
        Assert.Equal("Sub, Дом.rvt", Names(sub));
        var model = sub[1];
        // PipePath joins folder and file name with '|', the form GetContentsAsync takes for a
        // subfolder.
        Assert.Equal("Проекты|Дом.rvt", model.PipePath);
        Assert.True(model.IsOccupied);
        Assert.Equal(["ivanov", "petrov"], model.Occupants);
        Assert.Equal("RSN://127.0.0.1/Проекты/Дом.rvt", client.ToRsnPath(model.PipePath));

        Assert.Equal("Deep.rvt", Names(await client.GetContentsAsync(sub[0].PipePath)));
    }

    [Fact]
    public async Task Contents_stay_cached_until_the_host_is_cleared()
    {
        Write("Old.rvt");
        Assert.Equal("Old.rvt", Names(await new RevitServerClient(_host).GetContentsAsync("")));

        Write("New.rvt");
        // A new client still returns the old listing, so the cache is not held by the client
        // instance.
        Assert.Equal("Old.rvt", Names(await new RevitServerClient(_host).GetContentsAsync("")));

        // Clearing the host drops its cached listing, so the next call sees both files in name
        // order.
        ServerTreeCache.ClearHost(_host);
        Assert.Equal("New.rvt, Old.rvt", Names(await new RevitServerClient(_host).GetContentsAsync("")));

        Write("Newer.rvt");
        // With useCache false the server is read even though the entry was just refilled.
        Assert.Equal("New.rvt, Newer.rvt, Old.rvt", Names(await new RevitServerClient(_host).GetContentsAsync("", useCache: false)));
    }

    [Fact]
    public async Task An_unknown_path_or_host_is_an_error()
    {
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new RevitServerClient(_host).GetContentsAsync("Нет"));
        // A path the server doesn't know is expected to come back as InvalidOperationException
        // whose message carries the 404 status.
        Assert.Contains("404", missing.Message);

        // A port with nothing listening is expected to surface as HttpRequestException, not
        // wrapped.
        await Assert.ThrowsAsync<HttpRequestException>(() => new RevitServerClient("127.0.0.1:" + TestServers.FreePort()).GetContentsAsync(""));
    }
}
