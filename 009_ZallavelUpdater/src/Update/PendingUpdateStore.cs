/*
 * Persists a pending update state as camel-case JSON at a fixed path, and reads it back or deletes
 * it. Load and Save share one set of options, so the names written are the names read.
 */
using System.IO;
using System.Text.Json;
using Zallavel.Updater.Configuration;
using Zallavel.Updater.Domain;

namespace Zallavel.Updater.Update;

public sealed class PendingUpdateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public PendingUpdateState? Load()
    {
        // A missing, unreadable or malformed file all give null instead of an exception.
        if (!File.Exists(AppPaths.PendingStatePath)) return null;
        try
        {
            return JsonSerializer.Deserialize<PendingUpdateState>(File.ReadAllText(AppPaths.PendingStatePath), JsonOptions);
        }
        catch { return null; }
    }

    public void Save(PendingUpdateState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.PendingStatePath)!);
        var tmp = AppPaths.PendingStatePath + ".tmp";
        // The state is written to a side file and then swapped in, so a failed write leaves the
        // old file intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions));
        if (File.Exists(AppPaths.PendingStatePath))
            File.Replace(tmp, AppPaths.PendingStatePath, null);
        else
            File.Move(tmp, AppPaths.PendingStatePath);
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(AppPaths.PendingStatePath)) File.Delete(AppPaths.PendingStatePath);
        }
        catch { /* best effort */ }
    }
}
