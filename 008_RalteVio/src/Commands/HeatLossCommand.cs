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
/// keeps the inputs for the next run and hands them on. The calculation and its Excel report are not built
/// yet: the command reports the rooms of the chosen link it would calculate.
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

            // The calculation takes settings, window.ExcludedRoomIds, window.TypicalFloorSettings,
            // window.ThermalClassByRoomId and settings.ExteriorWallTypeSettings; until it is built, the rooms are counted.
            var linkDocument = window.SelectedLinkItem.Link.GetLinkDocument();
            NoticeWindow.Show(hwnd, Title, CountRooms(linkDocument, settings, window.ExcludedRoomIds));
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
    /// The rooms of the link as the settings window lists them, those excluded, and those left on the levels of
    /// the building composition, with where the Excel report goes.
    /// </summary>
    internal static string CountRooms(Document linkDocument, CalculationSettingsDto settings, ICollection<ElementId> excludedRoomIds)
    {
        var normalizer = new LevelNormalizationService();
        var levels = new HashSet<string>(
            settings.ResidentialLevelNames.Concat(settings.CommercialLevelNames).Select(normalizer.NormalizeLevelName),
            StringComparer.OrdinalIgnoreCase);
        List<RoomInfo> rooms = new RoomCollectorService().CollectRooms(linkDocument);
        int excluded = rooms.Count(room => excludedRoomIds.Contains(room.Id));
        int calculated = rooms.Count(room => !excludedRoomIds.Contains(room.Id) && levels.Contains(room.LevelName));
        return "Связь АР: " + settings.SelectedRevitLinkName + "\n" +
               "Помещений в связи: " + rooms.Count + "\n" +
               "Исключено: " + excluded + "\n" +
               "На уровнях состава здания к расчёту: " + calculated + "\n" +
               "Файл Excel: " + (string.IsNullOrWhiteSpace(settings.ExcelOutputPath) ? "не выбран" : settings.ExcelOutputPath) + "\n\n" +
               "Расчёт теплопотерь по этим настройкам ещё не подключён: файл Excel не создан.";
    }
}
