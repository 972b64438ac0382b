/*
 * Tests the openings feature against an in-memory host model and an ОВ link. The host has two
 * levels, a 200 mm wall on the second floor, an opening type carrying three BI_ parameters, and a
 * tag type; the link holds one task type and is shifted 1 ft along X. Profile() maps the task type
 * to the opening type and the opening type to the tag type by UniqueId, and both
 * OpeningInsertionService and OpeningMarkingService read that mapping. The facts cover insertion
 * with hosting and reruns, the two coordinate modes, tags and dimensions, floor codes from level
 * names, and level-name normalisation.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RalteVio.Model.Openings;
using RalteVio.Services;
using RalteVio.Services.Openings;

namespace RalteVio.Tests;

// «Отверстия» below its window: the profile the window keeps in openings-config.json (under XDG_CONFIG_HOME in
// a temporary folder), the opening tasks of an ОВ link placed into this model's walls, and their tags on a plan.
public sealed class OpeningsTests : IDisposable
{
    /// <summary>
    /// Revit lengths are in feet, so a millimetre value is multiplied by this: 3000 * Mm ≈ 9.84 ft.
    /// </summary>
    private const double Mm = 1 / 304.8;
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-openings-").FullName;
    private readonly Document _doc = new Application("2025").NewProjectDocument("");
    /// <summary>
    /// The link instance below carries the same name as this document's title.
    /// </summary>
    private readonly Document _linkDoc = new Application("2025").NewProjectDocument("Проект_ОВ.rvt");
    private readonly Level _second;
    private readonly Wall _wall;
    private readonly FamilySymbol _opening, _tag, _task;
    private readonly RevitLinkInstance _link;

    public OpeningsTests()
    {
        // The variable is set before any config load or save, so the profile file lands in _dir,
        // which Dispose deletes.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        _doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        // The floor code "2" that hosted openings get comes from this level's name, as the
        // FormatLevelCode cases show, not from its elevation.
        _second = _doc.Add(new Level { Name = "Этаж 2", Elevation = 3000 * Mm });
        // A 200 mm wall of the second floor along X, from 0 to 10 ft.
        _wall = _doc.Add(new Wall
        {
            Width = 200 * Mm,
            LevelId = _second.Id,
            Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 3000 * Mm), new XYZ(10, 0, 3000 * Mm))),
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, -100 * Mm, 3000 * Mm), Max = new XYZ(10, 100 * Mm, 6000 * Mm) }
        });
        // A hosted opening copies this mark into BI_марка_конструкции.
        _wall.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.ALL_MODEL_MARK, Value = "НС-1" });
        _opening = Symbol(_doc, "Отверстие_прямоугольное", "200x200", BuiltInCategory.OST_GenericModel,
            "BI_этаж", "BI_марка_конструкции", "BI_отверстие_назначение");
        _tag = Symbol(_doc, "Марка_отверстия", "Стандарт", BuiltInCategory.OST_MultiCategoryTags);
        _task = Symbol(_linkDoc, "Задание_на_отверстие", "Прямоугольное", BuiltInCategory.OST_GenericModel);
        // The 1 ft shift along X moves each task by that amount: a task at x = 4 lands at x = 5 in
        // this model.
        _link = _doc.Add(new RevitLinkInstance { Name = "Проект_ОВ.rvt", LinkDocument = _linkDoc, Transform = Transform.CreateTranslation(new XYZ(1, 0, 0)) });
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The category is set on both the family and the type, and each named parameter is added as an
    /// instance parameter of the family.
    /// </summary>
    private static FamilySymbol Symbol(Document doc, string family, string type, BuiltInCategory category, params string[] parameters)
    {
        var owner = doc.Add(new Family { Name = family, FamilyCategory = Category.GetCategory(doc, category) });
        owner.InstanceParameters.AddRange(parameters.Select(p => new Parameter { Definition = new Definition(p) }));
        return doc.Add(new FamilySymbol { Name = type, Family = owner, Category = owner.FamilyCategory });
    }

    /// <summary>An opening task of the link at the point (link coordinates), with a 200 mm box round it.</summary>
    private FamilyInstance Task(FamilySymbol symbol, XYZ point) => _linkDoc.Add(new FamilyInstance
    {
        Symbol = symbol,
        Category = symbol.Category,
        Location = new LocationPoint(point),
        BoundingBox = new BoundingBoxXYZ { Min = point - new XYZ(0.33, 0.33, 0.33), Max = point + new XYZ(0.33, 0.33, 0.33) }
    });

    private OpeningsProfile Profile()
    {
        var profile = new OpeningsProfile { Name = "ОВ" };
        // Each mapping stores the symbol's UniqueId together with its family and type names.
        profile.InsertionMappings.Add(new OpeningTypeMapping
        {
            SourceSymbolUniqueId = _task.UniqueId, SourceFamilyName = "Задание_на_отверстие", SourceTypeName = "Прямоугольное",
            TargetSymbolUniqueId = _opening.UniqueId, TargetFamilyName = "Отверстие_прямоугольное", TargetTypeName = "200x200"
        });
        profile.TagMappings.Add(new OpeningTagMapping
        {
            OpeningSymbolUniqueId = _opening.UniqueId, OpeningFamilyName = "Отверстие_прямоугольное", OpeningTypeName = "200x200",
            TagSymbolUniqueId = _tag.UniqueId, TagFamilyName = "Марка_отверстия", TagTypeName = "Стандарт"
        });
        return profile;
    }

    /// <summary>
    /// Only instances of the _opening type count here, so other placed types are never included.
    /// </summary>
    private List<FamilyInstance> Openings() =>
        new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.Symbol == _opening).ToList();

    private static string Param(Element element, string name) => element.LookupParameter(name).AsString();

    [Fact]
    public void Tasks_of_the_link_go_into_the_wall_that_holds_them_and_are_tagged_on_the_plan()
    {
        // The window saves the profile it runs with and reads it back on the next start.
        var root = new OpeningsConfigRoot();
        root.Profiles.Add(Profile());
        // The profile is saved and then loaded back, and the run uses the loaded copy, so anything
        // the store drops would show up in the results.
        OpeningsConfigStore.Save(root);
        var profile = OpeningsConfigStore.Load().GetActiveProfile();
        // At x = 5 after the shift, y = 0.1 and z ≈ 13.1 ft, this task falls inside the wall's box
        // (|y| ≤ 0.33 ft, z from 9.84 to 19.7 ft), so it takes the wall as host.
        Task(_task, new XYZ(4, 0.1, 4000 * Mm));
        // At (31, 30) after the shift, this task is far from any wall, so it is placed with no
        // host.
        Task(_task, new XYZ(30, 30, 4000 * Mm));
        // A type no mapping names is no task.
        Task(Symbol(_linkDoc, "Задание_на_отверстие", "Круглое", BuiltInCategory.OST_GenericModel), new XYZ(6, 0, 4000 * Mm));

        var report = new OpeningInsertionService(_doc, profile).Run(_link, OpeningCoordinateMode.SharedCoordinates, null);

        // The round-type task is not counted, so there are two assignments: both are inserted, one
        // in the wall and one without a host.
        Assert.Equal((2, 2, 1, 1), (report.TotalAssignments, report.Inserted, report.Hosted, report.NoHost));
        var hosted = Assert.Single(Openings(), o => o.Host != null);
        Assert.Same(_wall, hosted.Host);
        // The link stands 1 ft along X; the opening sits on the wall's axis at the task's height.
        Assert.True(new XYZ(5, 0, 4000 * Mm).IsAlmostEqualTo(((LocationPoint)hosted.Location).Point));
        // The floor code comes from "Этаж 2", the mark from the wall, and the purpose from the
        // profile name "ОВ".
        Assert.Equal(("2", "НС-1", "ОВ"), (Param(hosted, "BI_этаж"), Param(hosted, "BI_марка_конструкции"), Param(hosted, "BI_отверстие_назначение")));
        var free = Assert.Single(Openings(), o => o.Host == null);
        Assert.True(new XYZ(31, 30, 4000 * Mm).IsAlmostEqualTo(((LocationPoint)free.Location).Point));
        Assert.Contains("1 — не найдены конструктивные элементы, вставлено по координатам", report.ToDisplayText());
        Assert.Contains("1 отверстий вставлены без основы — в текущем файле рядом не найдена стена или плита", report.ToDisplayText());

        // A second run replaces the openings of the first.
        var first = Openings().Select(o => o.Id).ToList();
        // After a rerun there are still two openings, and none of them keeps an id from the first
        // run.
        new OpeningInsertionService(_doc, profile).Run(_link, OpeningCoordinateMode.SharedCoordinates, null);
        Assert.Equal(2, Openings().Count);
        Assert.DoesNotContain(Openings(), o => first.Contains(o.Id));

        var plan = _doc.Add(new ViewPlan { Name = "План 2 этажа", GenLevel = _second });
        _doc.Add(new DimensionType { Name = "Линейный", StyleType = DimensionStyleType.Linear });
        // Grid "1" runs along Y at x = 0, and grid "А" runs along X at y = -2.
        _doc.Add(new Grid { Name = "1", Curve = Line.CreateBound(new XYZ(0, -40, 0), new XYZ(0, 40, 0)) });
        _doc.Add(new Grid { Name = "А", Curve = Line.CreateBound(new XYZ(-40, -2, 0), new XYZ(40, -2, 0)) });
        var marking = new OpeningMarkingService(_doc, profile).Run(new List<View> { plan }, OpeningDimensionMode.NearestEdge, true, null);

        Assert.Equal((1, 2, 2, 0), (marking.ViewsProcessed, marking.OpeningsFound, marking.TagsCreated, marking.TagFailed));
        // Each opening is dimensioned to the nearest axis across and along the plan.
        Assert.Equal((4, 0), (marking.DimensionsCreated, marking.DimFailed));
        var toHosted = new FilteredElementCollector(_doc).OfClass(typeof(Dimension)).Cast<Dimension>()
            .Where(d => d.DependsOn.Contains(Openings().Single(o => o.Host != null).Id)).Select(d => d.Value!.Value).OrderBy(v => v);
        // The hosted opening at (5, 0) is 2 ft from grid А (0 - -2) and 5 ft from grid 1 (5 - 0),
        // which gives the sorted values 2 and 5.
        Assert.Equal(new[] { 2.0, 5.0 }, toHosted);
        var tags = new FilteredElementCollector(_doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
        // Each opening gets one tag, and each tag depends on exactly one opening.
        Assert.Equal(Openings().Select(o => o.Id).OrderBy(id => id), tags.Select(t => t.DependsOn.Single()).OrderBy(id => id));
        // Every tag uses the mapped tag type and belongs to the plan it was placed on.
        Assert.All(tags, t => Assert.Equal((_tag.Id, plan.Id), (t.GetTypeId(), t.OwnerViewId)));
    }

    [Fact]
    public void The_link_is_read_in_shared_coordinates_or_base_point_on_base_point_and_must_be_loaded()
    {
        _linkDoc.Add(new BasePoint { Position = new XYZ(2, 0, 0) });
        Task(_task, new XYZ(7, 0, 4000 * Mm));

        // In shared coordinates the task at x = 7 moves by the 1 ft link shift and lands at x = 8.
        new OpeningInsertionService(_doc, Profile()).Run(_link, OpeningCoordinateMode.SharedCoordinates, null);
        Assert.Equal(8, ((LocationPoint)Assert.Single(Openings()).Location).Point.X, 9);

        // The link's base point, placed at 3 ft, is moved onto this model's at the origin.
        new OpeningInsertionService(_doc, Profile()).Run(_link, OpeningCoordinateMode.ProjectBasePoint, null);
        // The base point mode takes off the link's base point: 7 + 1 - 3 = 5. The rerun again
        // leaves a single opening.
        Assert.Equal(5, ((LocationPoint)Assert.Single(Openings()).Location).Point.X, 9);

        _link.LinkDocument = null;
        // With the link unloaded, the run only warns, and the opening from the previous run stays
        // in place.
        var report = new OpeningInsertionService(_doc, Profile()).Run(_link, OpeningCoordinateMode.SharedCoordinates, null);
        Assert.Equal(new[] { "Связанный файл не загружен." }, report.Warnings);
        Assert.Single(Openings());
    }

    [Fact]
    public void Openings_of_a_type_with_no_tag_mapping_fail_and_marks_of_a_rerun_replace_the_old_ones()
    {
        var profile = Profile();
        var other = Symbol(_doc, "Отверстие_круглое", "Ø200", BuiltInCategory.OST_GenericModel);
        // This mapping names a target type but has no tag mapping, so openings of that type count
        // as found but cannot be tagged.
        profile.InsertionMappings.Add(new OpeningTypeMapping { TargetSymbolUniqueId = other.UniqueId });
        other.Activate();
        _opening.Activate();
        var plain = Symbol(_doc, "Тумба", "600", BuiltInCategory.OST_GenericModel);
        plain.Activate();
        // One instance each of the rectangular opening, the round one and an unrelated Generic
        // Model, placed at x = 1, 2 and 3.
        foreach (var (symbol, x) in new[] { (_opening, 1.0), (other, 2.0), (plain, 3.0) })
            _doc.Create.NewFamilyInstance(new XYZ(x, 0, 0), symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        var plan = _doc.Add(new ViewPlan { Name = "План 1 этажа" });
        var service = new OpeningMarkingService(_doc, profile);

        service.Run(new List<View> { plan }, OpeningDimensionMode.BothEdges, false, null);
        // The second run's report counts only its own work, and it leaves one tag in the model
        // instead of two.
        var report = service.Run(new List<View> { plan }, OpeningDimensionMode.BothEdges, false, null);

        // The plain Generic Model is no opening of the profile; the round one has no tag type.
        Assert.Equal((2, 1, 1), (report.OpeningsFound, report.TagsCreated, report.TagFailed));
        Assert.Single(new FilteredElementCollector(_doc).OfClass(typeof(IndependentTag)));
        Assert.Contains("1 — не удалось разместить марку", report.ToDisplayText());
    }

    [Theory]
    [InlineData("Этаж 2", "2")]
    [InlineData("План -1 этажа", "-1")]
    [InlineData("ЭТ-1", "1")]
    [InlineData("B2", "-2")]
    [InlineData("Подвал", "-1")]
    [InlineData("Кровля", "100")]
    [InlineData("Отм. +3.300", "")]
    public void The_floor_code_is_the_number_of_the_level_name(string levelName, string code)
    {
        // The cases show a number taken from the name keeping its sign, B2 read as -2, Подвал as
        // -1, Кровля as 100, and an elevation-style name giving an empty code.
        Assert.Equal(code, OpeningFloorCodeResolver.FormatLevelCode(levelName));
    }

    [Fact]
    public void Level_names_of_one_floor_normalise_to_one_name_that_keeps_its_floor()
    {
        var levels = new LevelNormalizationService();
        // Case, padding, leading zeros and repeated spaces all fold into one form, and names with
        // no floor number keep their text.
        Assert.Equal(new[] { "План 2 этажа", "План 2 этажа", "План -1 этажа", "Кровля", "Техэтаж А" },
            new[] { "Этаж 2", " 02_этаж ", "Подвал", "КРОВЛЯ", "Техэтаж   А" }.Select(levels.NormalizeLevelName));
        // Normalising an already-normalised name gives it back unchanged.
        Assert.Equal("План -1 этажа", levels.NormalizeLevelName(levels.NormalizeLevelName("B1")));
        Assert.Equal(-1, levels.GetFloorIndex(levels.NormalizeLevelName("B1")));
        // A blank name has no floor and gives int.MinValue.
        Assert.Equal(int.MinValue, levels.GetFloorIndex("  "));
    }

    [Fact]
    public void The_floor_comes_from_the_elements_level_its_hosts_or_the_level_below_the_point()
    {
        var first = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == "Этаж 1");
        var inWall = _doc.Add(new FamilyInstance { Host = _wall });

        // The wall's own level, Этаж 2, gives the code "2" whatever the point.
        Assert.Equal("2", OpeningFloorCodeResolver.Resolve(_doc, XYZ.Zero, _wall));
        // An instance with no level of its own takes the level of its host wall.
        Assert.Same(_second, OpeningFloorCodeResolver.FindLevel(_doc, XYZ.Zero, inWall));
        // A point exactly at a level's elevation takes that level, while 1 mm below it takes the
        // level under it.
        Assert.Same(_second, OpeningFloorCodeResolver.FindLevel(_doc, new XYZ(0, 0, 3000 * Mm), null));
        Assert.Same(first, OpeningFloorCodeResolver.FindLevel(_doc, new XYZ(0, 0, 2999 * Mm), null));
        // A point below every level falls back to the lowest level.
        Assert.Same(first, OpeningFloorCodeResolver.FindLevel(_doc, new XYZ(0, 0, -10), null));
    }
}
