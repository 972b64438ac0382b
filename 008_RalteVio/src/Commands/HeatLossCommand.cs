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
/// «Теплопотери»: the settings window takes the AR link, the building composition, the room exclusions,
/// typical floors, thermal classes, exterior wall types, temperatures and K values; on export the command
/// keeps the inputs for the next run, calculates the heat loss of the link's rooms and writes the Excel
/// report, then says where the report went, or why there is none.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class HeatLossCommand : IExternalCommand
{
    private const string Title = "ZALLAVEL.BIM — Теплопотери";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document == null) return Result.Failed;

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
                NoticeWindow.Show(hwnd, Title, "В модели нет загруженных связей. Загрузите связь АР и запустите команду снова.");
                return Result.Cancelled;
            }

            var window = new SettingsWindow(links);
            if (RevitDialog.Show(window, hwnd) != true || !window.ExportRequested) return Result.Cancelled;

            CalculationSettingsDto settings = window.ToSettings();
            settings.HostModelDisplayName = document.Title;
            new HeatLossUiSettingsService().SaveFrom(settings);

            var linkDocument = window.SelectedLinkItem.Link.GetLinkDocument();
            NoticeWindow.Show(hwnd, Title, CalculateAndReport(linkDocument, settings, window.ExcludedRoomIds,
                window.TypicalFloorSettings, window.ThermalClassByRoomId));
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            TaskDialog.Show(Title, ex.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// The heat loss of the link's rooms as the settings say, written to the settings' Excel file: where it went and
    /// the building's total, or why there is no report (no file chosen, no room to calculate).
    /// </summary>
    internal static string CalculateAndReport(Document linkDocument, CalculationSettingsDto settings, ICollection<ElementId> excludedRoomIds,
        TypicalFloorSettings typicalFloors, IReadOnlyDictionary<ElementId, string> thermalClassByRoomId)
    {
        if (string.IsNullOrWhiteSpace(settings.ExcelOutputPath))
            return "Файл Excel не выбран: отчёт не создан.";
        var results = new HeatLossCalculationService().Calculate(linkDocument, settings, excludedRoomIds, typicalFloors, thermalClassByRoomId);
        if (results.Count == 0)
            return "Связь АР: " + settings.SelectedRevitLinkName + "\n" +
                   "Нет помещений к расчёту: все исключены, холодные или не на уровнях состава здания. Отчёт не создан.";
        HeatLossExcelReportService.Write(settings.ExcelOutputPath, settings, results);
        return "Связь АР: " + settings.SelectedRevitLinkName + "\n" +
               "Рассчитано помещений: " + results.Count + "\n" +
               "Теплопотери здания: " + results.Sum(r => r.TotalHeatLossRoundedW * r.TypicalMultiplier).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " Вт\n" +
               "Отчёт Excel: " + settings.ExcelOutputPath;
    }
}
