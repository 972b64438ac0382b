using Autodesk.Revit.Attributes;

namespace RalteVio.Commands;

/// <summary>
/// «RVT / NWC»: starts RS Manager, the separate program for batch RVT and NWC export (its jobs run
/// through the export processor).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RsManagerCommand : ExternalToolCommand
{
    protected override string Title => "ZALLAVEL.BIM — RS Manager";
    protected override string Program => "RS Manager";
    protected override string ExeName => "RS_Manager.exe";
}
