/*
 * Builds one-level documents, measured in metres and converted to feet, then checks each row of
 * ExteriorEnvelopeAnalysisService.Analyze. The documents hold walls whose type names may mark
 * insulation, rooms bounded side by side by walls, and windows, doors or panels hosted in walls.
 * For each row the checks cover the exterior flag, envelope type, package id, detection method and
 * room. Level makes a new document on each call, optionally marked as linked; Wall gives each wall
 * its own new WallType. Analyze builds the options on the document and lets a test change them.
 * The first test also covers parameter writing, the check view and the CSV report under the folder
 * that Dispose deletes.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Наружные конструкции» below its window: ExteriorEnvelopeAnalysisService.Analyze with the options the window
// gives, on a room x 0–6 m, y 0–4 m of one level, 3 m high, and the walls round it.
public sealed class ExteriorEnvelopeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-envelope-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Metres to feet: 6 m becomes 6 / 0.3048 ≈ 19.69 ft.
    /// </summary>
    private static XYZ P(double x, double y, double z = 0) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

    /// <summary>
    /// x and y are sorted so walls drawn in either direction get a valid box; z is taken as given.
    /// </summary>
    private static BoundingBoxXYZ Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        new BoundingBoxXYZ { Min = P(Math.Min(x0, x1), Math.Min(y0, y1), z0), Max = P(Math.Max(x0, x1), Math.Max(y0, y1), z1) };

    private static Level Level(bool linked = false)
    {
        var document = new Application("2025").NewProjectDocument("");
        // A linked source gets no parameters written and no check view, as the last test shows.
        document.IsLinked = linked;
        return document.Add(new Level { Name = "Этаж 1" });
    }

    /// <summary>A wall of the level along x or y, its axis from (x0, y0) to (x1, y1), width metres thick, of a type of that name.</summary>
    private static Wall Wall(Level level, string type, double width, double x0, double y0, double x1, double y1, WallKind kind = WallKind.Basic)
    {
        var document = level.Document;
        // A wall along x (y0 == y1) widens its box by half its width in y, one along y in x. A 0.3
        // m wall on y = −0.15 spans y −0.3 to 0, its inner face on the room's edge.
        double dx = x0 == x1 ? width / 2 : 0, dy = y0 == y1 ? width / 2 : 0;
        var wall = document.Add(new Wall
        {
            Width = width / 0.3048, LevelId = level.Id, Category = Category.GetCategory(document, BuiltInCategory.OST_Walls),
            Location = new LocationCurve(Line.CreateBound(P(x0, y0), P(x1, y1))),
            BoundingBox = Box(Math.Min(x0, x1) - dx, Math.Min(y0, y1) - dy, 0, Math.Max(x0, x1) + dx, Math.Max(y0, y1) + dy, 3)
        });
        wall.ChangeTypeId(document.Add(new WallType { Name = type, Kind = kind }).Id);
        return wall;
    }

    /// <summary>A room of the level, 3 m high, its south, east, north and west sides bounded by the walls given (null: none).</summary>
    private static Room Room(Level level, string number, string name, double x0, double y0, double x1, double y1, params Wall?[] sides)
    {
        // Area and volume in square and cubic feet: 6 × 4 = 24 m² / 0.09290304 ≈ 258.3 ft², and 72
        // m³ ≈ 2542.7 ft³.
        var room = level.Document.Add(new Room
        {
            Name = name, Number = number, LevelId = level.Id, BoundingBox = Box(x0, y0, 0, x1, y1, 3),
            Area = (x1 - x0) * (y1 - y0) / 0.09290304, Volume = (x1 - x0) * (y1 - y0) * 3 / 0.028316846592
        });
        var corners = new[] { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
        // Segment i runs from corner i to corner i + 1 (south, east, north, west); a null side
        // gives a segment with no wall id.
        room.Boundary.Add(sides.Select((wall, i) => new BoundarySegment(Line.CreateBound(corners[i], corners[(i + 1) % 4]), wall?.Id)).ToList());
        return room;
    }

    /// <summary>A window (or panel) 1.5 m wide, 0.9–2.4 m high, placed in its host at (x, y).</summary>
    private static FamilyInstance Instance(Wall host, BuiltInCategory category, double x, double y) =>
        host.Document.Add(new FamilyInstance
        {
            Host = host, LevelId = host.LevelId, Category = Category.GetCategory(host.Document, category),
            Location = new LocationPoint(P(x, y, 0.9)), BoundingBox = Box(x - 0.75, y - 0.15, 0.9, x + 0.75, y + 0.15, 2.4)
        });

    private static ExteriorEnvelopeAnalysisResult Analyze(Document document, Action<ExteriorEnvelopeOptions>? configure = null)
    {
        var options = new ExteriorEnvelopeOptions { SourceDocument = document };
        configure?.Invoke(options);
        return new ExteriorEnvelopeAnalysisService().Analyze(options);
    }

    [Fact]
    public void The_outer_walls_of_a_room_and_their_window_are_exterior_an_inner_wall_not_written_back_shown_and_reported_under_the_room()
    {
        var level = Level();
        var document = level.Document;
        // A 3D view family type, so the run can make its check view.
        document.Add(new ViewFamilyType { ViewFamily = ViewFamily.ThreeDimensional });
        // A 300 mm block wall along the south side with a 150 mm insulation layer outside it; a partition to the north.
        var block = Wall(level, "Газобетон 300", 0.3, 0, -0.15, 6, -0.15);
        // Centred on −0.375 and 0.15 thick, it spans y −0.45 to −0.3, meeting the block wall's
        // outer face at −0.3.
        var insulation = Wall(level, "Утеплитель 150", 0.15, 0, -0.375, 6, -0.375);
        var partition = Wall(level, "Перегородка 100", 0.1, 0, 4.05, 6, 4.05);
        Room(level, "101", "Жилая комната", 0, 0, 6, 4, block, null, partition, null);
        var window = Instance(block, BuiltInCategory.OST_Windows, 3, -0.15);
        var options = new ExteriorEnvelopeOptions();
        // Only the block wall gets the five parameters: the exterior flag as an integer, the
        // others as strings.
        foreach (var name in new[] { options.IsExteriorParameterName, options.EnvelopeTypeParameterName, options.DetectionMethodParameterName, options.PackageIdParameterName, options.CommentParameterName })
            block.Parameters.Insert(new Parameter { Definition = new Definition(name), StorageType = name == options.IsExteriorParameterName ? StorageType.Integer : StorageType.String });
        var report = Path.Combine(_dir, "Отчёт", "Наружные конструкции.csv");

        // The Отчёт subfolder is never created here, so Analyze must create it to write the
        // report.
        var result = Analyze(document, o => o.ReportPath = report);

        // Rows come out walls first in creation order, then the window; the partition is internal
        // and gets no package.
        Assert.Equal(new[]
            {
                (block.Id, true, "НС", "ОК-0001", "Стеновой пакет вокруг утеплителя >= 50 мм"),
                (insulation.Id, true, "НС", "ОК-0001", "Стена-утеплитель >= 50 мм"),
                (partition.Id, false, "Внутренняя", "", "Ручная проверка"),
                (window.Id, true, "ОК", "ОК-0001", "Host стены, связанной с утеплителем >= 50 мм")
            },
            result.Rows.Select(r => (r.ElementId, r.IsExterior, r.EnvelopeType, r.PackageId, r.DetectionMethod)));
        Assert.All(result.Rows, r => Assert.Equal("101", r.RoomNumber));
        // Only the block wall has the five parameters: its row is written, the other three miss them.
        Assert.Equal((1, 3), (result.WrittenParameterCount, result.MissingParameterCount));
        // The integer exterior flag reads back as "1"; the package id is the one in the rows.
        Assert.Equal(("1", "ОК-0001"), (block.LookupParameter(options.IsExteriorParameterName).AsString(), block.LookupParameter(options.PackageIdParameterName).AsString()));
        var view = Assert.IsType<View3D>(document.GetElement(result.CheckViewId));
        Assert.Equal("BI_Наружные конструкции", view.Name);
        // The window is drawn with green 160 in its projection lines; the partition is halftone.
        Assert.Equal((byte)160, view.GetElementOverrides(window.Id).ProjectionLineColor.Green);
        Assert.True(view.GetElementOverrides(partition.Id).Halftone);

        Assert.Equal(report, result.ReportPath);
        var lines = File.ReadAllLines(report);
        // lines[1] is the room heading; the partition's row is lines[4] and the window's, last, is
        // lines[5].
        Assert.Equal(6, lines.Length);
        Assert.Equal("Помещение: 101 Жилая комната", lines[1]);
        // 6 m long by 3 m high gives 18 m².
        Assert.StartsWith("OST_Walls;Перегородка 100;Этаж 1;Нет;Внутренняя;6;3;18;Ручная проверка;;;;;0;" + partition.Id + ";", lines[4]);
        // The window is 1.5 m wide and 2.4 − 0.9 = 1.5 m high, so 2.25 m²; the :0.## format makes
        // the expected decimal separator follow the current culture.
        Assert.StartsWith($"OST_Windows;;Этаж 1;Да;ОК;{1.5:0.##};{1.5:0.##};{2.25:0.##};", lines[5]);
    }

    [Fact]
    public void Only_the_exact_word_утеплитель_in_a_layer_at_least_50_mm_thick_makes_a_base_wall()
    {
        var level = Level();
        var south = Wall(level, "Газобетон 300", 0.3, 0, -0.15, 6, -0.15);
        // 40 mm is below the 50 mm minimum.
        Wall(level, "Утеплитель 40", 0.04, 0, -0.32, 6, -0.32);
        var east = Wall(level, "Газобетон 300", 0.3, 6.15, 0, 6.15, 4);
        // 150 mm thick, but Утеплительный is not the exact word утеплитель.
        Wall(level, "Утеплительный слой 150", 0.15, 6.375, 0, 6.375, 4);

        var result = Analyze(level.Document);

        Assert.All(result.Rows, r => Assert.False(r.IsExterior));
        // Without a base wall, no row is exterior and this diagnostic is added.
        Assert.Contains("Нет стен с точным словом \"утеплитель\" в типоразмере и толщиной >= 50 мм: наружный контур не определён.", result.Diagnostics);

        var north = Wall(level, "Газобетон 300", 0.3, 6, 4.15, 0, 4.15);
        // Exactly 50 mm is enough; the north wall, drawn from x 6 to 0, is the only wall joined to
        // it.
        var thin = Wall(level, "Утеплитель 50", 0.05, 6, 4.325, 0, 4.325);
        // Only these two become exterior; the south and east pairs still fail.
        Assert.Equal(new[] { north.Id, thin.Id }, Analyze(level.Document).Rows.Where(r => r.IsExterior).Select(r => r.ElementId));
    }

    [Fact]
    public void A_curtain_wall_along_a_room_with_an_insulated_wall_is_exterior_with_its_panels_only_when_the_rooms_are_used()
    {
        var level = Level();
        var block = Wall(level, "Газобетон 300", 0.3, 0, -0.15, 6, -0.15);
        var insulation = Wall(level, "Утеплитель 150", 0.15, 0, -0.375, 6, -0.375);
        // A curtain wall on the room's north side, its panels hosted in it.
        var curtain = Wall(level, "Витраж", 0.05, 6, 4, 0, 4, WallKind.Curtain);
        Room(level, "101", "Гостиная", 0, 0, 6, 4, block, null, curtain, null);
        var panel = Instance(curtain, BuiltInCategory.OST_CurtainWallPanels, 3, 4);

        var byRooms = Analyze(level.Document);

        var curtainRow = byRooms.Rows.Single(r => r.ElementId == curtain.Id);
        // The curtain wall takes the package of the insulated wall across the room, and names that
        // insulation wall as its base.
        Assert.Equal((true, "Витраж", "ОК-0001", insulation.Id, "101"),
            (curtainRow.IsExterior, curtainRow.EnvelopeType, curtainRow.PackageId, curtainRow.BaseWallElementId, curtainRow.RoomNumber));
        var panelRow = byRooms.Rows.Single(r => r.ElementId == panel.Id);
        Assert.Equal((true, "Панель витража", "Витраж наружного контура по утеплителю >= 50 мм"), (panelRow.IsExterior, panelRow.EnvelopeType, panelRow.DetectionMethod));

        // Without rooms, nothing ties the curtain wall to the insulated wall: it is not exterior,
        // and its panel gets no row.
        var byWalls = Analyze(level.Document, o => o.UseRooms = false);
        Assert.False(byWalls.Rows.Single(r => r.ElementId == curtain.Id).IsExterior);
        Assert.DoesNotContain(byWalls.Rows, r => r.ElementId == panel.Id);
    }

    [Fact]
    public void A_window_and_a_door_in_the_wall_between_a_room_and_its_loggia_are_exterior_in_the_package_of_the_rooms_insulated_wall()
    {
        var level = Level();
        // The room's west side is insulated; a plain brick wall parts it from the loggia to the south.
        var west = Wall(level, "Газобетон 300", 0.3, -0.15, 4, -0.15, 0);
        Wall(level, "Утеплитель 150", 0.15, -0.375, 4, -0.375, 0);
        // 0.25 m thick on y −0.125, it spans y −0.25 to 0, between room 101 and the loggia ending
        // at −0.25.
        var brick = Wall(level, "Кирпич 250", 0.25, 0, -0.125, 6, -0.125);
        Room(level, "101", "Жилая комната", 0, 0, 6, 4, brick, null, null, west);
        Room(level, "102", "Лоджия", 0, -1.5, 6, -0.25, null, null, brick, null);
        var window = Instance(brick, BuiltInCategory.OST_Windows, 3, -0.125);
        var door = Instance(brick, BuiltInCategory.OST_Doors, 1, -0.125);

        var rows = Analyze(level.Document).Rows;

        // Both openings fall to room 101, not the loggia, in the package of its insulated west
        // wall: the window as ОК and the door as НД.
        foreach (var (opening, type) in new[] { (window, "ОК"), (door, "НД") })
        {
            var row = rows.Single(r => r.ElementId == opening.Id);
            Assert.Equal((true, "101", "ОК-0001", "Проём между помещением и лоджией по утеплителю >= 50 мм [LOGGIA]", type),
                (row.IsExterior, row.RoomNumber, row.PackageId, row.DetectionMethod, row.EnvelopeType));
        }
    }

    [Fact]
    public void A_linked_model_is_analysed_in_host_coordinates_and_neither_written_to_nor_given_a_check_view()
    {
        var level = Level(linked: true);
        var block = Wall(level, "Газобетон 300", 0.3, 0, -0.15, 6, -0.15);
        Wall(level, "Утеплитель 150", 0.15, 0, -0.375, 6, -0.375);

        // The link sits 10 m along x in the host.
        var result = Analyze(level.Document, o => o.SourceToHost = Transform.CreateTranslation(P(10, 0)));

        var row = result.Rows.Single(r => r.ElementId == block.Id);
        Assert.True(row.IsExterior);
        // The wall's centre (3, −0.15) moves by 10 m to (13, −0.15).
        Assert.True(row.HostCenter.IsAlmostEqualTo(P(13, -0.15)));
        // Nothing is written or counted as missing, and the check view id is InvalidElementId.
        Assert.Equal((0, 0, ElementId.InvalidElementId), (result.WrittenParameterCount, result.MissingParameterCount, result.CheckViewId));
        Assert.Equal(new[]
            {
                "Параметры не записаны: выбран связанный документ. Для связей сформирован только отчёт.",
                "3D-вид проверки не создан: выбран связанный документ."
            },
            result.Diagnostics);
    }
}
