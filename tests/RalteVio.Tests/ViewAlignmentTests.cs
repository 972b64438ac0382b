using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RalteVio.Model;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Выравнивание видов» below its window: the views and schedules placed on sheets as the window lists them,
// then the targets moved so that their grid crossing stands where the source's does from the title block's
// lower-right corner. On the stand-in a model point P of a plan shows on the sheet at the box centre +
// (P − origin) / scale − the centre of the view's outline (its crop box over the scale).
public sealed class ViewAlignmentTests
{
    private readonly Document _document = new Application("2025").NewProjectDocument("");
    private readonly ViewAlignmentService _service = new ViewAlignmentService();

    public ViewAlignmentTests()
    {
        Grid("1", new XYZ(10, -50, 0), new XYZ(10, 50, 0));
        Grid("А", new XYZ(-50, 20, 0), new XYZ(50, 20, 0));
    }

    private Grid Grid(string name, XYZ start, XYZ end) => _document.Add(new Grid
    {
        Name = name,
        Category = Category.GetCategory(_document, BuiltInCategory.OST_Grids),
        Curve = Line.CreateBound(start, end)
    });

    private ViewPlan Plan(string name, int scale = 100) => _document.Add(new ViewPlan { Name = name, Scale = scale });

    /// <summary>A sheet with its title block from (x, y) to (x + 2, y + 1), anchored at (x + 2, y).</summary>
    private ViewSheet Sheet(string number, double x, double y)
    {
        var sheet = _document.Add(new ViewSheet { SheetNumber = number, Name = "Планы" });
        _document.Add(new Element
        {
            Category = Category.GetCategory(_document, BuiltInCategory.OST_TitleBlocks),
            ViewSpecific = true,
            OwnerViewId = sheet.Id,
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x, y, 0), Max = new XYZ(x + 2, y + 1, 0) }
        });
        return sheet;
    }

    private Viewport Place(ViewSheet sheet, View view, double x, double y)
    {
        var viewport = _document.Add(new Viewport { SheetId = sheet.Id, ViewId = view.Id });
        viewport.SetBoxCenter(new XYZ(x, y, 0));
        return viewport;
    }

    private static void AssertAt(double x, double y, XYZ point)
    {
        Assert.Equal(x, point.X, 9);
        Assert.Equal(y, point.Y, 9);
    }

    private static XYZ Centre(Outline outline) => (outline.MinimumPoint + outline.MaximumPoint) / 2;

    [Fact]
    public void A_target_viewport_is_moved_so_its_grid_crossing_and_title_meet_the_sources()
    {
        var source = Place(Sheet("А-2", 0, 0), Plan("План 1 этажа"), 1, 0.5);
        source.LabelOffset = new XYZ(0, -0.1, 0);
        source.LabelLineLength = 0.5;
        var targetSheet = Sheet("А-10", 5, 5);
        var targetPlan = Plan("План 2 этажа", 50);
        targetPlan.CropBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(20, 20, 0) };
        var target = Place(targetSheet, targetPlan, 6, 5.5);
        target.LabelLineLength = 0.3;
        var schedule = _document.Add(new ViewSchedule { Name = "Спецификация дверей" });
        _document.Add(new ScheduleSheetInstance { ScheduleId = schedule.Id, OwnerViewId = targetSheet.Id });

        var items = _service.CollectPlacedViews(_document);
        Assert.Equal(new[] { ("А-2", "План 1 этажа", false), ("А-10", "План 2 этажа", false), ("А-10", "Спецификация дверей", true) },
            items.Select(i => (i.SheetNumber, i.ViewName, i.IsScheduleInstance)));

        var result = _service.Align(_document, items[0], new[] { items[1] });

        // Crossing 1/А (10, 20): on the source sheet at (1.1, 0.7), i.e. (−0.9, 0.7) from the anchor (2, 0); the
        // target's lies (0, 0.2) off its box centre, so the centre goes to (7, 5) + (−0.9, 0.7) − (0, 0.2).
        Assert.Equal((1, 0, 0), (result.AlignedCount, result.SkippedCount, result.MissingAxesCount));
        Assert.Equal("пересечению осей 1–А относительно основной надписи", result.ReferenceName);
        AssertAt(6.1, 5.5, target.GetBoxCenter());
        AssertAt(1, 0.5, source.GetBoxCenter());
        // The titles' centres too: (1.25, 0.4) is (−0.75, 0.4) from the source's anchor.
        AssertAt(6.25, 5.4, Centre(target.GetLabelOutline()));

        // A target turned on its sheet gets its title there too: its offset is moved in the viewport's own axes.
        target.Rotation = ViewportRotation.Clockwise;
        _service.Align(_document, items[0], new[] { items[1] });
        AssertAt(6.25, 5.4, Centre(target.GetLabelOutline()));
    }

    [Fact]
    public void The_same_axes_are_sought_on_the_targets_as_the_source_shows()
    {
        var two = Grid("2", new XYZ(16, -50, 0), new XYZ(16, 50, 0));
        var b = Grid("Б", new XYZ(-50, 26, 0), new XYZ(50, 26, 0));
        var sourcePlan = Plan("План 1 этажа");
        sourcePlan.HideElements(new FilteredElementCollector(_document).OfClass(typeof(Grid)).ToElementIds()
            .Where(id => id != two.Id && id != b.Id).ToList());
        Place(Sheet("А-1", 0, 0), sourcePlan, 1, 0.5);
        var target = Place(Sheet("А-2", 5, 5), Plan("План 2 этажа"), 6, 5.5);
        var items = _service.CollectPlacedViews(_document);

        var result = _service.Align(_document, items[0], new[] { items[1] });

        // Crossing 2/Б (16, 26) is (−0.84, 0.76) from the source's anchor; the target shows 1/А as well, which
        // alone would put its centre at (6.06, 5.56).
        Assert.StartsWith("пересечению осей 2–Б", result.ReferenceName);
        AssertAt(6, 5.5, target.GetBoxCenter());
    }

    [Fact]
    public void Targets_without_crossing_axes_or_a_title_block_are_skipped_and_a_source_without_axes_stops()
    {
        var source = Plan("План 1 этажа");
        Place(Sheet("А-1", 0, 0), source, 1, 0.5);
        var noAxes = Plan("План 2 этажа");
        noAxes.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true);
        var missing = Place(Sheet("А-2", 5, 5), noAxes, 6, 5.5);
        var noTitleSheet = _document.Add(new ViewSheet { SheetNumber = "А-3", Name = "Без рамки" });
        var noTitle = Place(noTitleSheet, Plan("План 3 этажа"), 6, 5.5);
        var items = _service.CollectPlacedViews(_document);

        var result = _service.Align(_document, items[0], items.Skip(1));

        Assert.Equal((0, 2, 1), (result.AlignedCount, result.SkippedCount, result.MissingAxesCount));
        AssertAt(6, 5.5, missing.GetBoxCenter());
        AssertAt(6, 5.5, noTitle.GetBoxCenter());
        var error = Assert.Throws<InvalidOperationException>(() => _service.Align(_document, items[1], new[] { items[0] }));
        Assert.StartsWith("На эталонном виде не найдены две пересекающиеся оси.", error.Message);
    }

    [Fact]
    public void A_schedule_source_places_schedules_by_its_insertion_point_and_skips_views()
    {
        var sheet = Sheet("А-1", 0, 0);
        var otherSheet = Sheet("А-2", 5, 5);
        Place(otherSheet, Plan("План 1 этажа"), 6, 5.5);
        var schedule = _document.Add(new ViewSchedule { Name = "Спецификация дверей" });
        _document.Add(new ScheduleSheetInstance { ScheduleId = schedule.Id, OwnerViewId = sheet.Id, Point = new XYZ(0.5, 0.9, 0) });
        var target = _document.Add(new ScheduleSheetInstance { ScheduleId = schedule.Id, OwnerViewId = otherSheet.Id, Pinned = true });
        var items = _service.CollectPlacedViews(_document);

        var result = _service.Align(_document, items[0], items.Skip(1));

        Assert.Equal((1, 1), (result.AlignedCount, result.SkippedCount));
        AssertAt(5.5, 5.9, target.Point);
        Assert.True(target.Pinned);
    }
}
