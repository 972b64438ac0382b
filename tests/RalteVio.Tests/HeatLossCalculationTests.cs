using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ClosedXML.Excel;
using RalteVio.Commands;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Теплопотери» after the settings window, on a loaded AR link of three like floors (levels 3 m apart): on each,
// a living room x 0–4 m, y 0–5 m and a kitchen x 4–7 m side by side, a corridor along y 5–7 m; outer walls round the
// plan, inner walls between the rooms, a 1.5 × 1.5 m window in the living room's south wall. Room loops are wound
// as Revit winds them (counter-clockwise, the room on the left of each segment).
public sealed class HeatLossCalculationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-heatloss2-").FullName;
    private readonly Document _linked = new Application("2025").NewProjectDocument("");

    public HeatLossCalculationTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        _linked.IsLinked = true;
        for (int floor = 1; floor <= 3; floor++)
            Floor(_linked, floor);
        _linked.Add(new Level { Name = "Кровля", Elevation = 9 / 0.3048 });
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private static XYZ P(double x, double y, double z) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

    /// <summary>A wall of the type given, width metres thick, on the level, from (x0, y0) to (x1, y1) at height z, drawn dx metres back along x.</summary>
    private static Wall Wall(Document model, Level level, WallType type, double width, double x0, double y0, double x1, double y1, double z = 0, double dx = 0)
    {
        var wall = model.Add(new Wall
        {
            Width = width / 0.3048, LevelId = level.Id, Category = Category.GetCategory(model, BuiltInCategory.OST_Walls),
            Location = new LocationCurve(Line.CreateBound(P(x0 - dx, y0, z), P(x1 - dx, y1, z)))
        });
        wall.ChangeTypeId(type.Id);
        return wall;
    }

    /// <summary>
    /// A rectangle of the plan on the level at height z, 3 m high, its sides bottom, right, top and left bounded by the walls given
    /// (walls of the link given, if any), wound counter-clockwise as Revit winds it; boxed, it has its bounding box.
    /// </summary>
    private static Room Room(Document rooms, Level level, string number, string name, double x0, double y0, double x1, double y1, Wall[] sides,
        double z = 0, RevitLinkInstance? link = null, bool boxed = false)
    {
        var room = rooms.Add(new Room
        {
            Name = name, Number = number, LevelId = level.Id, Location = new LocationPoint(P((x0 + x1) / 2, (y0 + y1) / 2, z)),
            Area = (x1 - x0) * (y1 - y0) / 0.09290304, Volume = (x1 - x0) * (y1 - y0) * 3 / 0.028316846592,
            BoundingBox = boxed ? new BoundingBoxXYZ { Min = P(x0, y0, z), Max = P(x1, y1, z + 3) } : null
        });
        var corners = new[] { P(x0, y0, z), P(x1, y0, z), P(x1, y1, z), P(x0, y1, z) };
        room.Boundary.Add(sides.Select((wall, i) => new BoundarySegment(Line.CreateBound(corners[i], corners[(i + 1) % 4]),
            link?.Id ?? wall.Id, link == null ? null : wall.Id)).ToList());
        return room;
    }

    /// <summary>
    /// One floor of the plan, its rooms in the document given; its walls and window there too, or in the model of the
    /// link given, placed dx metres along x, where a floor slab on the level outlines the plan.
    /// </summary>
    private static void Floor(Document rooms, int floor, RevitLinkInstance link = null, double dx = 0)
    {
        var model = link?.GetLinkDocument() ?? rooms;
        double z = (floor - 1) * 3;
        var level = rooms.Add(new Level { Name = "Этаж " + floor, Elevation = z / 0.3048 });
        var wallLevel = link == null ? level : model.Add(new Level { Name = level.Name, Elevation = level.Elevation });
        var outer = model.Add(new WallType { Name = "НС 400 газобетон" });
        var inner = model.Add(new WallType { Name = "ВС 200 кирпич" });

        Wall south = Wall(model, wallLevel, outer, 0.4, 0, 0, 7, 0, z, dx), east = Wall(model, wallLevel, outer, 0.4, 7, 0, 7, 7, z, dx);
        Wall north = Wall(model, wallLevel, outer, 0.4, 7, 7, 0, 7, z, dx), west = Wall(model, wallLevel, outer, 0.4, 0, 7, 0, 0, z, dx);
        Wall middle = Wall(model, wallLevel, inner, 0.2, 4, 0, 4, 5, z, dx), hall = Wall(model, wallLevel, inner, 0.2, 0, 5, 7, 5, z, dx);
        Room(rooms, level, floor + "01", "Жилая комната", 0, 0, 4, 5, [south, middle, hall, west], z, link);
        Room(rooms, level, floor + "02", "Кухня", 4, 0, 7, 5, [south, east, hall, middle], z, link);
        Room(rooms, level, floor + "03", "Коридор", 0, 5, 7, 7, [hall, east, north, west], z, link);
        model.Add(new FamilyInstance
        {
            Symbol = model.Add(new FamilySymbol { Name = "1500×1500", Family = model.Add(new Family { Name = "Окно ПВХ" }) }),
            Host = south, LevelId = wallLevel.Id, Category = Category.GetCategory(model, BuiltInCategory.OST_Windows),
            Location = new LocationPoint(P(2 - dx, 0, z + 0.9)), BoundingBox = new BoundingBoxXYZ { Min = P(1.25 - dx, -0.2, z + 0.9), Max = P(2.75 - dx, 0.2, z + 2.4) }
        });
        if (link == null)
            return;
        var sketch = model.Add(new Sketch());
        var outline = new CurveArray();
        var slab = new[] { P(-dx, 0, z), P(-dx, 7, z), P(7 - dx, 7, z), P(7 - dx, 0, z) };
        for (int i = 0; i < 4; i++)
            outline.Append(Line.CreateBound(slab[i], slab[(i + 1) % 4]));
        sketch.Profile.Append(outline);
        model.Add(new Floor { LevelId = wallLevel.Id, SketchId = sketch.Id });
    }

    private CalculationSettingsDto Settings() => new CalculationSettingsDto
    {
        OutdoorTemperature = -26, SelectedRevitLinkName = "Дом_АР.rvt", ResidentialLevelNames = { "Этаж 1", "Этаж 2", "Этаж 3" },
        ExcelOutputPath = Path.Combine(_dir, "Отчёт", "Теплопотери.xlsx")
    };

    private HashSet<ElementId> Rooms(params string[] numbers) =>
        new RoomCollectorService().CollectRooms(_linked).Where(r => numbers.Contains(r.Number)).Select(r => r.Id).ToHashSet();

    [Fact]
    public void The_heat_loss_of_the_links_rooms_goes_to_the_excel_report_one_row_per_room_typical_floors_counted_by_their_group()
    {
        var settings = Settings();
        var typical = new TypicalFloorSettings { Groups = { new TypicalFloorGroup { Name = "План 2-3 этажи", LevelNames = { "Этаж 2", "Этаж 3" }, CalculationLevelName = "Этаж 2", Multiplier = 2 } } };

        var message = HeatLossCommand.CalculateAndReport(_linked, settings, Rooms("103"), typical, null);

        // The excluded corridor and the third floor, which the second stands for, have no result.
        var results = new HeatLossCalculationService().Calculate(_linked, settings, Rooms("103"), typical, null);
        Assert.Equal(new[] { "101", "102", "201", "202", "203" }, results.Select(r => r.Room.Number));
        Assert.Equal(new[] { 1, 1, 2, 2, 2 }, results.Select(r => r.TypicalMultiplier));
        double building = results.Sum(r => r.TotalHeatLossRoundedW * r.TypicalMultiplier);
        Assert.Equal("Связь АР: Дом_АР.rvt\nРассчитано помещений: 5\nТеплопотери здания: " + building + " Вт\nОтчёт Excel: " + settings.ExcelOutputPath, message);

        using var book = new XLWorkbook(settings.ExcelOutputPath);
        var sheet = book.Worksheet(HeatLossExcelReportService.SheetName);
        var roomRows = sheet.RowsUsed().Where(r => results.Any(x => x.Room.Number == r.Cell(HeatLossExcelReportService.NumberColumn).GetString())).ToList();
        Assert.Equal(results.Select(r => (r.Room.Number, r.TotalHeatLossRoundedW)),
            roomRows.Select(r => (r.Cell(HeatLossExcelReportService.NumberColumn).GetString(), r.Cell(HeatLossExcelReportService.HeatLossColumn).GetDouble())));
        Assert.Contains(sheet.RowsUsed(), r => r.Cell(1).GetString() == "План 2-3 этажи (типовые: Этаж 2, Этаж 3; × 2)");
        Assert.Equal(building, sheet.LastRowUsed().Cell(HeatLossExcelReportService.HeatLossColumn).GetDouble());
    }

    [Fact]
    public void Rooms_lose_through_their_outer_walls_less_the_windows_the_windows_the_first_floor_slab_and_the_roof_with_their_additions_and_infiltration_only_when_its_flag_is_on()
    {
        var settings = Settings();
        settings.GeneralCoefficient = 1.1;
        settings.BuildingFloorsCount = 3;
        settings.RoomInfiltrationFlags["Кухня"] = false;

        var message = HeatLossCommand.CalculateAndReport(_linked, settings, new HashSet<ElementId>(), null, null);
        var results = new HeatLossCalculationService().Calculate(_linked, settings, new HashSet<ElementId>(), null, null);

        var living = results.Single(r => r.Room.Number == "101");
        // The walls as «Размеры по ГОСТ» measures them on the facades, from the outer face of the corner to the axis of
        // the inner wall: the south one 4.2 × 3 m less the 1.5 × 1.5 m window, the west one 5.2 × 3 m; the window; the
        // 4 × 5 m slab of the first floor. K of the norms' defaults; Δt = 20 − (−26); orientation S 0 and W 0.05, a
        // corner room facing no N/E side 0.1 more on its walls and window, none on the slab.
        Assert.Equal(
            new[] { ("НС1", "Ю", 10.35, 0.36, 46.0, 0.0, 1.1), ("НС1", "З", 15.6, 0.36, 46.0, 0.05, 1.15), ("ОК", "Ю", 2.25, 2.22, 46.0, 0.0, 1.1), ("ПЕР", "", 20.0, 0.27, 46.0, 0.0, 1.0) },
            living.EnvelopeItems.Select(i => (i.ConstructionCode, i.Orientation ?? "", i.AreaM2, i.K, i.DeltaT, i.AddByOrientation, Math.Round(i.AddTotalCoefficient, 2))));
        double envelope = 0.36 * 10.35 * 46 * 1.1 + 0.36 * 15.6 * 46 * 1.15 + 2.22 * 2.25 * 46 * 1.1 + 0.27 * 20 * 46;
        Assert.Equal(envelope, living.EnvelopeHeatLossW, 6);
        // Infiltration: 0.28 · 3 m³/h per m² of the 20 m² floor · ρ of −26 °C air · Δt; gains 10 W/m².
        double infiltration = 0.28 * 3 * 20 * (353.0 / 247) * 46;
        Assert.Equal(infiltration, living.InfiltrationHeatLossW, 6);
        Assert.Equal(200.0, living.InternalGainsW);
        Assert.Equal((envelope + infiltration - 200) * 1.1, living.TotalHeatLossRawW, 6);
        Assert.Equal(Math.Ceiling((envelope + infiltration - 200) * 1.1 / 10) * 10, living.TotalHeatLossRoundedW);

        // The kitchen's infiltration is off; its east wall faces E (0.1), so the corner adds 0.05.
        var kitchen = results.Single(r => r.Room.Number == "102");
        Assert.Equal((0.0, 150.0), (kitchen.InfiltrationHeatLossW, kitchen.InternalGainsW));
        Assert.Equal(new[] { ("Ю", 1.05), ("В", 1.15), ("", 1.0) }, kitchen.EnvelopeItems.Select(i => (i.Orientation ?? "", Math.Round(i.AddTotalCoefficient, 2))));

        // The top floor's corridor: its north wall faces N (0.1), and the 7 × 2 m roof is K · A · Δt.
        var corridor = results.Single(r => r.Room.Number == "303");
        Assert.Equal((0.1, 1.15), corridor.EnvelopeItems.Where(i => i.Orientation == "С").Select(i => (i.AddByOrientation, Math.Round(i.AddTotalCoefficient, 2))).Single());
        var roof = corridor.EnvelopeItems.Single(i => i.ConstructionCode == "ПОКР");
        Assert.Equal(0.24 * 14 * (corridor.Room.TemperatureInside + 26), HeatLossCalculationService.ItemHeatLossW(roof), 6);
        Assert.DoesNotContain(results.Where(r => r.Room.Number.StartsWith('2')).SelectMany(r => r.EnvelopeItems), i => i.ConstructionCode is "ПЕР" or "ПОКР");

        // The report's rows of the slab and the roof, to 0.1 W: the slab 0.27 · 20 m² · 46 = 248.4 W, the roof
        // 0.24 · 14 m² · (18 − (−26)) = 147.84 W.
        using var book = new XLWorkbook(settings.ExcelOutputPath);
        var rows = book.Worksheet(HeatLossExcelReportService.SheetName).RowsUsed().ToList();
        foreach (var (item, heatLossW) in new[] { (living.EnvelopeItems.Last(), 248.4), (roof, 147.8) })
            Assert.Contains(rows, r => r.Cell(4).GetString() == item.ConstructionCode + " " + item.ConstructionName
                && r.Cell(HeatLossExcelReportService.HeatLossColumn).GetDouble() == heatLossW);
        Assert.EndsWith("Отчёт Excel: " + settings.ExcelOutputPath, message);
    }

    [Fact]
    public void Walls_of_a_link_of_the_AR_model_are_outer_where_they_run_along_the_outline_of_its_slabs_and_bring_their_windows()
    {
        var rooms = new Application("2025").NewProjectDocument("");
        var walls = new Application("2025").NewProjectDocument("");
        walls.IsLinked = true;
        var link = rooms.Add(new RevitLinkInstance { Name = "Фасад.rvt", LinkDocument = walls, Transform = Transform.CreateTranslation(P(10, 0, 0)) });
        Floor(rooms, 1, link, 10);
        // No room across the hall wall: only the outline of the slabs tells that it stands inside.
        rooms.Delete(new RoomCollectorService().GetPlacedRooms(rooms).Single(r => r.Number == "103").Id);
        var settings = Settings();
        settings.ResidentialLevelNames = new List<string> { "Этаж 1" };

        var results = new HeatLossCalculationService().Calculate(rooms, settings, new HashSet<ElementId>(), null, null);

        Assert.Equal(new[] { ("НС1", "Ю", 9.75), ("НС1", "З", 15.0), ("ОК", "Ю", 2.25), ("ПЕР", "", 20.0) },
            results.Single(r => r.Room.Number == "101").EnvelopeItems.Select(i => (i.ConstructionCode, i.Orientation ?? "", i.AreaM2)));
        Assert.Equal(new[] { ("Ю", 9.0), ("В", 15.0), ("", 15.0) }, results.Single(r => r.Room.Number == "102").EnvelopeItems.Select(i => (i.Orientation ?? "", i.AreaM2)));
    }

    [Fact]
    public void Facade_bays_and_openings_measured_in_the_model_replace_the_detected_walls_windows_and_doors_and_a_loggias_window_goes_to_the_room_behind_it()
    {
        // One floor 12 × 8 m: 101 in the south-west corner with a window; a loggia x 6–12 m, y 0–1.5 m on the south
        // facade with 102 behind it, a window in the wall between them; 103 north-west with the entrance door; a
        // bathroom 104 inside; a corridor 105 and a room 106 with a window along the north facade.
        var model = new Application("2025").NewProjectDocument("");
        var level = model.Add(new Level { Name = "Этаж 1" });
        var outer = model.Add(new WallType { Name = "НС 400 газобетон" });
        var inner = model.Add(new WallType { Name = "ВС 200 кирпич" });
        // A window (or door) width × height in its wall, centred at (x, y), its sill at 0.9 m (a door's at the floor).
        FamilyInstance Opening(BuiltInCategory category, Wall host, double x, double y, double width, double height)
        {
            bool alongX = Math.Abs(((LocationCurve)host.Location).Curve.GetEndPoint(0).Y - ((LocationCurve)host.Location).Curve.GetEndPoint(1).Y) < 1e-9;
            double sill = category == BuiltInCategory.OST_Doors ? 0 : 0.9, dx = alongX ? width / 2 : 0.2, dy = alongX ? 0.2 : width / 2;
            return model.Add(new FamilyInstance
            {
                Host = host, LevelId = level.Id, Category = Category.GetCategory(model, category), Location = new LocationPoint(P(x, y, sill)),
                BoundingBox = new BoundingBoxXYZ { Min = P(x - dx, y - dy, sill), Max = P(x + dx, y + dy, sill + height) }
            });
        }

        Wall south = Wall(model, level, outer, 0.4, 0, 0, 12, 0), east = Wall(model, level, outer, 0.4, 12, 0, 12, 8);
        Wall north = Wall(model, level, outer, 0.4, 12, 8, 0, 8), west = Wall(model, level, outer, 0.4, 0, 8, 0, 0);
        Wall x6 = Wall(model, level, inner, 0.2, 6, 0, 6, 4), loggiaWall = Wall(model, level, inner, 0.25, 6, 1.5, 12, 1.5), hall = Wall(model, level, inner, 0.2, 0, 4, 12, 4);
        Wall x5 = Wall(model, level, inner, 0.2, 5, 4, 5, 8), x7 = Wall(model, level, inner, 0.2, 7, 4, 7, 8), y6 = Wall(model, level, inner, 0.2, 5, 6, 7, 6);
        Room(model, level, "101", "Жилая комната", 0, 0, 6, 4, [south, x6, hall, west], boxed: true);
        var loggia = Room(model, level, "Л1", "Лоджия", 6, 0, 12, 1.5, [south, east, loggiaWall, x6], boxed: true);
        var behind = Room(model, level, "102", "Жилая комната", 6, 1.5, 12, 4, [loggiaWall, east, hall, x6], boxed: true);
        Room(model, level, "103", "Прихожая", 0, 4, 5, 8, [hall, x5, north, west], boxed: true);
        Room(model, level, "104", "Санузел", 5, 4, 7, 6, [hall, x7, y6, x5], boxed: true);
        Room(model, level, "105", "Коридор", 5, 6, 7, 8, [y6, x7, north, x5], boxed: true);
        Room(model, level, "106", "Жилая комната", 7, 4, 12, 8, [hall, east, north, x7], boxed: true);
        Opening(BuiltInCategory.OST_Windows, south, 3, 0, 1.5, 1.5);
        var rear = Opening(BuiltInCategory.OST_Windows, loggiaWall, 9, 1.5, 1.2, 1.5);
        rear.FromRoom = behind;
        rear.ToRoom = loggia;
        Opening(BuiltInCategory.OST_Doors, north, 2.5, 8, 1.0, 2.1);
        Opening(BuiltInCategory.OST_Windows, north, 9.5, 8, 1.5, 1.5);
        var settings = Settings();
        settings.ResidentialLevelNames = new List<string> { "Этаж 1" };

        var results = new HeatLossCalculationService().Calculate(model, settings, new HashSet<ElementId>(), null, null);

        (string, string, double, double)[] Rows(string number) => results.Single(r => r.Room.Number == number).EnvelopeItems
            .Select(i => (i.ConstructionCode, i.Orientation ?? "", i.WidthM, i.AreaM2)).ToArray();
        // A facade bay runs from the outer face of the corner (0.2 m past the axis) to the axis of the next wall across,
        // 3 m high, less the openings of its host. 101: south −0.2…6 m less the window, west −0.2…4 m; the wall to the
        // loggia as deep as the loggia to the rear wall's far face, 1.5 + 0.125 m.
        Assert.Equal(new[] { ("НС1", "Ю", 6.2, 16.35), ("НС1", "З", 4.2, 12.6), ("НС1", "Ю", 1.63, 4.89), ("ОК", "Ю", 1.5, 2.25), ("ПЕР", "", 24.0, 24.0) }, Rows("101"));
        // 102: the south bay through the loggia 6…12.2 m, the east bay from the loggia 1.5…4 m, the rear wall 6 m less
        // the window between the room and the loggia, which goes to this room.
        Assert.Equal(new[] { ("НС1", "Ю", 6.2, 18.6), ("НС1", "В", 2.5, 7.5), ("НС1", "Ю", 6.0, 16.2), ("ОК", "Ю", 1.2, 1.8), ("ПЕР", "", 15.0, 15.0) }, Rows("102"));
        // 103: north −0.2…5 m less the door, west 4…8.2 m, the door.
        Assert.Equal(new[] { ("НС1", "С", 5.2, 13.5), ("НС1", "З", 4.2, 12.6), ("НД", "С", 1.0, 2.1), ("ПЕР", "", 20.0, 20.0) }, Rows("103"));
        // The bathroom inside keeps what the detection found: its slab.
        Assert.Equal(new[] { ("ПЕР", "", 4.0, 4.0) }, Rows("104"));
    }

    [Fact]
    public void There_is_no_report_without_a_file_or_without_a_room_to_calculate()
    {
        var settings = Settings();
        settings.ExcelOutputPath = " ";
        Assert.Equal("Файл Excel не выбран: отчёт не создан.", HeatLossCommand.CalculateAndReport(_linked, settings, new HashSet<ElementId>(), null, null));

        settings = Settings();
        settings.ResidentialLevelNames = new List<string> { "Кровля" };
        Assert.Equal("Связь АР: Дом_АР.rvt\nНет помещений к расчёту: все исключены, холодные или не на уровнях состава здания. Отчёт не создан.",
            HeatLossCommand.CalculateAndReport(_linked, settings, new HashSet<ElementId>(), null, null));
        Assert.False(File.Exists(settings.ExcelOutputPath));
    }
}
