using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Выравнивание видов»: the views and schedules placed on sheets in a window, one of them the source;
/// the chosen targets are moved so that their grid crossing (a schedule: its insertion point) stands
/// where the source's does relative to the title block. ViewAlignmentService opens its own transactions.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AlignViewsCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Выравнивание видов";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication app = commandData.Application;
        Document? doc = app.ActiveUIDocument?.Document;
        if (doc is null)
        {
            return Result.Failed;
        }

        try
        {
            nint hwnd = app.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            var service = new ViewAlignmentService();
            var items = service.CollectPlacedViews(doc);
            if (items.Count == 0)
            {
                TaskDialog.Show(Title, "На листах нет размещённых видов и спецификаций.");
                return Result.Cancelled;
            }

            var window = new ViewAlignmentWindow(items);
            if (RevitDialog.Show(window, hwnd) != true) return Result.Cancelled;

            ViewAlignmentResult result = service.Align(doc, window.Source, window.SelectedTargets);
            string report = "Выравнивание по " + result.ReferenceName + ".\n" +
                            "Выровнено: " + result.AlignedCount + "\n" +
                            "Пропущено: " + result.SkippedCount;
            if (result.MissingAxesCount > 0)
                report += "\nИз них без двух пересекающихся осей на виде: " + result.MissingAxesCount;
            NoticeWindow.Show(hwnd, Title, report);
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
