using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// The heat loss of the rooms of the AR model, W: the envelope the detection finds for each calculation room,
/// Q = K · A · Δt · (1 + Σβ) · n per element (СП 50.13330.2012 (5.4); n is the number of like elements the row
/// stands for, the position factor of the walls, windows and doors in outdoor air being 1), plus infiltration,
/// less household gains, times the general coefficient.
/// </summary>
public class HeatLossCalculationService
{
    /// <summary>Additions by orientation, СНиП 2.04.05-91* прил. 9 а (СП 50.13330 / СП 60.13330 practice).</summary>
    private static readonly Dictionary<string, double> OrientationAdditions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["С"] = 0.10, ["В"] = 0.10, ["З"] = 0.05, ["Ю"] = 0
    };

    /// <summary>
    /// The rooms calculated: placed, not excluded, on a level of the building composition, not on a typical floor
    /// other than its group's calculation floor, and heated (a thermal class other than Cold or Ignore; with no
    /// classes set, the automatic ones). Their envelope is detected among all the rooms of the model and one
    /// result each comes back, in the collector's order.
    /// </summary>
    public List<RoomCalculationResultDto> Calculate(
        Document document,
        CalculationSettingsDto settings,
        ICollection<ElementId> excludedRoomIds,
        TypicalFloorSettings typicalFloors,
        IReadOnlyDictionary<ElementId, string> thermalClassByRoomId)
    {
        var normalizer = new LevelNormalizationService();
        var excluded = new HashSet<ElementId>(excludedRoomIds ?? new List<ElementId>());
        var levels = new HashSet<string>(
            settings.ResidentialLevelNames.Concat(settings.CommercialLevelNames).Select(normalizer.NormalizeLevelName),
            StringComparer.OrdinalIgnoreCase);
        var groups = (typicalFloors?.Groups ?? new List<TypicalFloorGroup>()).Where(g => g.IsActive).ToList();
        var groupByCalculationLevel = new Dictionary<string, TypicalFloorGroup>(StringComparer.OrdinalIgnoreCase);
        var representedLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            var calculationLevel = normalizer.NormalizeLevelName(group.CalculationLevelName);
            groupByCalculationLevel[calculationLevel] = group;
            representedLevels.UnionWith(group.LevelNames.Select(normalizer.NormalizeLevelName).Where(l => !string.Equals(l, calculationLevel, StringComparison.OrdinalIgnoreCase)));
        }

        var collector = new RoomCollectorService();
        List<Room> allRooms = collector.GetPlacedRooms(document);
        var classifier = new ThermalZoneClassificationService();
        var classes = thermalClassByRoomId ?? classifier.ToClassByRoomId(classifier.CreateRows(allRooms, excluded, null));
        List<Room> calculationRooms = allRooms
            .Where(room =>
            {
                string level = normalizer.NormalizeLevelName(room.Level?.Name);
                string thermalClass = classes.TryGetValue(room.Id, out var value) ? value : null;
                return !excluded.Contains(room.Id) && levels.Contains(level) && !representedLevels.Contains(level) &&
                       !string.Equals(thermalClass, ThermalZoneClassificationService.Cold, StringComparison.OrdinalIgnoreCase) && !string.Equals(thermalClass, ThermalZoneClassificationService.Ignore, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
        List<RoomDto> rooms = collector.ToDtos(calculationRooms, settings);
        var roomById = rooms.ToDictionary(r => r.RoomId);

        var detection = new EnvelopeDetectionService();
        EnvelopeAnalysisResult analysis = detection.Analyze(document, calculationRooms, allRooms, roomById, excluded, settings, thermalClassByRoomId);
        // The facade bays and openings that «Размеры по ГОСТ» measures in the model replace the detected walls,
        // windows and doors of the rooms they are assigned to.
        var gostEnvelope = new GostPlanDimensionService().BuildEnvelope(document, calculationRooms.Select(r => r.Id).ToList());
        new GostEnvelopeReconciliationService().Apply(analysis, gostEnvelope, roomById);
        // Floor of a basement, slab of the first floor, roof of the top floor: by floor index and the building's floors.
        var levelContext = new BuildingLevelContext { BuildingFloorsCount = settings.BuildingFloorsCount };
        foreach (var room in calculationRooms)
            foreach (var info in detection.GetHorizontalEnvelopeForRoom(room, levelContext))
                EnvelopeDetectionService.AddInfo(analysis, info, roomById, settings);

        return rooms.Select(room =>
        {
            groupByCalculationLevel.TryGetValue(room.LevelName ?? string.Empty, out var group);
            return CalculateRoom(room, analysis.ItemsByRoom.TryGetValue(room.RoomId, out var items) ? items : new List<EnvelopeItemDto>(), settings, group);
        }).ToList();
    }

    /// <summary>Q of one envelope element, W: K · A · Δt · (1 + Σβ) · n.</summary>
    public static double ItemHeatLossW(EnvelopeItemDto item) =>
        item.K * item.AreaM2 * item.DeltaT * item.AddTotalCoefficient * item.Quantity;

    /// <summary>
    /// One room: its items take K from the settings, Δt from the room and outdoor temperatures and their additions;
    /// a wall's area loses the windows and doors it hosts. The room's result stands for one room; a typical floor
    /// group's calculation floor counts Multiplier times in the building's total.
    /// </summary>
    private static RoomCalculationResultDto CalculateRoom(RoomDto room, List<EnvelopeItemDto> items, CalculationSettingsDto settings, TypicalFloorGroup group)
    {
        double deltaT = Math.Round(room.TemperatureInside - settings.OutdoorTemperature, 1, MidpointRounding.AwayFromZero);
        var vertical = items.Where(i => !string.IsNullOrWhiteSpace(i.Orientation)).ToList();
        bool corner = items.Where(IsWall).Select(i => i.Orientation).Where(o => !string.IsNullOrWhiteSpace(o)).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 2;
        // СНиП 2.04.05-91* прил. 9 а: in a corner room, 0.05 on each wall, window and door when one of them faces
        // N, E, NE or NW, else 0.1.
        double cornerAddition = !corner ? 0 : vertical.Any(i => OrientationAddition(i.Orientation) >= 0.10) ? 0.05 : 0.10;
        // СНиП 2.04.05-91* прил. 9 г: rooms over 4 m high but staircases, 2 % per metre above 4 m, at most 15 %.
        double heightAddition = room.HeightM > 4 && !DefaultSettingsFactory.IsStaircase(room.Name) ? Math.Min(0.02 * (room.HeightM - 4), 0.15) : 0;

        // Measured bays can stand for one host wall several times: each opening is cut out of one row of its host,
        // one on its own side of a loggia first.
        EnvelopeItemDto HostRow(EnvelopeItemDto opening) =>
            items.Where(w => IsWall(w) && w.SourceElementId == opening.HostElementId).OrderBy(w => w.IsFromLoggia != opening.IsFromLoggia).FirstOrDefault();
        foreach (var item in items)
        {
            if (IsWall(item))
            {
                double openings = items.Where(o => !IsWall(o) && o.HostElementId != ElementId.InvalidElementId && HostRow(o) == item)
                    .Sum(o => o.AreaM2 * o.Quantity);
                item.AreaM2 = Math.Round(Math.Max(0, item.AreaM2 - openings), 2, MidpointRounding.AwayFromZero);
            }

            item.K = EnvelopeClassifier.K(settings, item.ConstructionCode);
            item.DeltaT = deltaT;
            bool isVertical = !string.IsNullOrWhiteSpace(item.Orientation);
            item.AddByOrientation = isVertical ? OrientationAddition(item.Orientation) : 0;
            item.AddByTwoExternalWalls = isVertical ? cornerAddition : 0;
            item.AddByHeight = heightAddition;
            // The settings carry no design wind speed, so no wind addition is made.
            item.AddByWind = 0;
            item.AddTotalCoefficient = 1 + item.AddByOrientation + item.AddByTwoExternalWalls + item.AddByHeight + item.AddByWind;
        }

        double envelope = items.Sum(ItemHeatLossW);
        // СНиП 2.04.05-91* прил. 10: Q = 0.28 · L · ρ · c · Δt · k, the norm's 3 m³/h per m² of floor, outdoor air
        // of ρ = 353 / (273 + tн) kg/m³ and c = 1 kJ/(kg·°C); k is the room's infiltration coefficient.
        double infiltration = room.UseInfiltration
            ? 0.28 * 3.0 * room.AreaM2 * (353.0 / (273.0 + settings.OutdoorTemperature)) * 1.0 * deltaT * room.InfiltrationCoefficient
            : 0;
        // СНиП 2.04.05-91* прил. 10: household gains per m² of floor.
        double gains = room.UseInternalGains ? settings.InternalGainsPerM2 * room.AreaM2 : 0;
        // Gains above the losses leave nothing to heat, not a negative load.
        double total = Math.Max(0, (envelope + infiltration - gains) * settings.GeneralCoefficient);

        return new RoomCalculationResultDto
        {
            Room = room,
            EnvelopeItems = items,
            EnvelopeHeatLossW = envelope,
            InfiltrationHeatLossW = infiltration,
            InternalGainsW = gains,
            TotalHeatLossRawW = total,
            // Rounded up to 10 W, so that a heater chosen by it is not short (floating noise aside).
            TotalHeatLossRoundedW = Math.Ceiling(total / 10 - 1e-9) * 10,
            SourceLevelName = room.LevelName,
            OutputLevelName = group?.Name ?? room.LevelName,
            IsTypicalFloorGroup = group != null,
            TypicalMultiplier = group?.Multiplier ?? 1,
            TypicalGroupName = group?.Name,
            TypicalLevelNames = group?.LevelNames.ToList() ?? new List<string>()
        };
    }

    private static bool IsWall(EnvelopeItemDto item) =>
        string.Equals(item.ConstructionCode, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase);

    private static double OrientationAddition(string orientation) =>
        orientation != null && OrientationAdditions.TryGetValue(orientation.Trim(), out var addition) ? addition : 0;
}
