namespace Zallavel.Updater.Domain;

/// <summary>
/// One Revit year as RevitDetector found it; the orchestrator moves State and StatusMessage as
/// the update goes on.
/// </summary>
public sealed class InstalledBimTarget
{
    public string RevitYear { get; set; } = string.Empty;
    public string PluginDirectory { get; set; } = string.Empty;
    public string AddinPath { get; set; } = string.Empty;
    public string? InstalledVersion { get; set; }
    public bool IsRevitInstalled { get; set; }
    public bool IsPluginInstalled { get; set; }
    public bool IsRevitRunning { get; set; }
    public TargetUpdateState State { get; set; }
    public string? StatusMessage { get; set; }
}
