using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands;

/// <summary>
/// Batch export of sheets, views and schedules to PDF and DWG: the export window runs the export,
/// the command reports what was written and what failed.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class PdfDwgExportCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — PDF / DWG";

    /// <summary>The formats, folder, DWG setup and PDF options, kept for the Revit session.</summary>
    private static readonly ExportProfile Profile = new ExportProfile();

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIDocument? uiDoc = commandData.Application.ActiveUIDocument;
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

            var window = new PdfDwgExportWindow(uiDoc, Profile);
            if (RevitDialog.Show(window, hwnd) != true || window.Result == null) return Result.Cancelled;
            NoticeWindow.Show(hwnd, Title, window.Result.Report());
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
