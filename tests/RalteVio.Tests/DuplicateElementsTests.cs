/*
 * Builds walls, family instances, rebars and elements that should not be compared in one document
 * with a plan view, then checks the (original, duplicate) rows DuplicateElementService.Find
 * returns for that view. Wall and At give each element its category, type, location, box or
 * geometry. Find builds a new service on each call, so rows reflect the document as it stands. The
 * last test passes the rows to DuplicateElementsCommand's select, isolate and delete helpers and
 * checks they touch only the duplicate side of each row.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalteVio.Commands;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Дубликаты» below its window: what DuplicateElementService finds on the active view, and the window's
// three actions (select, isolate, delete), which act on the later copies only.
public sealed class DuplicateElementsTests
{
    private readonly Document _document = new Application("2025").NewProjectDocument("");
    private readonly ViewPlan _plan;
    private readonly WallType _wallType;

    public DuplicateElementsTests()
    {
        _plan = _document.Add(new ViewPlan { Name = "План 1 этажа" });
        _wallType = _document.Add(new WallType { Name = "Стена 200" });
    }

    private Wall Wall(double x0, double y0, double x1, double y1)
    {
        // Every wall gets the one type Стена 200, so two walls differ only in their location line.
        var wall = _document.Add(new Wall
        {
            Category = Category.GetCategory(_document, BuiltInCategory.OST_Walls),
            Location = new LocationCurve(Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)))
        });
        wall.ChangeTypeId(_wallType.Id);
        return wall;
    }

    /// <summary>An element standing at the origin, its geometry a box solid inside an instance, as a family's is.</summary>
    private T At<T>(T element, BuiltInCategory category, double height = 1) where T : Element
    {
        element.Category = Category.GetCategory(_document, category);
        element.Location = new LocationPoint(XYZ.Zero);
        element.BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(1, 1, height) };
        // The box's height shows only in this solid and the bounding box, which is all that tells
        // two Тумба instances apart.
        element.Geometry.Add(new GeometryInstance(new GeometryObject[] { new Solid(XYZ.Zero, new XYZ(1, 1, height)) }));
        return _document.Add(element);
    }

    private List<Model.DuplicateElementRow> Find() => new DuplicateElementService().Find(_document, _plan);

    [Fact]
    public void A_copy_shifted_by_a_millimetre_is_not_a_duplicate_and_copies_apart_by_rounding_noise_are()
    {
        Wall(0, 0, 10, 0);
        // 0.00328 ft × 304.8 ≈ 1.0 mm: a one-millimetre shift already keeps the two walls apart.
        Wall(0, 0.00328, 10, 0.00328);

        Assert.Empty(Find());

        // Noise either side of an axis: the ends of both copies order alike, and -0 reads as 0.
        var up = Wall(1e-9, 20, 0, 30);
        var upCopy = Wall(0, 20, 1e-9, 30);
        var along = Wall(20, -1e-9, 30, -1e-9);
        var alongCopy = Wall(20, 1e-9, 30, 1e-9);

        // Each pair names the earlier wall as original; ordering by its id fixes the expected
        // order.
        Assert.Equal(new[] { (up.Id, upCopy.Id), (along.Id, alongCopy.Id) }, Find().Select(r => (r.OriginalId, r.DuplicateId)).OrderBy(p => p.Item1.Value));
    }

    [Fact]
    public void Instances_of_one_type_in_one_place_are_duplicates_only_when_their_solids_match()
    {
        var family = _document.Add(new Family { Name = "Тумба" });
        var symbol = _document.Add(new FamilySymbol { Name = "600", Family = family });
        FamilyInstance Instance(double height)
        {
            var instance = At(new FamilyInstance { Symbol = symbol }, BuiltInCategory.OST_GenericModel, height);
            instance.ChangeTypeId(symbol.Id);
            return instance;
        }

        var first = Instance(1);
        // Same type and place as first, but a 2-high solid, so it is no one's duplicate.
        Instance(2);
        var copy = Instance(1);

        // Only first and the third instance, both 1 high, make a row, with the earlier one as
        // original.
        var row = Assert.Single(Find());
        Assert.Equal((first.Id, copy.Id), (row.OriginalId, row.DuplicateId));
        // FamilyAndType joins the family name and the type name with " · ".
        Assert.Equal("Тумба · 600", row.FamilyAndType);
    }

    [Fact]
    public void Rebars_in_one_host_are_duplicates_when_every_bar_matches_and_not_when_the_last_is_5_mm_off()
    {
        var host = Wall(0, 0, 10, 0);
        Rebar Rebar(double lastBarY)
        {
            // Three straight bars across the 10 ft host at y 0, 0.5 and lastBarY.
            var rebar = new Rebar { HostId = host.Id, BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(10, 1, 0.1) } };
            foreach (var y in new[] { 0.0, 0.5, lastBarY })
                rebar.Bars.Add(new Curve[] { Line.CreateBound(new XYZ(0, y, 0.05), new XYZ(10, y, 0.05)) });
            return _document.Add(rebar);
        }

        var first = Rebar(1);
        // Only the last bar moves, by 5 / 304.8 ft = 5 mm, and that is enough to break the match.
        Rebar(1 + 5 / 304.8);
        var copy = Rebar(1);

        var row = Assert.Single(Find());
        Assert.Equal((first.Id, copy.Id, "OST_Rebar"), (row.OriginalId, row.DuplicateId, row.Category));
    }

    [Fact]
    public void Rooms_annotations_and_nested_instances_are_not_compared()
    {
        var host = At(new FamilyInstance(), BuiltInCategory.OST_GenericModel);
        for (var i = 0; i < 2; i++)
        {
            At(new Room(), BuiltInCategory.OST_Rooms);
            At(new Element(), BuiltInCategory.OST_GenericAnnotation);
            // Nested: its SuperComponent is the instance above.
            At(new FamilyInstance { SuperComponent = host }, BuiltInCategory.OST_StructuralFoundation);
        }

        // Each kind has two copies in the same place, yet none is reported.
        Assert.Empty(Find());
    }

    [Fact]
    public void Select_isolate_and_delete_act_on_the_later_copies_only()
    {
        var first = Wall(0, 0, 10, 0);
        var other = Wall(0, 5, 10, 5);
        // Two later copies of first and one of other; all three must come back as duplicates.
        var copies = new[] { Wall(0, 0, 10, 0), Wall(0, 5, 10, 5), Wall(0, 0, 10, 0) }.Select(w => w.Id).ToList();
        var rows = Find();
        Assert.Equal(copies.Order(), rows.Select(r => r.DuplicateId).Order());
        // The first copy's row names the wall it stands on, the earlier one, as its original.
        var row = rows.Single(r => r.DuplicateId == copies[0]);
        Assert.Equal(first.Id, row.OriginalId);
        Assert.Equal("OST_Walls", row.Category);
        Assert.Equal("Стена 200", row.FamilyAndType);

        var uiDocument = new UIDocument(_document);
        // Returns 3, one per later copy, and selects exactly those.
        Assert.Equal(3, DuplicateElementsCommand.SelectLaterCopies(uiDocument, rows));
        Assert.Equal(copies.Order(), uiDocument.Selection.GetElementIds().Order());

        // Isolation is temporary on the plan and lists only the later copies.
        DuplicateElementsCommand.IsolateLaterCopies(_document, _plan, rows);
        Assert.Equal(copies.Order(), _plan.TemporaryIsolatedElementIds.Order());

        // Deletes the three copies; first and other remain, and nothing is a duplicate afterwards.
        Assert.Equal(3, DuplicateElementsCommand.DeleteLaterCopies(_document, rows));
        Assert.All(copies, id => Assert.Null(_document.GetElement(id)));
        Assert.NotNull(_document.GetElement(first.Id));
        Assert.NotNull(_document.GetElement(other.Id));
        Assert.Empty(Find());
    }
}
