using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Отверстия»: the window places the opening tasks of a link into the walls and floors of this model
/// and tags and dimensions the openings on views; each of its actions opens its own transactions and
/// shows its own report.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class OpeningsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDoc = commandData.Application.ActiveUIDocument;
        if (uiDoc?.Document is null)
        {
            return Result.Failed;
        }

        try
        {
            var hwnd = commandData.Application.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            RevitDialog.Show(new OpeningsWindow(uiDoc), hwnd);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("ZALLAVEL.BIM - Отверстия", ex.Message);
            return Result.Failed;
        }
    }
}
