using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Размеры по ГОСТ» as the command runs it (the licence gate aside): the service on a host whose levels have plans,
// with the geometry in the host or in a link. Each floor: outer walls 0.4 m round x 0–12, y 0–6 m, an inner wall
// 0.2 m at x = 6, a 1.5 m window in the south wall at x 2.25–3.75; grids on the three walls across the south facade.
public sealed class GostPlanDimensionsTests
{
    private readonly Document _host = new Application("2025").NewProjectDocument("");
    private readonly TextNoteType _text;

    public GostPlanDimensionsTests() => _text = _host.Add(new TextNoteType { Name = "2.5 мм" });

    private static XYZ P(double x, double y, double z = 0) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

    private static Level Level(Document document, string name, double elevationM) =>
        document.Add(new Level { Name = name, Elevation = elevationM / 0.3048 });

    private static Wall Wall(Document model, Level level, string type, double widthM, double x0, double y0, double x1, double y1)
    {
        var wall = model.Add(new Wall
        {
            Width = widthM / 0.3048, LevelId = level.Id, Category = Category.GetCategory(model, BuiltInCategory.OST_Walls),
            Location = new LocationCurve(Line.CreateBound(P(x0, y0, level.Elevation * 0.3048), P(x1, y1, level.Elevation * 0.3048)))
        });
        wall.ChangeTypeId(model.Add(new WallType { Name = type }).Id);
        return wall;
    }

    /// <summary>One floor of the plan; its south wall.</summary>
    private static Wall Floor(Document model, Level level)
    {
        double z = level.Elevation * 0.3048;
        var south = Wall(model, level, "НС 400", 0.4, 0, 0, 12, 0);
        Wall(model, level, "НС 400", 0.4, 12, 0, 12, 6);
        Wall(model, level, "НС 400", 0.4, 12, 6, 0, 6);
        Wall(model, level, "НС 400", 0.4, 0, 6, 0, 0);
        Wall(model, level, "ВС 200", 0.2, 6, 0, 6, 6);
        model.Add(new FamilyInstance
        {
            Host = south, LevelId = level.Id, Category = Category.GetCategory(model, BuiltInCategory.OST_Windows),
            Location = new LocationPoint(P(3, 0, z + 0.9)), BoundingBox = new BoundingBoxXYZ { Min = P(2.25, -0.2, z + 0.9), Max = P(3.75, 0.2, z + 2.4) }
        });
        return south;
    }

    private static void Grids(Document model, params double[] xs)
    {
        foreach (var x in xs)
            model.Add(new Grid { Name = (x / 6 + 1).ToString(), Curve = Line.CreateBound(P(x, -3), P(x, 9)) });
    }

    private List<ViewPlan> GostViews() =>
        new FilteredElementCollector(_host).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => v.Name.StartsWith("Размеры_ГОСТ_")).ToList();

    /// <summary>The widths (m) of the dimensions drawn on the view, by chain, as their notes record them.</summary>
    private Dictionary<int, double[]> Chains(View view)
    {
        var schema = Schema.Lookup(new Guid("E3B6A4BB-7B58-4B72-9DB7-5B373B7FC78A"));
        return new FilteredElementCollector(_host, view.Id).OfType<TextNote>().Select(n => n.GetEntity(schema)).Where(e => e.IsValid())
            .GroupBy(e => e.Get<int>(schema.GetField("Chain")))
            .ToDictionary(g => g.Key, g => g.Select(e => Math.Round(e.Get<double>(schema.GetField("WidthM"), UnitTypeId.Meters), 3)).OrderBy(w => w).ToArray());
    }

    [Fact]
    public void Each_level_of_a_link_gets_one_derived_plan_with_the_facade_chains_the_window_and_the_grid_row_and_a_second_run_redraws_the_same_views()
    {
        var first = Level(_host, "Этаж 1", 0);
        Level(_host, "Этаж 2", 3);
        // The first level's plan is duplicated; the second level has none, its view is made of the floor plan type.
        _host.Add(new ViewPlan { Name = "План 1 этажа", GenLevel = first });
        _host.Add(new ViewFamilyType { Name = "План этажа", ViewFamily = ViewFamily.FloorPlan });
        // The AR model is placed 10 m east and 5 m north; its grids come with it.
        var linked = new Application("2025").NewProjectDocument("");
        foreach (var level in new[] { Level(linked, "Этаж 1", 0), Level(linked, "Этаж 2", 3) })
            Floor(linked, level);
        Grids(linked, 0, 6, 12);
        var link = _host.Add(new RevitLinkInstance { Name = "Дом_АР.rvt", LinkDocument = linked, Transform = Transform.CreateTranslation(P(10, 5)) });

        var report = new GostPlanDimensionService().CreateOrUpdateViews(_host, linked, link.GetTotalTransform(), "связь «Дом_АР.rvt»");

        Assert.StartsWith("Источник геометрии: связь «Дом_АР.rvt»", report);
        Assert.Contains("  Фасад низ: контур 12.00 м = НС 10.50 + проёмы 1.50 (ОК 1 шт., НД 0 шт.)", report);
        Assert.EndsWith("Видов создано: 2, обновлено: 0.", report);
        var views = GostViews();
        Assert.Equal(new[] { ("Размеры_ГОСТ_Этаж 1", "Этаж 1"), ("Размеры_ГОСТ_Этаж 2", "Этаж 2") }, views.Select(v => (v.Name, v.GenLevel.Name)).OrderBy(v => v.Item1));
        foreach (var view in views)
        {
            var chains = Chains(view);
            // Wall rows between the outer faces, split at the inner wall on the long facades; the window inside;
            // the grid row and the overall size across the south facade, the overall size of the west one.
            Assert.Equal(new[] { 6.2, 6.2, 6.2, 6.2, 6.4, 6.4 }, chains[1]);
            Assert.Equal(new[] { 1.5 }, chains[0]);
            Assert.Equal(new[] { 6.0, 6.0 }, chains[3]);
            Assert.Equal(new[] { 6.0, 12.0 }, chains[4]);
        }
        // The window's dimension stands inside, 0.45 m off its wall's inner face (y 5.2 m in the host), its text 0.22 m nearer.
        var window = new FilteredElementCollector(_host, views[0].Id).OfType<TextNote>().Single(n => n.Text == "1500");
        Assert.Equal((13.0, 5.43), (Math.Round(window.Coord.X * 0.3048, 3), Math.Round(window.Coord.Y * 0.3048, 3)));
        int notes = views.Sum(v => new FilteredElementCollector(_host, v.Id).OfType<TextNote>().Count());

        report = new GostPlanDimensionService().CreateOrUpdateViews(_host, linked, link.GetTotalTransform(), "связь «Дом_АР.rvt»");

        Assert.EndsWith("Видов создано: 0, обновлено: 2.", report);
        Assert.Equal(views.Select(v => v.Id), GostViews().Select(v => v.Id));
        Assert.Equal(notes, views.Sum(v => new FilteredElementCollector(_host, v.Id).OfType<TextNote>().Count()));
    }

    [Fact]
    public void A_view_of_the_older_prefix_is_renamed_reused_and_cleared_and_a_level_with_no_plan_and_no_plan_type_gets_no_view()
    {
        var first = Level(_host, "Этаж 1", 0);
        var second = Level(_host, "Этаж 2", 3);
        Floor(_host, first);
        Floor(_host, second);
        var legacy = _host.Add(new ViewPlan { Name = "REPORT_GOST_Этаж 1", GenLevel = first });
        var old = TextNote.Create(_host, legacy.Id, P(0, 0), "старый размер", new TextNoteOptions(_text.Id));

        var report = new GostPlanDimensionService().CreateOrUpdateViews(_host, _host, Transform.Identity, "текущая модель ()");

        Assert.Equal(new[] { legacy.Id }, GostViews().Select(v => v.Id));
        Assert.Equal("Размеры_ГОСТ_Этаж 1", legacy.Name);
        Assert.False(old.IsValidObject);
        Assert.Contains("Этаж «Этаж 2»: вид не создан — в модели нет уровня или типа вида плана этажа.", report);
        Assert.EndsWith("Видов создано: 0, обновлено: 1.", report);
    }

    [Fact]
    public void An_insulation_layer_outside_a_wall_leaves_it_the_outer_wall_with_its_window_and_a_room_gets_its_label_and_extents()
    {
        var first = Level(_host, "Этаж 1", 0);
        Floor(_host, first);
        Wall(_host, first, "Утеплитель 100 (фасад)", 0.1, -0.25, -0.25, 12.25, -0.25);
        _host.Add(new Room
        {
            Name = "Жилая комната", Number = "101", LevelId = first.Id, Area = 36 / 0.09290304, Location = new LocationPoint(P(3, 3)),
            BoundingBox = new BoundingBoxXYZ { Min = P(0, 0), Max = P(6, 6) }
        });
        _host.Add(new ViewPlan { Name = "План 1 этажа", GenLevel = first });

        var report = new GostPlanDimensionService().CreateOrUpdateViews(_host, _host, Transform.Identity, "текущая модель ()");

        Assert.Contains("  Фасад низ: контур 12.00 м = НС 10.50 + проёмы 1.50 (ОК 1 шт., НД 0 шт.)", report);
        var gost = Assert.Single(GostViews());
        // The room's four extents between the axes of its walls, beside the window.
        Assert.Equal(new[] { 1.5, 6.0, 6.0, 6.0, 6.0 }, Chains(gost)[0]);
        Assert.Contains(new FilteredElementCollector(_host, gost.Id).OfType<TextNote>(), n => n.Text == "Жилая комната\n36.00" && n.Coord.IsAlmostEqualTo(P(3, 3)));
    }
}
