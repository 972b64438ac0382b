/*
 * Tests the level spot-elevation command's steps after its dialog, plus its view check, its loader
 * proxy and its settings store. Each test builds a new project document, adds levels, types and
 * views, and calls the command's static methods itself. PickSchemeAndColumn takes queued picks and
 * gives the scheme centre, shelf length and column. PlaceAll then creates the marks, and the tests
 * read them back through element collectors. The constructor points XDG_CONFIG_HOME into a
 * temporary directory for the test, and Dispose deletes that directory.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Commands;
using RalteVio.Model.LevelSpot;

namespace RalteVio.Tests;

// «Высотные отметки»: what the command does after its window, on a section.
public sealed class LevelSpotElevationTests : IDisposable
{
    /// <summary>
    /// Feet per millimetre, since Revit lengths are in feet. For example, 3000 * Mm is about 9.84
    /// ft.
    /// </summary>
    private const double Mm = 1 / 304.8;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-spots-").FullName;

    /// <summary>
    /// On Unix, .NET takes the application-data folder from XDG_CONFIG_HOME, so per-user files
    /// found through that folder land in this directory.
    /// </summary>
    public LevelSpotElevationTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(_dir, "roaming")).FullName);

    /// <summary>
    /// The delete is recursive, so it also removes the "roaming" folder and any settings file
    /// written there.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void One_mark_per_chosen_level_at_the_column_with_its_variants_offsets()
    {
        var doc = new Application("2025").NewProjectDocument("");
        // The view's right direction is +X and its up direction is +Z. Its scale of 100 turns
        // millimetres of paper into 100 times as many millimetres of model in the offset checks
        // below.
        var view = doc.Add(new ViewSection { Name = "Разрез 1", RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ, ViewDirection = -XYZ.BasisY, Scale = 100 });
        var ground = doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        var second = doc.Add(new Level { Name = "Этаж 2", Elevation = 3000 * Mm });
        doc.Add(new Level { Name = "Этаж 3", Elevation = 6000 * Mm });
        var spotType = doc.Add(new DimensionType { Name = "ВВЕРХ ВПРАВО", StyleType = DimensionStyleType.SpotElevation });
        var textType = doc.Add(new TextNoteType { Name = "Текст 2,5" });
        // The type's symbol is unset: the command gives it the symbol of its name.
        doc.Add(new ElementType { Name = "ВНИЗ", Category = Category.GetCategory(doc, BuiltInCategory.OST_SpotElevSymbols) });
        // This symbol shares its name with spotType, and the assertion on SPOT_ELEV_SYMBOL later
        // expects it. The symbol named "ВНИЗ" must not be chosen.
        var symbol = doc.Add(new ElementType { Name = "ВВЕРХ ВПРАВО", Category = Category.GetCategory(doc, BuiltInCategory.OST_SpotElevSymbols) });
        // The parameter has ElementId storage and no value, which gives the command a slot to
        // fill.
        spotType.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.SPOT_ELEV_SYMBOL, StorageType = StorageType.ElementId });
        var wall = doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-1, -1, 0), Max = new XYZ(1, 1, 10) } });
        // Ids taken before placement, used later to show that the command deletes nothing that
        // already existed.
        var before = new FilteredElementCollector(doc).ToElementIds();
        // Paper offsets in millimetres for the right-up variant, chosen by lookRight and hookUp.
        // At scale 100, Dx 14 and Dy 3 move the text 1400 mm along X and 300 mm along Z.
        var number = new VariantOffsets { RightUpDxMm = 14, RightUpDyMm = 3 };
        var name = new VariantOffsets { RightUpDxMm = 2, RightUpDyMm = -4 };
        // The section has no work plane: Revit refuses a point pick there until the command sets one.
        doc.ActiveView = view;
        var uiDocument = new UIDocument(doc);
        // Picks are taken in queue order: first the wall as the scheme, then the point that fixes
        // the column.
        uiDocument.Selection.Picks.Enqueue(new Reference(wall));
        uiDocument.Selection.Picks.Enqueue(new XYZ(10, 5, 0));

        Assert.True(PlaceLevelSpotElevationsCommand.PickSchemeAndColumn(uiDocument, view, out var schemeCenter, out var shelfLength, out var column));
        // Only two of the three levels are passed, and in reverse order, so exactly two marks are
        // expected, one per chosen level.
        PlaceLevelSpotElevationsCommand.PlaceAll(doc, view, schemeCenter, column, shelfLength, new[] { second, ground },
            spotType, textType, number, name, placeLevelNames: true, useLeader: false, lookRight: true, hookUp: true);

        // Nothing that existed before placement has been removed.
        Assert.All(before, id => Assert.NotNull(doc.GetElement(id)));
        Assert.Equal(symbol.Id, spotType.get_Parameter(BuiltInParameter.SPOT_ELEV_SYMBOL).AsElementId());
        // Ordering by height puts the marks in the same order as ground and second, which the Zip
        // below relies on.
        var spots = new FilteredElementCollector(doc).OfClass(typeof(SpotDimension)).Cast<SpotDimension>().OrderBy(s => s.Origin.Z).ToList();
        Assert.Equal(2, spots.Count);
        var notes = new FilteredElementCollector(doc).OfClass(typeof(TextNote)).Cast<TextNote>().OrderBy(n => n.Coord.Z).ToList();
        Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, notes.Select(n => n.Text));
        foreach (var (spot, level, note) in spots.Zip(new[] { ground, second }, notes))
        {
            // The column's place along the section, on the section's plane, at the level's height.
            Assert.True(spot.Origin.IsAlmostEqualTo(new XYZ(10, 0, level.Elevation), 1e-9));
            Assert.Equal(spotType.Id, spot.GetTypeId());
            Assert.Equal(view.Id, spot.OwnerViewId);
            // 14 mm and 3 mm of paper at scale 100, measured along the view's right and up
            // directions.
            Assert.True(spot.TextPosition.IsAlmostEqualTo(spot.Origin + new XYZ(1400 * Mm, 0, 300 * Mm), 1e-9));
            // The name offsets (2, -4) give 200 mm along X and -400 mm along Z from the spot's
            // text.
            Assert.True(note.Coord.IsAlmostEqualTo(spot.TextPosition + new XYZ(200 * Mm, 0, -400 * Mm), 1e-9));
            // Each mark depends on exactly one curve element, which is its pinned host line.
            var host = (CurveElement)doc.GetElement(Assert.Single(spot.DependsOn));
            Assert.True(PlaceLevelSpotElevationsCommand.IsSpotHostLine(host));
            Assert.True(host.Pinned);
        }
    }

    [Fact]
    public void With_a_leader_the_mark_stands_on_the_scheme_and_its_shelf_reaches_the_column()
    {
        var doc = new Application("2025").NewProjectDocument("");
        var view = doc.Add(new ViewSection { RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ, ViewDirection = -XYZ.BasisY });
        var level = doc.Add(new Level { Name = "Этаж 2", Elevation = 3000 * Mm });
        var plain = doc.Add(new DimensionType { Name = "ВВЕРХ ВПРАВО", StyleType = DimensionStyleType.SpotElevation });
        // The type passed in is plain, but the spot must take the type whose name adds the leader
        // prefix to the plain type's name.
        var leaderType = doc.Add(new DimensionType { Name = "ВЫНОСКА ВВЕРХ ВПРАВО", StyleType = DimensionStyleType.SpotElevation });

        // The scheme centre is at x = 2 and the column at x = 10. The text type is null and the
        // offsets are left at their defaults.
        PlaceLevelSpotElevationsCommand.PlaceAll(doc, view, new XYZ(2, 0, 0), new XYZ(10, 0, 0), 0, new[] { level },
            plain, null, new VariantOffsets(), new VariantOffsets(),
            placeLevelNames: false, useLeader: true, lookRight: true, hookUp: true);

        var spot = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(SpotDimension)).Cast<SpotDimension>());
        Assert.Equal(leaderType.Id, spot.GetTypeId());
        Assert.True(spot.HasLeader);
        // With a leader, the origin is the scheme centre and not the column.
        Assert.True(spot.Origin.IsAlmostEqualTo(new XYZ(2, 0, level.Elevation), 1e-9));
        // The leader rises 5 mm to its shoulder, the hook chosen up, and the shelf runs level from there to the column.
        Assert.True(spot.LeaderShoulderPosition.IsAlmostEqualTo(spot.Origin + new XYZ(0, 0, 5 * Mm), 1e-9));
        Assert.True(spot.LeaderEndPosition.IsAlmostEqualTo(new XYZ(10, 0, level.Elevation + 5 * Mm), 1e-9));
        // The text stands at the shelf end, drawn back by 13.5 mm of paper as the command nudges a mark that looks right.
        Assert.True(spot.TextPosition.IsAlmostEqualTo(spot.LeaderEndPosition - new XYZ(13.5 * 100 * Mm, 0, 0), 1e-9));
        // placeLevelNames is false, so no text notes are made.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(TextNote)));
    }

    [Fact]
    public void Nothing_placed_is_an_error_that_names_each_level()
    {
        var doc = new Application("2025").NewProjectDocument("");
        var view = doc.Add(new ViewSection { RightDirection = XYZ.BasisX, UpDirection = XYZ.BasisZ, ViewDirection = -XYZ.BasisY });
        var level = doc.Add(new Level { Name = "Этаж 1" });

        // A null spot type leaves every level without a mark, so PlaceAll throws instead of
        // returning.
        var error = Assert.Throws<InvalidOperationException>(() => PlaceLevelSpotElevationsCommand.PlaceAll(doc, view, XYZ.Zero,
            new XYZ(10, 0, 0), 0, new[] { level }, null, null, new VariantOffsets(), new VariantOffsets(), false, false, true, true));

        Assert.StartsWith("Не удалось создать ни одной высотной отметки.", error.Message);
        Assert.Contains("Этаж 1: В проекте нет типа высотной отметки.", error.Message);
        // The failure leaves no host line behind.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(CurveElement)));
    }

    [Fact]
    public void Only_sections_elevations_and_locked_orthographic_3d_views_are_supported()
    {
        // A section is supported as it is. A 3D view is supported only when locked and not
        // perspective.
        Assert.True(PlaceLevelSpotElevationsCommand.IsSupportedView(new ViewSection()));
        Assert.True(PlaceLevelSpotElevationsCommand.IsSupportedView(new View3D { IsLocked = true }));
        foreach (var (view, text) in new (View, string)[]
                 {
                     (new ViewPlan(), "Команда предназначена для разрезов"),
                     (new View3D(), "На 3D-виде сначала зафиксируйте ориентацию"),
                     (new View3D { IsLocked = true, IsPerspective = true }, "Перспективный 3D-вид не поддерживается")
                 })
        {
            Assert.False(PlaceLevelSpotElevationsCommand.IsSupportedView(view));
            // Each unsupported case has its own message, and the check looks only at its start.
            Assert.StartsWith(text, PlaceLevelSpotElevationsCommand.GetUnsupportedViewMessage(view));
        }
    }

    [Fact]
    public void The_005_proxy_byte_loads_the_RALTEVIO_dll_beside_it_and_runs_its_spot_command()
    {
        // The message passed by reference must come back still empty.
        var message = "";

        // With no open document the command gives up without a word; a proxy that finds no file or type says so.
        var result = new ZALLAVEL.LevelSpotElevations.Loader.PlaceLevelSpotElevationsProxyCommand()
            .Execute(new ExternalCommandData(new UIApplication(new Application("2025"))), ref message, new ElementSet());

        // With no document open, the proxy fails and writes nothing to the message.
        Assert.Equal((Result.Failed, ""), (result, message));
        // An empty Location means the assembly was loaded from bytes, not from a file path.
        Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "RALTEVIO" && a.Location == "");
    }

    [Fact]
    public void Offsets_saved_before_the_current_schema_are_reset_to_the_defaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DialogSettingsStore.FilePath)!);
        // Settings in key=value lines, written in the old layout.
        File.WriteAllText(DialogSettingsStore.FilePath, "UseLeader=0\nNumRightUpDx=99\nNameLeftUpDy=7\nLevel=Этаж 2\n");

        // The settings without offsets survive the load, and both offset sets fall back to their
        // defaults.
        var old = DialogSettingsStore.Load()!;

        Assert.False(old.UseLeader);
        Assert.Equal(new[] { "Этаж 2" }, old.SelectedLevelNames);
        Assert.Equal(VariantOffsets.CreateNumberDefaults().RightUpDxMm, old.NumberOffsets.RightUpDxMm);
        Assert.Equal(VariantOffsets.CreateNameDefaults().LeftUpDyMm, old.NameOffsets.LeftUpDyMm);

        old.NumberOffsets.RightUpDxMm = 99;
        // Save writes the current layout, so an offset changed after the load comes back unchanged
        // on the next load.
        DialogSettingsStore.Save(old);
        Assert.Equal(99, DialogSettingsStore.Load()!.NumberOffsets.RightUpDxMm);
    }
}
