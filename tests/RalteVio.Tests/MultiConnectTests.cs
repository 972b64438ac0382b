using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using RalteVio.Commands;
using RalteVio.Services;

namespace RalteVio.Tests;

// «Мульти подключение» below its notice: the mains selected and the equipment picked, as the command hands them
// to MultiConnectService.Run, and the picking filter. Pumps stand at z = 1 ft, each with a piping connector
// half a foot out of it and an electrical one; the mains run along X.
public sealed class MultiConnectTests
{
    private const double Mm = 1 / 304.8;
    private readonly Document _doc = new Application("2025").NewProjectDocument("");
    private readonly Level _first;
    private readonly PipeType _steel;
    private readonly PipingSystemType _supply;
    private readonly FamilySymbol _pump;

    public MultiConnectTests()
    {
        _first = _doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        _steel = _doc.Add(new PipeType { Name = "Сталь" });
        _supply = _doc.Add(new PipingSystemType { Name = "Подача", SystemClassification = MEPSystemClassification.SupplyHydronic });
        var family = _doc.Add(new Family { Name = "Насос" });
        _pump = _doc.Add(new FamilySymbol { Name = "Н-1", Family = family });
    }

    /// <summary>A 50 mm supply main along X at y, from x = from to x = to (-5 to 25 ft unless given).</summary>
    private Pipe Main(double y, Level level, double from = -5, double to = 25)
    {
        var main = Pipe.Create(_doc, _supply.Id, _steel.Id, level.Id, new XYZ(from, y, 1), new XYZ(to, y, 1));
        main.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(50 * Mm);
        return main;
    }

    /// <summary>A pump at x whose 50 mm supply connector faces along y (+1 or -1).</summary>
    private FamilyInstance Pump(double x, double facing, Level? level)
    {
        var pump = _doc.Add(new FamilyInstance { Symbol = _pump, Name = _pump.Name, Location = new LocationPoint(new XYZ(x, 0, 1)), LevelId = level?.Id ?? ElementId.InvalidElementId });
        pump.MEPModel.AddConnector(new Connector(Domain.DomainPiping, new XYZ(0, 0.5 * facing, 0), new XYZ(0, facing, 0)) { Radius = 25 * Mm, PipeSystemType = PipeSystemType.SupplyHydronic });
        pump.MEPModel.AddConnector(new Connector(Domain.DomainElectrical, XYZ.Zero, XYZ.BasisZ));
        return pump;
    }

    private static Connector Outlet(FamilyInstance pump) => pump.MEPModel.ConnectorManager.Connectors.First();

    /// <summary>The elements met from the connector on, through each one's other connector, up to the main.</summary>
    private static List<Element> Chain(Connector from, Element main)
    {
        var chain = new List<Element>();
        for (var connector = from; connector.AllRefs.Size == 1;)
        {
            var joined = connector.AllRefs.Single();
            chain.Add(joined.Owner);
            if (joined.Owner == main)
                break;
            var manager = joined.Owner is MEPCurve curve ? curve.ConnectorManager : ((FamilyInstance)joined.Owner).MEPModel.ConnectorManager;
            connector = manager.Connectors.Single(c => c != joined);
        }
        return chain;
    }

    [Fact]
    public void Two_pumps_are_joined_to_the_main_beside_each_and_a_third_with_no_free_main_is_reported()
    {
        var north = Main(3, _first);
        var south = Main(-3, _first);
        var first = Pump(0, 1, _first);
        var second = Pump(10, -1, _first);
        var third = Pump(20, 1, _first);

        var result = MultiConnectService.Run(_doc, new List<MEPCurve> { north, south }, new List<FamilyInstance> { first, second, third });

        Assert.Equal(2, result.Connected);
        // A branch runs straight out of the outlet; the main's free end is trimmed to meet it in an elbow.
        var chain = Chain(Outlet(first), north);
        Assert.Equal(3, chain.Count);
        var branch = Assert.IsType<Pipe>(chain[0]);
        Assert.Equal("Отвод", chain[1].Name);
        Assert.Same(north, chain[2]);
        Assert.True(branch.ConnectorManager.Connectors.All(c => c.IsConnected));
        Assert.Equal(new[] { new XYZ(0, 0.5, 1), new XYZ(0, 3, 1) }.Select(p => p.ToString()),
            new[] { 0, 1 }.Select(i => ((LocationCurve)branch.Location).Curve.GetEndPoint(i).ToString()));
        Assert.Equal(new XYZ(0, 3, 1).ToString(), ((LocationCurve)north.Location).Curve.GetEndPoint(0).ToString());
        Assert.Equal(50 * Mm, branch.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsDouble(), 9);
        Assert.Same(south, Chain(Outlet(second), south).Last());

        Assert.False(Outlet(third).IsConnected);
        var failure = Assert.Single(result.Failures);
        Assert.Equal("Насос / Н-1 (id " + third.Id + "), коннектор 1: Нет отдельной ветки для этого коннектора", failure);
    }

    [Fact]
    public void A_branch_takes_the_equipments_level_else_the_level_its_main_names_when_the_main_has_none()
    {
        var second = _doc.Add(new Level { Name = "Этаж 2", Elevation = 10 });
        var third = _doc.Add(new Level { Name = "Этаж 3", Elevation = 20 });
        var north = Main(3, _first);
        // A main without a reference level whose reference level parameter still names the second floor.
        var south = Main(-3, second);
        south.ReferenceLevel = null;
        // A work-plane-based pump: no level of its own, its schedule level the third floor.
        var hosted = Pump(0, 1, null);
        hosted.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM, StorageType = StorageType.ElementId, Value = third.Id.ToString() });
        var free = Pump(10, -1, null);

        var result = MultiConnectService.Run(_doc, new List<MEPCurve> { north, south }, new List<FamilyInstance> { hosted, free });

        Assert.Equal(2, result.Connected);
        // Not the main's own level (the first floor), nor the level nearest the pump's height (the first floor too).
        Assert.Equal(third.Id, Chain(Outlet(hosted), north)[0].LevelId);
        Assert.Equal(second.Id, Chain(Outlet(free), south)[0].LevelId);
    }

    [Fact]
    public void A_failed_tee_with_a_collinear_pipe_beyond_the_mains_tip_leaves_both_as_they_were_and_the_tip_takes_an_elbow()
    {
        // The main's tip stands opposite the outlet; a free pipe on its axis ends 0.8 ft short of it. A tee at their
        // midpoint would take the branch in along the axis and fails, so the moved ends and the extra legs are undone.
        var main = Main(3, _first, 0);
        var beyond = Main(3, _first, -3, -0.8);
        var pump = Pump(0, 1, _first);

        var result = MultiConnectService.Run(_doc, new List<MEPCurve> { main }, new List<FamilyInstance> { pump });

        Assert.Equal(1, result.Connected);
        Assert.Empty(result.Failures);
        var chain = Chain(Outlet(pump), main);
        Assert.Equal(3, chain.Count);
        Assert.Equal("Отвод", chain[1].Name);
        Assert.Equal(new XYZ(0, 3, 1).ToString(), ((LocationCurve)main.Location).Curve.GetEndPoint(0).ToString());
        Assert.Equal(new XYZ(-0.8, 3, 1).ToString(), ((LocationCurve)beyond.Location).Curve.GetEndPoint(1).ToString());
        Assert.All(beyond.ConnectorManager.Connectors, c => Assert.False(c.IsConnected));
        Assert.Equal(3, new FilteredElementCollector(_doc).OfClass(typeof(Pipe)).Count());
    }

    [Fact]
    public void Only_family_instances_with_a_physical_connector_can_be_picked()
    {
        var pump = Pump(0, 1, _first);
        var chair = _doc.Add(new FamilyInstance { Name = "Стул", Location = new LocationPoint(XYZ.Zero) });
        var panel = _doc.Add(new FamilyInstance { Name = "Щит", Location = new LocationPoint(XYZ.Zero) });
        panel.MEPModel.AddConnector(new Connector(Domain.DomainElectrical, XYZ.Zero, XYZ.BasisZ) { ConnectorType = ConnectorType.Logical });
        var main = Main(3, _first);
        var selection = new UIDocument(_doc).Selection;
        selection.Picks.Enqueue(new Element[] { pump, chair, panel, main }.Select(e => new Reference(e)).ToList());

        var picked = selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, new MultiConnectCommand.EquipmentSelectionFilter(), "");

        Assert.Equal(pump.Id, Assert.Single(picked).ElementId);
    }
}
