using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// A tool command that starts a separate program from the plugin's tool folder, behind the licence
/// gate, and says so when the program is not there. Available with no document open.
/// </summary>
public abstract class ExternalToolCommand : IExternalCommand
{
    protected abstract string Title { get; }
    protected abstract string Program { get; }
    protected abstract string ExeName { get; }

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
                TaskDialog.Show(Title, ExternalTools.MissingMessage(Program, ExeName));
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
