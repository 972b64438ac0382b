/*
 * Opens the task status window for the active UI document, behind the same activation gate as the
 * other tool commands. Failures are turned into text by ApiErrorText, returned to Revit and shown
 * to the user.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class TaskStatusCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var hwnd = commandData.Application.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            RevitDialog.Show(new TaskStatusWindow(commandData.Application.ActiveUIDocument), hwnd);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The text is built once, so Revit's message field and the dialog show the same
            // string.
            message = ApiErrorText.From(ex);
            TaskDialog.Show("ZALLAVEL.BIM — Статус задачи", message);
            return Result.Failed;
        }
    }
}
