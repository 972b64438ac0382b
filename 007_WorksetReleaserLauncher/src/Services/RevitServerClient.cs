using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace WorksetReleaser.Launcher.Services;

/// <summary>
/// Клиент REST-службы администрирования Revit Server. Адрес берётся из имени хоста
/// ("server" или "server:port"); пути внутри сервера пишутся через "|", корень — "".
/// Служба стоит по пути своего года Revit: годы пакета пробуются от нового к старому, ответивший запоминается для хоста.
/// </summary>
public sealed class RevitServerClient
{
    /// <summary>The Revit years the suite supports (PluginPaths.SupportedYears), newest first.</summary>
    private static readonly string[] Years = ["2026", "2025", "2024", "2023", "2022", "2021"];

    private static readonly ConcurrentDictionary<string, string> HostYears = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The dialog's refresh text promises at most a minute.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(1) };

    public RevitServerClient(string host) => Host = host.Trim();

    public string Host { get; }

    /// <summary>Папки (первыми), затем модели папки; у модели — пользователи, держащие её блокировки.</summary>
    public async Task<IEnumerable<ServerNode>> GetContentsAsync(string pipePath, bool useCache = true)
    {
        if (useCache && ServerTreeCache.TryGet(Host, pipePath, out var cached))
            return cached;

        HttpResponseMessage response = null!;
        foreach (var year in HostYears.TryGetValue(Host, out var known) ? [known] : Years)
        {
            response?.Dispose();
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"http://{Host}/RevitServerAdminRESTService{year}/AdminRESTService.svc/{Uri.EscapeDataString("|" + pipePath)}/contents");
            request.Headers.Add("User-Name", Environment.UserName);
            request.Headers.Add("User-Machine-Name", Environment.MachineName);
            request.Headers.Add("Operation-GUID", Guid.NewGuid().ToString());
            response = await Http.SendAsync(request);
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                HostYears[Host] = year;
                break;
            }
        }

        using var _ = response;
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"сервер {Host} ответил {(int)response.StatusCode} ({response.ReasonPhrase}) на «{ToRsnPath(pipePath)}»");

        var contents = await response.Content.ReadFromJsonAsync<Contents>() ?? new Contents();
        var prefix = pipePath.Length == 0 ? "" : pipePath + "|";
        var nodes = (contents.Folders ?? [])
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new ServerNode { Name = f.Name, PipePath = prefix + f.Name, IsFolder = true })
            .Concat((contents.Models ?? [])
                .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(m => new ServerNode
                {
                    Name = m.Name,
                    PipePath = prefix + m.Name,
                    Occupants = (m.ModelLocksInProgress ?? []).Select(l => l.UserName).Distinct().ToList(),
                }))
            .ToList();

        ServerTreeCache.Set(Host, pipePath, nodes);
        return nodes;
    }

    /// <summary>"Folder|Sub|Model.rvt" gives "RSN://server/Folder/Sub/Model.rvt": the server's name, not the REST port.</summary>
    public string ToRsnPath(string pipePath) => $"RSN://{Host.Split(':')[0]}/{pipePath.Replace('|', '/')}";

    /// <summary>The service answers null for a list it has nothing in.</summary>
    private sealed class Contents
    {
        public List<Entry>? Folders { get; set; }
        public List<Entry>? Models { get; set; }
    }

    private sealed class Entry
    {
        public string Name { get; set; } = "";
        public List<Lock>? ModelLocksInProgress { get; set; }
    }

    private sealed class Lock
    {
        public string UserName { get; set; } = "";
    }
}
