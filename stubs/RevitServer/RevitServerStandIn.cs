// Stand-in for Revit Server (its admin REST service), written from the launcher's client
// (007 Services/RevitServerClient): it answers
// GET /RevitServerAdminRESTService<year>/AdminRESTService.svc/|Folder|Sub/contents from a folder
// tree on disk, for the one Revit year it is started for, to requests carrying the service's
// User-Name, User-Machine-Name and Operation-GUID headers. Sub-folders are folders, *.rvt
// files are models, and the lines of "<model>.locks" beside a model are the users who hold locks in
// it; like the service, it answers null for a list it has nothing in.
// Start: dotnet run --project stubs/RevitServer -- --urls http://127.0.0.1:PORT --year 2023 <folder>
using System.Net;
using System.Text.Json;

namespace RevitServer.StandIn;

public sealed class RevitServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly string _service;

    public RevitServerStandIn(string url, string year, string root)
    {
        _root = Path.GetFullPath(root);
        _service = "RevitServerAdminRESTService" + year;
        _listener.Prefixes.Add(url.TrimEnd('/') + "/");
        _listener.Start();
        _ = Task.Run(() => LoopbackServer.ServeAsync(_listener, request => { var (status, body) = Answer(request); return LoopbackServer.Json(status, body); }));
    }

    public static int Main(string[] args)
    {
        if (args.Length != 5 || args[0] != "--urls" || args[2] != "--year" || !int.TryParse(args[3], out _) || !Directory.Exists(args[4]))
        {
            Console.Error.WriteLine("usage: --urls http://127.0.0.1:PORT --year <Revit year> <folder>");
            return 2;
        }

        using var server = new RevitServerStandIn(args[1], args[3], args[4]);
        Console.WriteLine($"Revit Server stand-in ({server._service}) on {args[1]} serving {server._root}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Dispose() => _listener.Close();

    private (int Status, object Body) Answer(HttpListenerRequest request)
    {
        // /RevitServerAdminRESTService<year>/AdminRESTService.svc/<|pipe path>/contents
        var parts = request.RawUrl!.Split('?')[0].Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (request.HttpMethod != "GET" || parts.Length != 5 || parts[1] != _service
            || parts[2] != "AdminRESTService.svc" || parts[4] != "contents" || !parts[3].StartsWith('|'))
            return (404, new { Error = "unknown request" });
        if (new[] { "User-Name", "User-Machine-Name", "Operation-GUID" }.Any(h => string.IsNullOrEmpty(request.Headers[h])))
            return (400, new { Error = "User-Name, User-Machine-Name and Operation-GUID headers are required" });

        var names = parts[3].Split('|', StringSplitOptions.RemoveEmptyEntries);
        var folder = Path.Combine([_root, .. names]);
        if (names.Any(n => n is "." or "..") || !Directory.Exists(folder))
            return (404, new { Error = "no folder " + parts[3] });

        var folders = Directory.GetDirectories(folder).Select(d => new { Name = Path.GetFileName(d) }).ToList();
        var models = Directory.GetFiles(folder, "*.rvt").Select(f => new
        {
            Name = Path.GetFileName(f),
            ModelLocksInProgress = OrNull((File.Exists(f + ".locks") ? File.ReadAllLines(f + ".locks") : [])
                .Where(u => u.Trim().Length > 0).Select(u => new { UserName = u.Trim() }).ToList()),
        }).ToList();
        return (200, new { Folders = OrNull(folders), Models = OrNull(models) });
    }

    private static List<T>? OrNull<T>(List<T> list) => list.Count == 0 ? null : list;
}
