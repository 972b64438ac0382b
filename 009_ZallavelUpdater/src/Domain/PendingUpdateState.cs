namespace Zallavel.Updater.Domain;

/// <summary>
/// A downloaded, checked and unpacked update waiting for install (pending.json), so a restart
/// resumes it. PreparedYears maps each Revit year to its staged plugin folder.
/// </summary>
public sealed class PendingUpdateState
{
    public string Product { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Channel { get; set; }
    public string StagingRoot { get; set; } = string.Empty;
    public string PackagePath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public List<string> TargetYears { get; set; } = new();
    public Dictionary<string, string> PreparedYears { get; set; } = new();
    public DateTimeOffset DownloadedAt { get; set; }
    public bool Ready { get; set; }
}
