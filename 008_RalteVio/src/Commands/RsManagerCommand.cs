using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «RVT / NWC»: starts RS Manager, the separate program for batch RVT and NWC export (its jobs run
/// through the export processor). Available with no document open.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RsManagerCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — RS Manager";
    private const string ExeName = "RS_Manager.exe";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            nint hwnd = commandData.Application.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            string? path = ExternalTools.Find(ExeName);
            if (path == null)
            {
                TaskDialog.Show(Title, ExternalTools.MissingMessage("RS Manager", ExeName));
                return Result.Cancelled;
            }

            ExternalTools.Start(path);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
    }
}
