/*
 * Reads placed rooms from a Revit document in a fixed order and maps them to RoomInfo for listing
 * or to RoomDto for the heat-loss calculation. Both paths start from GetPlacedRooms or its
 * ordering and filter. ToDtos adds storey height from level data plus per-room settings. Each
 * setting is looked up by the name from RoomTypeNameService, with a DefaultSettingsFactory default
 * when no entry matches.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public class RoomCollectorService
{
    private static readonly LevelNormalizationService LevelNormalizer = new LevelNormalizationService();

    /// <summary>
    /// Rooms with no area or no location are dropped. Rooms are ordered by floor index, then by the
    /// digits of their number, then by name. A level that cannot be parsed counts as floor 0.
    /// </summary>
    public List<Room> GetPlacedRooms(Document document)
    {
        return new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(IsValidRoom)
            .OrderBy(r => FloorIndex(r.Level?.Name))
            .ThenBy(r => NaturalNumber(r.Number))
            .ThenBy(r => r.Name)
            .ToList();
    }

    /// <summary>
    /// Area and volume are rounded to 2 decimals here, and a non-positive volume becomes 0.
    /// NormalizedLevelName and LevelName get the same normalized value, while the raw level name is
    /// kept separately.
    /// </summary>
    public List<RoomInfo> CollectRooms(Document doc) =>
        GetPlacedRooms(doc)
            .Select(room => new RoomInfo
            {
                Id = room.Id,
                UniqueId = room.UniqueId,
                Number = ReadRoomNumber(room),
                Name = RoomTypeNameService.GetRoomType(room),
                OriginalLevelName = room.Level?.Name ?? string.Empty,
                NormalizedLevelName = LevelNormalizer.NormalizeLevelName(room.Level?.Name),
                LevelName = LevelNormalizer.NormalizeLevelName(room.Level?.Name),
                Area = Math.Round(RevitUnitService.ToSquareMeters(room.Area), 2, MidpointRounding.AwayFromZero),
                Volume = Math.Round(room.Volume > 0 ? RevitUnitService.ToCubicMeters(room.Volume) : 0, 2, MidpointRounding.AwayFromZero)
            })
            .ToList();

    public List<RoomDto> ToDtos(
        IEnumerable<Room> rooms,
        CalculationSettingsDto settings,
        Document? levelsDocument = null)
    {
        // A null sequence gives an empty result. Level heights come from levelsDocument if given,
        // else from the first room document that is not linked, else from any room document.
        var roomList = rooms?.ToList() ?? new List<Room>();
        var docForLevels = levelsDocument
            ?? roomList.Select(r => r.Document).FirstOrDefault(d => d != null && !d.IsLinked)
            ?? roomList.Select(r => r.Document).FirstOrDefault(d => d != null);
        var list = new List<RoomDto>();
        foreach (var room in roomList)
        {
            var area = RevitUnitService.ToSquareMeters(room.Area);
            var volume = room.Volume > 0 ? RevitUnitService.ToCubicMeters(room.Volume) : 0;
            var floor = FloorIndex(room.Level?.Name);
            // HeightM is the storey height for the room's floor index, not a room height
            // parameter.
            var storeyHeight = LevelStoreyHeightService.HeightMForFloorIndex(docForLevels, floor);
            var roomName = RoomTypeNameService.GetRoomType(room);
            // Unlike in CollectRooms, area and volume stay unrounded and Number is read from
            // room.Number.
            var dto = new RoomDto
            {
                RoomId = room.Id,
                Number = room.Number ?? string.Empty,
                Name = roomName,
                LevelName = LevelNormalizer.NormalizeLevelName(room.Level?.Name),
                FloorIndex = floor,
                AreaM2 = area,
                VolumeM3 = volume,
                HeightM = storeyHeight,
                BuildingUse = RoomBuildingUse.Resolve(
                    roomName,
                    LevelNormalizer.NormalizeLevelName(room.Level?.Name),
                    RoomInfo.BuildInstanceKey(room.Number ?? string.Empty, roomName, LevelNormalizer.NormalizeLevelName(room.Level?.Name)),
                    settings?.RoomBuildingUseAssignments,
                    settings?.CommercialLevelNames)
            };
            // Location stays null when the room's location is not a point.
            dto.Location = (room.Location as LocationPoint)?.Point;
            dto.TemperatureInside = ResolveTemperature(roomName, settings);
            dto.UseInfiltration = ResolveInfiltrationFlag(roomName, settings);
            dto.InfiltrationCoefficient = ResolveInfiltrationCoefficient(roomName, settings);
            dto.UseInternalGains = ResolveInternalGainsFlag(roomName, settings);
            list.Add(dto);
        }
        return list;
    }

    /// <summary>
    /// The 0.0001 threshold is in Revit internal square feet.
    /// </summary>
    private static bool IsValidRoom(Room room) =>
        room != null && room.Area > 0.0001 && room.Location != null;

    private static string ReadRoomNumber(Room room)
    {
        // An empty or whitespace parameter value falls back to room.Number.
        var raw = room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = room.Number;
        }

        return raw ?? string.Empty;
    }

    /// <summary>
    /// The normalizer returns int.MinValue for a level it cannot parse; that becomes 0, so such
    /// rooms sort with floor 0.
    /// </summary>
    public static int FloorIndex(string? levelName)
    {
        var parsed = LevelNormalizer.GetFloorIndex(levelName);
        if (parsed != int.MinValue)
        {
            return parsed;
        }

        return 0;
    }

    /// <summary>
    /// All digits are joined together, so "A12-3" becomes 123. No digits, or more than an int can
    /// hold, gives int.MaxValue, which places the room after numbered rooms on its floor.
    /// </summary>
    private static int NaturalNumber(string? number)
    {
        var digits = (number ?? string.Empty).Where(char.IsDigit).ToArray();
        return int.TryParse(new string(digits), out var parsed) ? parsed : int.MaxValue;
    }

    /// <summary>
    /// A storey height above 0.0001 wins. Otherwise the unbounded height is preferred over
    /// ROOM_HEIGHT and converted to metres. A null room, a missing parameter or a non-positive
    /// value gives 3.0.
    /// </summary>
    private static double EstimateHeight(Room? room)
    {
        if (room == null)
        {
            return 3.0;
        }

        var floor = FloorIndex(room.Level?.Name);
        var level = LevelStoreyHeightService.HeightMForFloorIndex(room.Document, floor);
        if (level > 0.0001)
        {
            return level;
        }

        var heightParam = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT);
        var unboundedParam = room.get_Parameter(BuiltInParameter.ROOM_UNBOUNDED_HEIGHT);
        double rawHeightInFeet = 0;
        if (unboundedParam != null && unboundedParam.StorageType == StorageType.Double)
        {
            rawHeightInFeet = unboundedParam.AsDouble();
        }
        else if (heightParam != null && heightParam.StorageType == StorageType.Double)
        {
            rawHeightInFeet = heightParam.AsDouble();
        }

        if (rawHeightInFeet <= 0)
        {
            return 3.0;
        }

        return RevitUnitService.ToMeters(rawHeightInFeet);
    }

    /// <summary>
    /// Each Resolve method scans its settings map with a case-insensitive name match. The first hit
    /// wins; with no hit, a DefaultSettingsFactory default applies.
    /// </summary>
    private static double ResolveTemperature(string roomName, CalculationSettingsDto settings)
    {
        foreach (var pair in settings.RoomTemperatures)
        {
            if (string.Equals(roomName, pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return DefaultSettingsFactory.DefaultTemperatureFor(roomName);
    }

    private static bool ResolveInfiltrationFlag(string roomName, CalculationSettingsDto settings)
    {
        foreach (var pair in settings.RoomInfiltrationFlags)
        {
            if (string.Equals(roomName, pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return DefaultSettingsFactory.UseInfiltrationByDefault(roomName);
    }

    private static double ResolveInfiltrationCoefficient(string roomName, CalculationSettingsDto settings)
    {
        foreach (var pair in settings.RoomInfiltrationCoefficients)
        {
            if (string.Equals(roomName, pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        // Without an explicit entry, kitchens get KitchenInfiltrationCoefficient and every other
        // room gets DefaultInfiltrationCoefficient.
        return DefaultSettingsFactory.IsKitchen(roomName)
            ? settings.KitchenInfiltrationCoefficient
            : settings.DefaultInfiltrationCoefficient;
    }

    private static bool ResolveInternalGainsFlag(string roomName, CalculationSettingsDto settings)
    {
        foreach (var pair in settings.RoomInternalGainsFlags)
        {
            if (string.Equals(roomName, pair.Key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return DefaultSettingsFactory.UseInternalGainsByDefault(roomName);
    }
}
