using Autodesk.Revit.Attributes;

namespace RalteVio.Commands;

/// <summary>
/// «Освобождение РН»: starts WorksetReleaser.Launcher (007), the separate program that picks Revit
/// Server, local and network models and hands them to WorksetReleaser.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class WorksetReleaserCommand : ExternalToolCommand
{
    protected override string Title => "ZALLAVEL.BIM — Освобождение рабочих наборов";
    protected override string Program => "WorksetReleaser";
    protected override string ExeName => "WorksetReleaser.Launcher.exe";
}
