/*
 * Runs ArKjVisualAnalysisService.Run on a host document and checks the 3D views, templates,
 * filter, section boxes and colours it leaves. The host has two levels, two walls and a floor
 * tagged by a model-group parameter, and a link whose document is shifted 20 ft along X. The
 * constructor builds this state and points XDG_CONFIG_HOME at a temporary folder, so visual
 * settings saved by a test are read from there. Dispose deletes that folder. Run fixes the host
 * role to Architecture and lets each test vary the link role, the levels and the categories.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Визуальный анализ АР-КЖ» below its window: the service the window runs on the AR host and a loaded KJ
// link, with the settings it reads from the user's folders (XDG_CONFIG_HOME in a temporary folder).
public sealed class ArKjVisualAnalysisTests : IDisposable
{
    /// <summary>
    /// Millimetres per foot: lengths are in feet, so 3000 / Mm is 3 m, about 9.84 ft.
    /// </summary>
    private const double Mm = 304.8;
    /// <summary>
    /// A fresh folder for each test instance; the constructor makes it the settings home and
    /// Dispose deletes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-arkj-").FullName;
    private readonly Document _host = new Application("2025").NewProjectDocument("");
    private readonly RevitLinkInstance _link;
    private readonly List<Level> _levels;
    private readonly Wall _monolith;
    private readonly Wall _brick;

    public ArKjVisualAnalysisTests()
    {
        // Set before any Run or Save, so ArKjVisualSettingsStore and the run both use this test's
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        // The run needs a 3D view family type; the refusal test deletes every ViewFamilyType to
        // see the run fail without one.
        _host.Add(new ViewFamilyType { Name = "3D-вид", ViewFamily = ViewFamily.ThreeDimensional });
        // The Add helper attaches this parameter's Id to host elements; its value, Монолит or
        // Кирпич, is what the hide filter tests.
        var group = _host.Add(new SharedParameterElement { Name = "Группа модели" });
        _levels = new List<Level>
        {
            _host.Add(new Level { Name = "Этаж 1", Elevation = 0 }),
            _host.Add(new Level { Name = "Этаж 2: кровля", Elevation = 3000 / Mm })
        };
        // Both walls span 10 x 1 ft from the origin and differ only in their group value, which
        // decides whether the filter hides them.
        _monolith = Add(_host, new Wall(), BuiltInCategory.OST_Walls, group.Id, "Монолит", 10, 1);
        _brick = Add(_host, new Wall(), BuiltInCategory.OST_Walls, group.Id, "Кирпич", 10, 1);
        Add(_host, new Floor(), BuiltInCategory.OST_Floors, group.Id, "Монолит", 10, 5);

        // The KJ model is placed 20 ft along X.
        var linked = new Application("2025").NewProjectDocument("");
        // The link's wall carries no group parameter; 5 ft wide, it reaches X = 25 once shifted by
        // 20, which sets the section box's max X.
        Add(linked, new Wall(), BuiltInCategory.OST_Walls, ElementId.InvalidElementId, null, 5, 5);
        _link = _host.Add(new RevitLinkInstance { Name = "Дом_КЖ.rvt", LinkDocument = linked, Transform = Transform.CreateTranslation(new XYZ(20, 0, 0)) });
    }

    /// <summary>
    /// Recursive, so the settings files written under the folder go with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Gives an element a category and a box from the origin to (x, y, 3) ft, attaches the
    /// model-group parameter only when group is not null, and returns the element the document
    /// added.
    /// </summary>
    private static T Add<T>(Document document, T element, BuiltInCategory category, ElementId groupId, string? group, double x, double y) where T : Element
    {
        element.Category = Category.GetCategory(document, category);
        element.BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(x, y, 3) };
        if (group != null)
            element.Parameters.Insert(new Parameter { Id = groupId, Definition = new Definition("Группа модели"), Value = group });
        return document.Add(element);
    }

    private ArKjVisualRunResult Run(ArKjDisciplineRole linkRole = ArKjDisciplineRole.Structure, IList<Level>? levels = null, bool walls = true, bool floors = true) =>
        new ArKjVisualAnalysisService(null).Run(_host, null!, ArKjDisciplineRole.Architecture, _link, linkRole, levels ?? _levels, walls, floors);

    /// <summary>
    /// Templates are View3D too, so this count includes them.
    /// </summary>
    private List<View3D> Views3D() => new FilteredElementCollector(_host).OfClass(typeof(View3D)).Cast<View3D>().ToList();

    [Fact]
    public void One_view_per_level_and_category_is_made_named_for_both_and_a_second_run_reuses_them()
    {
        var first = Run();

        Assert.Equal(new[]
        {
            "Визуальный анализ АР-КЖ_Стены_Этаж 1", "Визуальный анализ АР-КЖ_Плиты_Этаж 1",
            "Визуальный анализ АР-КЖ_Стены_Этаж 2_ кровля", "Визуальный анализ АР-КЖ_Плиты_Этаж 2_ кровля"
        }, first.Views.Select(v => v.Name));
        // Views come level by level, walls before floors, and each carries the id of the level it
        // was made for.
        Assert.Equal(new[] { _levels[0].Id, _levels[0].Id, _levels[1].Id, _levels[1].Id }, first.Views.Select(v => v.LevelId));
        Assert.Equal(first.Views.Select(v => v.Name), first.Views.Select(v => _host.GetElement(v.ViewId).Name));
        Assert.StartsWith("Создано видов: 4.", first.Message);
        // Beside the views, one template per category; the seed views they were made from are gone.
        Assert.Equal(new[] { ArKjViewGraphicsService.WallsTemplateName, ArKjViewGraphicsService.FloorsTemplateName },
            Views3D().Where(v => v.IsTemplate).Select(v => v.Name));
        // Four views plus two templates make 6.
        Assert.Equal(6, Views3D().Count);

        var second = Run();

        // The second run returns the same view ids and adds no views, so the count stays at 6.
        Assert.Equal(first.Views.Select(v => v.ViewId), second.Views.Select(v => v.ViewId));
        Assert.Equal(6, Views3D().Count);
    }

    [Fact]
    public void Each_view_is_boxed_to_its_storey_hides_all_but_monolith_and_colours_the_models_as_saved()
    {
        // Only the AR colour and transparency are saved; the run picks them up from this test's
        // folder.
        new ArKjVisualSettingsStore().Save(new ArKjVisualSettings { ArColorR = 10, ArColorG = 20, ArColorB = 30, SurfaceTransparency = 70 });

        // The levels are passed upper first, yet the boxes below come out lowest level first, so
        // the run orders levels by elevation and views[0] is the walls view of Этаж 1.
        var views = Run(levels: new[] { _levels[1], _levels[0] }).Views.Select(v => (View3D)_host.GetElement(v.ViewId)).ToList();

        // Walls: 100 mm below the level to 200 mm below the next; the top storey takes the default 3600 mm.
        // Floors: 500 mm below both. Across, both models' extents (the link's moved with it) and 8 m around.
        var boxes = views.Select(v => v.GetSectionBox()).ToList();
        // Этаж 1 walls: 0 − 100 = −100 to 3000 − 200 = 2800; its floors: −500 to 2500. Этаж 2 sits
        // at 3000 with a 3600 storey: walls 2900 to 6600 − 200 = 6400, floors 2500 to 6100.
        Assert.Equal(new[] { -100, 2800, -500, 2500, 2900, 6400, 2500, 6100 },
            boxes.SelectMany(b => new[] { b.Min.Z, b.Max.Z }).Select(z => (int)Math.Round(z * Mm)));
        // The link's wall ends at 5 + 20 = 25 ft, beyond the host's 10; adding 8000 mm (≈ 26.25
        // ft) gives ≈ 51.25 ft.
        Assert.Equal(25 + 8000 / Mm, boxes[0].Max.X, 6);

        // Single: one filter element serves every view.
        var filter = new FilteredElementCollector(_host).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().Single();
        Assert.Equal(ArKjViewGraphicsService.HideNonMonolithFilterName, filter.Name);
        // The filter is switched off in every view, so whatever it passes is hidden.
        Assert.All(views, v => Assert.False(v.GetFilterVisibility(filter.Id)));
        // It passes Кирпич and not Монолит, so only monolith elements stay visible.
        Assert.True(filter.GetElementFilter().PassesFilter(_brick));
        Assert.False(filter.GetElementFilter().PassesFilter(_monolith));

        // The host's own elements take the AR colour, the link (through the categories) the KJ one.
        var host = views[0].GetElementOverrides(_monolith.Id);
        Assert.Equal((10, 20, 30, 70), (host.SurfaceForegroundPatternColor.Red, host.SurfaceForegroundPatternColor.Green, host.SurfaceForegroundPatternColor.Blue, host.Transparency));
        // The link's elements are coloured through category overrides; the KJ colour, left unset
        // in the saved settings, comes out as (255, 0, 0).
        var link = views[0].GetCategoryOverrides(new ElementId(BuiltInCategory.OST_Walls)).SurfaceForegroundPatternColor;
        Assert.Equal((255, 0, 0), (link.Red, link.Green, link.Blue));
    }

    [Fact]
    public void A_run_without_two_roles_a_level_a_category_a_loaded_link_a_3D_type_or_the_model_group_parameter_is_refused()
    {
        Assert.Contains("должны отличаться", Assert.Throws<ArgumentException>(() => Run(ArKjDisciplineRole.Architecture)).Message);
        Assert.Contains("Назначьте роли", Assert.Throws<ArgumentException>(() => Run(ArKjDisciplineRole.Unknown)).Message);
        Assert.Contains("хотя бы один этаж", Assert.Throws<ArgumentException>(() => Run(levels: new List<Level>())).Message);
        Assert.Contains("Стены и/или Перекрытия", Assert.Throws<ArgumentException>(() => Run(walls: false, floors: false)).Message);

        var document = _link.LinkDocument;
        // Restored right after, so the later checks reach the steps beyond the loaded-link check.
        _link.LinkDocument = null;
        Assert.Contains("не загружена", Assert.Throws<ArgumentException>(() => Run()).Message);
        _link.LinkDocument = document;

        foreach (var wall in new[] { _monolith, _brick })
            _host.Delete(wall.Id);
        _host.Delete(new FilteredElementCollector(_host).OfClass(typeof(Floor)).ToElementIds());
        // The shared parameter element remains, but with every host wall and floor deleted the run
        // throws an InvalidOperationException naming Группа модели.
        Assert.Contains("Группа модели", Assert.Throws<InvalidOperationException>(() => Run()).Message);

        _host.Delete(new FilteredElementCollector(_host).OfClass(typeof(ViewFamilyType)).ToElementIds());
        // The host still has no walls or floors, yet this message is the one that comes back, so
        // the 3D-type check runs before the model-group check.
        Assert.Contains("нет типа 3D-вида", Assert.Throws<InvalidOperationException>(() => Run()).Message);
    }

    [Fact]
    public void The_window_guesses_a_models_role_from_its_name_a_structural_mark_first()
    {
        Assert.Equal(ArKjDisciplineRole.Structure, ArKjVisualAnalysisService.GuessRole("Дом_КЖ.rvt"));
        Assert.Equal(ArKjDisciplineRole.Architecture, ArKjVisualAnalysisService.GuessRole("Дом_АР.rvt"));
        // The name holds both АР and КЖ and comes out as Structure: the structural mark wins.
        Assert.Equal(ArKjDisciplineRole.Structure, ArKjVisualAnalysisService.GuessRole("Дом_АР_КЖ"));
        Assert.Equal(ArKjDisciplineRole.Unknown, ArKjVisualAnalysisService.GuessRole("Дом_ОВ"));
    }
}
