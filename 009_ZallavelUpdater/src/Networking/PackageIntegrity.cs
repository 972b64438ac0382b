using System;
using Zallavel.Install;

namespace Zallavel.Updater.Networking;

public static class PackageIntegrity
{
    /// <summary>
    /// Throws unless the file's SHA-256 equals the manifest's hex value (case ignored); a blank
    /// value never matches.
    /// </summary>
    public static void EnsureMatches(string file, string sha256)
    {
        var actual = PluginInstallEngine.ComputeSha256(file);
        if (!string.Equals(actual, sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"SHA-256 пакета не совпадает: ожидался {sha256}, получен {actual}.");
    }
}
