using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Видимость связей»: views, links and categories in a window, then the chosen linked elements are
/// hidden or shown on each view by LinkVisibilityElementHider, one view per Idling after the command
/// returns; the hider reports when it is done.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class LinkVisibilityCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiApplication = commandData.Application;
        var document = uiApplication.ActiveUIDocument?.Document;
        if (document == null) return Result.Failed;

        try
        {
            var hwnd = uiApplication.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            var window = new LinkVisibilityWindow(uiApplication, document, document.ActiveView);
            if (RevitDialog.Show(window, hwnd) != true || window.ApplyHide == null) return Result.Cancelled;

            var jobs = LinkVisibilityService.CollectJobs(document, window.ApplyViews, window.ApplyLinks, window.ApplyCategories, out var reason);
            if (jobs.Count == 0)
            {
                NoticeWindow.Show(hwnd, LinkVisibilityService.DialogTitle, reason);
                return Result.Cancelled;
            }

            // The hider changes the views later, in its own transactions and posted commands.
            LinkVisibilityElementHider.Start(uiApplication, jobs, window.ApplyHide.Value);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show("ZALLAVEL.BIM - Видимость связей", ex.Message);
            return Result.Failed;
        }
    }
}
