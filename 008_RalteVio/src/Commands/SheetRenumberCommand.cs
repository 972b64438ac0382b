/*
 * Opens a sheet renumbering window for the active Revit project, but only after an activation
 * check passes. If the check fails, the user gets a chance to activate, and the check runs again.
 * Any exception is passed back to Revit and also shown in a dialog.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.UI;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;

namespace RalteVio.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class SheetRenumberCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication? app = commandData.Application;
        UIDocument? uiDoc = app.ActiveUIDocument;
        Document? doc = uiDoc?.Document;
        // With no open project there is nothing to renumber, so the command fails before any
        // window appears.
        if (doc is null)
        {
            return Result.Failed;
        }

        try
        {
            nint hwnd = app.MainWindowHandle;
            var act = new Services.ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                // The check runs again after the activation dialog, so activating there lets this
                // run continue; otherwise the command ends as Cancelled rather than Failed.
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            RevitDialog.Show(new SheetRenumberWindow(doc), hwnd);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("ZALLAVEL.BIM - Нумерация листов", ex.Message);
            return Result.Failed;
        }
    }
}
