using System.Collections.Concurrent;

namespace WorksetReleaser.Launcher.Services;

/// <summary>Содержимое папок Revit Server, общее для всех клиентов процесса, по хосту и пути.</summary>
public static class ServerTreeCache
{
    private static readonly ConcurrentDictionary<(string Host, string PipePath), IReadOnlyList<ServerNode>> Entries = new();

    internal static bool TryGet(string host, string pipePath, out IReadOnlyList<ServerNode> nodes) =>
        Entries.TryGetValue((host.ToLowerInvariant(), pipePath), out nodes!);

    internal static void Set(string host, string pipePath, IReadOnlyList<ServerNode> nodes) =>
        Entries[(host.ToLowerInvariant(), pipePath)] = nodes;

    public static void ClearHost(string host)
    {
        foreach (var key in Entries.Keys.Where(k => k.Host == host.ToLowerInvariant()))
            Entries.TryRemove(key, out _);
    }
}
