using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Визуальный анализ»: the window takes the roles of this model and of a loaded AR or KJ link, the levels
/// and the categories, and builds (or updates) one check 3D view per level and category through
/// ArKjVisualAnalysisService; the command reports what was made and opens the first view.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ArKjVisualAnalysisCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Визуальный анализ АР-КЖ";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        if (uiDocument == null || document == null) return Result.Failed;

        try
        {
            var hwnd = commandData.Application.MainWindowHandle;
            var act = new ActivationService();
            if (!act.CanUseTools())
            {
                RevitDialog.Show(new ActivationWindow(act, embedded: false), hwnd);
                if (!act.CanUseTools()) return Result.Cancelled;
            }

            var links = new LinkedModelService().GetLoadedLinks(document);
            if (links.Count == 0)
            {
                NoticeWindow.Show(hwnd, Title, "В модели нет загруженных связей. Загрузите связь АР или КЖ и запустите команду снова.");
                return Result.Cancelled;
            }

            // The window runs the analysis itself and stays open on a refusal, so the user can change the inputs.
            var window = new ArKjVisualAnalysisWindow(document, uiDocument, links);
            if (RevitDialog.Show(window, hwnd) != true || window.RunResult == null) return Result.Cancelled;

            var result = window.RunResult;
            NoticeWindow.Show(hwnd, Title, result.Message);
            var first = result.Views.Select(v => document.GetElement(v.ViewId)).OfType<View>().FirstOrDefault();
            if (first != null) uiDocument.ActiveView = first;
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
