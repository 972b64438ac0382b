namespace WorksetReleaser.Launcher.Services;

/// <summary>Папка или модель Revit Server.</summary>
public sealed class ServerNode
{
    public string Name { get; init; } = "";

    /// <summary>Путь от корня сервера через "|", например "Folder|Sub|Model.rvt".</summary>
    public string PipePath { get; init; } = "";

    public bool IsFolder { get; init; }

    public IReadOnlyList<string> Occupants { get; init; } = [];

    public bool IsOccupied => Occupants.Count > 0;
}
