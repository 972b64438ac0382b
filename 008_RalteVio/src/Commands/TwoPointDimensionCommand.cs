/*
 * Runs the two-point dimension tool. After an activation check and a view check, a window picks
 * the categories, and then each pair of picked points goes to TwoPointDimensionService.Create for
 * one dimension chain. The diagnostics object is shared by every stage: SetStage names each step
 * before it runs, and the session log gets the categories, each point and each created dimension.
 * The picks repeat only while RepeatUntilEscape is on. Esc leaves through the caught cancellation,
 * after which the count of created dimensions decides the result.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Размеры по двум точкам»: the categories in a window, then two picked points and one dimension chain
/// across what the line between them crosses; with RepeatUntilEscape the picks repeat until Esc. Each stage
/// is written to the session log of TwoPointDimensionDiagnosticService.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class TwoPointDimensionCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var diagnostics = new TwoPointDimensionDiagnosticService();
        // Counts the dimensions made. It is read after the loop, or after Esc, to choose Succeeded
        // or Cancelled.
        var created = 0;
        try
        {
            var hwnd = commandData.Application.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            var uiDocument = commandData.Application.ActiveUIDocument;
            var document = uiDocument?.Document;
            var view = document?.ActiveView;
            diagnostics.BeginSession(commandData.Application, document!, view!);
            if (uiDocument == null || document == null) return Result.Failed;
            // A view that IsSupportedView refuses ends the command as Cancelled before any window
            // opens; the message names plan, section and elevation as the views that work.
            if (!TwoPointDimensionService.IsSupportedView(view))
            {
                diagnostics.ShowExpectedMessage(TwoPointDimensionDiagnosticService.ToolName,
                    "Размеры по двум точкам ставятся на плане, разрезе или фасаде. Откройте такой вид и запустите команду снова.");
                return Result.Cancelled;
            }

            diagnostics.SetStage("Выбор категорий");
            var store = new AlongLineDimensionSettingsStore();
            var settings = store.Load();
            var service = new TwoPointDimensionService(document, view);
            var links = new LinkedModelService().GetLoadedLinks(document);
            var window = new TwoPointDimensionWindow(service, settings, links);
            if (RevitDialog.Show(window, hwnd) != true) return Result.Cancelled;
            // The settings object given to the window is saved only when the window returns true.
            // Closing it any other way leaves the stored settings as they were.
            store.Save(settings);
            var categories = window.Categories.Where(o => o.Enabled).ToList();
            diagnostics.WriteCategories(categories);

            diagnostics.SetStage("Рабочая плоскость вида");
            // This is set before the first pick because Selection.PickPoint needs a work plane on
            // the active view.
            service.EnsureWorkPlane();
            do
            {
                diagnostics.SetStage("Выбор первой точки");
                var first = uiDocument.Selection.PickPoint("Размеры по двум точкам: первая точка (Esc — выход)");
                diagnostics.WritePoint("Первая точка", first);
                diagnostics.SetStage("Выбор второй точки");
                var second = uiDocument.Selection.PickPoint("Размеры по двум точкам: вторая точка (Esc — выход)");
                diagnostics.WritePoint("Вторая точка", second);

                diagnostics.SetStage("Построение размера");
                var dimension = service.Create(categories, first, second, settings.SuppressZeroSegments, out var refusal);
                if (dimension == null)
                {
                    diagnostics.ShowExpectedMessage(TwoPointDimensionDiagnosticService.ToolName, refusal!);
                    // In a do-while, continue jumps to the while test. With RepeatUntilEscape off,
                    // a refused chain ends the loop with nothing made, so the command returns
                    // Cancelled.
                    continue;
                }
                // Example: with RepeatUntilEscape on, three point pairs of which one is refused,
                // followed by Esc, give created = 2, so the command returns Succeeded.
                created++;
                diagnostics.Write("Размер создан: id=" + RevitElementId.Long(dimension.Id) + ", ссылок: " + dimension.References.Size);
            }
            while (settings.RepeatUntilEscape);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Esc ends the picks quietly.
            diagnostics.Write("Выбор точек завершён (Esc).");
        }
        catch (Exception ex)
        {
            diagnostics.ShowUnexpectedError(ex);
            message = ex.Message;
            return Result.Failed;
        }

        // Revit undoes what a command did when it returns Cancelled: the dimensions made stay only with Succeeded.
        return created > 0 ? Result.Succeeded : Result.Cancelled;
    }
}
