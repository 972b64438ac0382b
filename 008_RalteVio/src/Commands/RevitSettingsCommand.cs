/*
 * Shows the Revit settings window after an activation check. No document is needed, since only the
 * main window handle is used. A true dialog result gives Succeeded; any other result gives
 * Cancelled.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// Delete protection and relinquish-after-sync settings; the background services read them live.
/// Available with no document open.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class RevitSettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            nint hwnd = commandData.Application.MainWindowHandle;
            var act = new Services.ActivationService();
            if (!act.CanUseTools())
            {
                // When the tools are not usable, the activation window is shown modally and the
                // check runs again, so activating there lets the command go on at once.
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            return RevitDialog.Show(new RevitSettingsWindow(), hwnd) == true ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("ZALLAVEL.BIM - Настройки Revit", ex.Message);
            return Result.Failed;
        }
    }
}
