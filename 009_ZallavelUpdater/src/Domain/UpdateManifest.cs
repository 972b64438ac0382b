namespace Zallavel.Updater.Domain;

/// <summary>
/// The update server's manifest (camelCase JSON). Packages are keyed by Revit year; the updater
/// entry is the updater's own new build.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string? Channel { get; set; }
    public string? ReleaseDate { get; set; }
    public Dictionary<string, PackageInfo> Packages { get; set; } = new();
    public ReleaseNotesSection? ReleaseNotes { get; set; }
    public List<ChangelogEntry>? Changelog { get; set; }
    public UpdaterPackageInfo? Updater { get; set; }
}

public sealed class PackageInfo
{
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    /// <summary>Bytes; only feeds the progress bar, 0 when unknown.</summary>
    public long Size { get; set; }
}

public sealed class UpdaterPackageInfo
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class ReleaseNotesSection
{
    public List<string> New { get; set; } = new();
    public List<string> Improvements { get; set; } = new();
    public List<string> Fixes { get; set; } = new();
}

public sealed class ChangelogEntry
{
    public string Version { get; set; } = string.Empty;
    public string? ReleaseDate { get; set; }
    public ReleaseNotesSection? Notes { get; set; }
}
