/*
 * Tests TwoPointDimensionService and AlongLineDimensionSettingsStore. The service lays a dimension
 * chain across the elements crossed by a line picked between two points on a plan. The store keeps
 * named profiles of categories and binding modes. Options are collected from a profile, either for
 * the host or for a linked model, and each option's binding mode decides whether an element yields
 * its axis or its two faces. Create returns the dimension, or null with a refusal text, and its
 * boolean argument decides whether zero-length segments are dropped.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Размеры по двум точкам» below its window: the categories as the window lists them, the dimension the
// command asks for after the two picks, and the profiles kept under XDG_CONFIG_HOME in a temporary folder.
public sealed class TwoPointDimensionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-dimensions-").FullName;
    /// <summary>
    /// Each test instance gets its own document and plan.
    /// </summary>
    private readonly Document _document = new Application("2025").NewProjectDocument("");
    private readonly ViewPlan _plan;

    public TwoPointDimensionTests()
    {
        // XDG_CONFIG_HOME is the temporary folder itself here, so the profile file lands in
        // ZALLAVEL directly under it, where the last test overwrites it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        _plan = _document.Add(new ViewPlan { Name = "План 1 этажа" });
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A wall along Y; Revit hands out its location line among its non-visible geometry.</summary>
    private static Wall Wall(Document document, double x)
    {
        // A width of 0.5 puts the two faces 0.25 either side of x. That spacing yields the
        // face-to-face segments in the first test.
        var wall = document.Add(new Wall
        {
            Category = Category.GetCategory(document, BuiltInCategory.OST_Walls),
            Width = 0.5,
            Location = new LocationCurve(Line.CreateBound(new XYZ(x, -10, 0), new XYZ(x, 10, 0)))
        });
        wall.Geometry.Add(Line.CreateBound(new XYZ(x, -10, 0), new XYZ(x, 10, 0)));
        return wall;
    }

    private static Grid Grid(Document document, double x) => document.Add(new Grid
    {
        Category = Category.GetCategory(document, BuiltInCategory.OST_Grids),
        Curve = Line.CreateBound(new XYZ(x, -20, 0), new XYZ(x, 20, 0))
    });

    /// <summary>
    /// A new service on every access, bound to the shared document and plan.
    /// </summary>
    private TwoPointDimensionService Service => new TwoPointDimensionService(_document, _plan);

    /// <summary>The default profile's categories (walls and grids on), all bound one way.</summary>
    private List<AlongLineCategoryOption> Categories(string binding, RevitLinkInstance? link = null)
    {
        var options = Service.CollectCategories(AlongLineDimensionProfile.CreateDefault(), link);
        // Every option gets the same binding, so walls and grids are tested in one mode.
        options.ForEach(o => o.BindingMode = binding);
        return options;
    }

    /// <summary>
    /// Rounded to six places so that floating-point noise does not break the exact comparisons.
    /// </summary>
    private static double[] Segments(Dimension dimension) =>
        dimension.Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value!.Value, 6)).ToArray();

    private const string Axis = AlongLineCategoryOption.BindingModeAxis;
    private const string Surface = AlongLineCategoryOption.BindingModeSurface;

    [Fact]
    public void A_line_across_two_walls_and_a_grid_gives_one_chain_by_axis_or_by_faces()
    {
        var left = Wall(_document, 0);
        var grid = Grid(_document, 4);
        var right = Wall(_document, 10);

        // The picked line runs aslant; the chain runs square to the walls from the first point.
        var byAxis = Service.Create(Categories(Axis), new XYZ(-2, 0, 0), new XYZ(12, 1, 0), true, out var refusal);
        Assert.Null(refusal);
        Assert.Same(_plan, byAxis!.View);
        // References are ordered along the line from the first point: left wall, grid, right wall.
        // Axes at 0, 4 and 10 give segments 4 and 6.
        Assert.Equal(new[] { left.Id, grid.Id, right.Id }, byAxis.References.Cast<Reference>().Select(r => r.ElementId));
        Assert.Equal(new[] { 4.0, 6.0 }, Segments(byAxis));

        var bySurface = Service.Create(Categories(Surface), new XYZ(-2, 0, 0), new XYZ(12, 1, 0), true, out _);
        Assert.Equal(new[] { left.Id, left.Id, grid.Id, right.Id, right.Id }, bySurface!.References.Cast<Reference>().Select(r => r.ElementId));
        // By surface, each wall gives both faces at ±0.25, while the grid has no faces and keeps
        // its axis. The segments are 0.25−(−0.25)=0.5, 4−0.25=3.75, 9.75−4=5.75 and
        // 10.25−9.75=0.5.
        Assert.Equal(new[] { 0.5, 3.75, 5.75, 0.5 }, Segments(bySurface));
    }

    [Fact]
    public void A_line_that_crosses_nothing_or_one_axis_creates_nothing_and_says_so()
    {
        Wall(_document, 0);

        // From x=2 to x=8 the line misses the wall at 0, so there is nothing to dimension.
        Assert.Null(Service.Create(Categories(Axis), new XYZ(2, 0, 0), new XYZ(8, 0, 0), true, out var refusal));
        Assert.Equal("Линия между точками не пересекает ни одного элемента выбранных категорий.", refusal);
        // From x=−2 to x=8 the line crosses one wall, giving a single reference. Neither call adds
        // a Dimension to the document.
        Assert.Null(Service.Create(Categories(Axis), new XYZ(-2, 0, 0), new XYZ(8, 0, 0), true, out refusal));
        Assert.StartsWith("Для размера нужны хотя бы две ссылки", refusal);
        Assert.Empty(new FilteredElementCollector(_document).OfClass(typeof(Dimension)));
    }

    [Fact]
    public void A_links_wall_is_dimensioned_through_the_link_where_it_stands()
    {
        var linked = _document.Application.NewProjectDocument("");
        var wall = Wall(linked, 0);
        // The link is shifted 6 along X, so the linked wall at x=0 stands at x=6 in the host.
        var link = _document.Add(new RevitLinkInstance
        {
            Name = "АР.rvt : 1 : location Internal",
            Category = Category.GetCategory(_document, BuiltInCategory.OST_RvtLinks),
            LinkDocument = linked,
            Transform = Transform.CreateTranslation(new XYZ(6, 0, 0))
        });
        var grid = Grid(_document, 4);

        // Host and link options are collected separately and joined. The link's label is its name
        // up to the first " : ".
        var categories = Categories(Axis).Concat(Categories(Axis, link)).ToList();
        Assert.Equal(new[] { "Текущая модель", "АР.rvt" }, categories.Select(o => o.SourceLabel));
        var dimension = Service.Create(categories, new XYZ(1, 0, 0), new XYZ(10, 0, 0), true, out _);

        var references = dimension!.References.Cast<Reference>().ToList();
        // The linked wall is referenced through the link instance, and the wall's own id is kept
        // as LinkedElementId. Grid at 4 to wall at 6 gives 2.
        Assert.Equal(new[] { grid.Id, link.Id }, references.Select(r => r.ElementId));
        Assert.Equal(wall.Id, references[1].LinkedElementId);
        Assert.Equal(2.0, dimension.Value!.Value, 6);
    }

    [Fact]
    public void A_grid_on_a_wall_axis_makes_a_zero_segment_only_when_asked()
    {
        Wall(_document, 0);
        // This grid coincides with the first wall's axis.
        Grid(_document, 0);
        Wall(_document, 5);

        // With true, the zero-length segment is dropped, leaving two references and one span of 5.
        var suppressed = Service.Create(Categories(Axis), new XYZ(-2, 0, 0), new XYZ(7, 0, 0), true, out _);
        Assert.Equal(2, suppressed!.References.Size);
        Assert.Equal(5.0, suppressed.Value!.Value, 6);

        // With false, the coincident references stay, giving segments 0 and 5.
        var kept = Service.Create(Categories(Axis), new XYZ(-2, 0, 0), new XYZ(7, 0, 0), false, out _);
        Assert.Equal(new[] { 0.0, 5.0 }, Segments(kept!));
    }

    [Fact]
    public void The_store_keeps_a_changed_profile_and_defaults_what_a_file_lacks()
    {
        var store = new AlongLineDimensionSettingsStore();
        var settings = store.Load();
        Wall(_document, 0);
        Grid(_document, 4);

        // As the window does on «Построить» under a new profile name: walls by surface, grids off.
        var options = Service.CollectCategories(settings.Profiles.Single());
        options.Single(o => o.Name == "OST_Walls").BindingMode = Surface;
        options.Single(o => o.Name == "OST_Grids").Enabled = false;
        var profile = new AlongLineDimensionProfile { Name = "Фасады", ReferenceMode = AlongLineReferenceMode.Surface };
        // KeepRules copies the edited options onto the new profile before it is saved.
        TwoPointDimensionService.KeepRules(profile, options);
        settings.Profiles.Add(profile);
        settings.LastProfile = profile.Name;
        store.Save(settings);

        var loaded = store.Load();
        Assert.Equal("Фасады", loaded.LastProfile);
        var again = Service.CollectCategories(loaded.Profiles.Single(p => p.Name == loaded.LastProfile));
        // After reloading, the options are listed by name. Grids come back off with axis binding,
        // and walls come back on with surface binding.
        Assert.Equal(new[] { ("OST_Grids", false, Axis), ("OST_Walls", true, Surface) }, again.Select(o => (o.Name, o.Enabled, o.BindingMode)));

        // A file without Profiles falls back to the single default profile, Стандартная.
        File.WriteAllText(Path.Combine(_dir, "ZALLAVEL", "along-line-dimension-settings.json"), """{"LastProfile":"Фасады"}""");
        Assert.Equal("Стандартная", store.Load().Profiles.Single().Name);
    }
}
