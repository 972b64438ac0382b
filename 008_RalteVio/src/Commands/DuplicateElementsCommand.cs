using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// «Дубликаты»: elements of identical geometry on the active view, listed in a window that selects,
/// temporarily isolates or deletes the later copies (the original of each group is its lowest id).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DuplicateElementsCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Дубликаты";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication app = commandData.Application;
        UIDocument? uiDoc = app.ActiveUIDocument;
        Document? doc = uiDoc?.Document;
        View? view = doc?.ActiveView;
        if (doc is null || view is null)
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

            List<DuplicateElementRow> rows = new DuplicateElementService().Find(doc, view);
            if (rows.Count == 0)
            {
                NoticeWindow.Show(hwnd, Title, "На виде «" + view.Name + "» дубликатов не найдено.");
                return Result.Succeeded;
            }

            RevitDialog.Show(new DuplicateElementsWindow(uiDoc!, view, rows), hwnd);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>Selects the later copies in the model; returns how many.</summary>
    internal static int SelectLaterCopies(UIDocument uiDocument, IEnumerable<DuplicateElementRow> rows)
    {
        List<ElementId> ids = LaterCopies(rows);
        uiDocument.Selection.SetElementIds(ids);
        return ids.Count;
    }

    /// <summary>Isolates the later copies temporarily on the view; returns how many.</summary>
    internal static int IsolateLaterCopies(Document document, View view, IEnumerable<DuplicateElementRow> rows)
    {
        List<ElementId> ids = LaterCopies(rows);
        using var transaction = new Transaction(document, "ZALLAVEL: изоляция дубликатов");
        transaction.Start();
        view.IsolateElementsTemporary(ids);
        transaction.Commit();
        return ids.Count;
    }

    /// <summary>Deletes the later copies in one transaction; returns how many.</summary>
    internal static int DeleteLaterCopies(Document document, IEnumerable<DuplicateElementRow> rows)
    {
        List<ElementId> ids = LaterCopies(rows);
        using var transaction = new Transaction(document, "ZALLAVEL: удаление дубликатов");
        transaction.Start();
        document.Delete(ids);
        transaction.Commit();
        return ids.Count;
    }

    private static List<ElementId> LaterCopies(IEnumerable<DuplicateElementRow> rows) =>
        rows.Select(row => row.DuplicateId).ToList();
}
