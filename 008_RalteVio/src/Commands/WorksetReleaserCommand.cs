using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Освобождение РН»: starts WorksetReleaser.Launcher (007), the separate program that picks Revit
/// Server, local and network models and hands them to WorksetReleaser. Available with no document
/// open.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class WorksetReleaserCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Освобождение рабочих наборов";
    private const string ExeName = "WorksetReleaser.Launcher.exe";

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
                TaskDialog.Show(Title, ExternalTools.MissingMessage("WorksetReleaser", ExeName));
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
