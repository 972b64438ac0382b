/*
 * Tests the heat-loss steps that come before the calculation's result: the rooms and levels
 * collected from a loaded linked document, and the exclusion, typical-floor, thermal-class and
 * settings stores built on them. The constructor builds a linked document of five levels, from B1
 * at −3 m to Кровля at 9.9 m, with rooms on four of them. It also builds a host document holding
 * two link instances, one of which has no link document. Each test collects rooms or levels
 * through the services, then checks the view models and what the stores save and load. The stores
 * write under HeatLossPlugin in the folder that XDG_CONFIG_HOME names, and the constructor empties
 * it so no test sees another's saved choices.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Commands;
using RalteVio.Model;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Tests;

// «Теплопотери» up to the settings, below the settings window: the rooms and levels of a loaded AR link as the
// window collects them, the exclusions, typical floors and thermal classes its dialogs keep (in the user's
// folders: the test run's XDG_CONFIG_HOME, a temporary folder), and the rooms the command calculates.
public sealed class HeatLossTests : IDisposable
{
    /// <summary>
    /// Holds the report that the first test writes; Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-heatloss-").FullName;
    private readonly Document _host = new Application("2025").NewProjectDocument("");
    private readonly Document _linked = new Application("2025").NewProjectDocument("");

    public HeatLossTests()
    {
        // The stores keep their files in HeatLossPlugin of the run's folder, which each test starts without.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", UserFolders.ConfigHome);
        var stores = Path.Combine(UserFolders.ConfigHome, "HeatLossPlugin");
        if (Directory.Exists(stores))
            Directory.Delete(stores, true);
        // Marks the document as a link's document, as the AR model is when loaded through the
        // host.
        _linked.IsLinked = true;
        // Levels are given in metres and stored in feet. B1 is 3 m below Этаж 1, and the other
        // levels are 3.3 m apart, which gives the storey heights the collector test checks.
        var basement = Level("B1", -3.0);
        var first = Level("Этаж 1", 0);
        var second = Level("Этаж 2", 3.3);
        var third = Level("Этаж 3", 6.6);
        Level("Кровля", 9.9);
        // Areas go in as m² and volumes as area × 2.5 m, so the 12.5 m² kitchen has 31.25 m³.
        Room(first, "101", "Жилая комната", 20);
        Room(first, "102", "Кухня", 12.5);
        Room(first, "103", "Кладовая", 3);
        Room(first, "ЛК1", "Лестничная клетка", 18);
        Room(second, "201", "Жилая комната", 20);
        Room(second, "202", "Кухня", 12.5);
        Room(second, "203", "Лоджия", 4);
        Room(third, "301", "Жилая комната", 20);
        Room(third, "302", "Кухня", 12.5);
        Room(basement, "001", "ПУИ", 5);
        // Not placed: no area, or no location.
        Room(third, "303", "Кухня", 0);
        // Has an area but no location, so, like 303 with zero area, the collector leaves it out of
        // the placed rooms.
        _linked.Add(new Room { Name = "Кухня", Number = "304", Area = 10 / 0.09290304, LevelId = third.Id });
        // The instance name carries a suffix after the file name; the report message shows only
        // "Дом_АР.rvt", as the first test asserts.
        _host.Add(new RevitLinkInstance { Name = "Дом_АР.rvt : 1 : позиция", LinkDocument = _linked });
        // Has no link document, so GetLoadedLinks returns only the other instance and
        // Assert.Single holds.
        _host.Add(new RevitLinkInstance { Name = "Выгружена.rvt" });
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Converts the elevation from metres to feet by 0.3048.
    /// </summary>
    private Level Level(string name, double elevationM) => _linked.Add(new Level { Name = name, Elevation = elevationM / 0.3048 });

    /// <summary>
    /// Every room sits at the origin; these tests need only level, name, number, area and volume.
    /// </summary>
    private void Room(Level level, string number, string name, double areaM2) => _linked.Add(new Room
    {
        Name = name, Number = number, LevelId = level.Id, Location = new LocationPoint(XYZ.Zero),
        Area = areaM2 / 0.09290304, Volume = areaM2 * 2.5 / 0.028316846592
    });

    private List<RoomInfo> Rooms() => new RoomCollectorService().CollectRooms(_linked);

    /// <summary>
    /// Keeps the collector's order of rooms, so the assertions check order as well as membership.
    /// </summary>
    private string[] Numbers(IEnumerable<ElementId> ids) =>
        Rooms().Where(r => ids.Contains(r.Id)).Select(r => r.Number).ToArray();

    [Fact]
    public void The_rooms_of_the_loaded_AR_link_are_calculated_with_the_exclusions_and_building_levels_set()
    {
        var link = Assert.Single(new LinkedModelService().GetLoadedLinks(_host));
        var document = link.GetLinkDocument();
        // Nothing saved yet: the typical exclusions (storerooms, loggias...) are ticked.
        var excluded = new RoomExclusionViewModel(new RoomCollectorService().CollectRooms(document), new RoomExclusionSettingsService().Load())
            .GetExcludedRoomIds();
        var settings = new CalculationSettingsDto
        {
            SelectedRevitLinkName = new LinkItem(link).DisplayName,
            ResidentialLevelNames = new TypicalFloorService().CollectLevels(document).Select(l => l.Name).Where(n => n.StartsWith("Этаж")).ToList(),
            ExcelOutputPath = Path.Combine(_dir, "Теплопотери.xlsx")
        };

        var message = HeatLossCommand.CalculateAndReport(document, settings, excluded, null, null);

        // Nine rooms stand on the Этаж levels; the default exclusions the view model ticks with
        // nothing saved leave seven of them.
        Assert.StartsWith("Связь АР: Дом_АР.rvt\nРассчитано помещений: 7\n", message);
        Assert.EndsWith("Отчёт Excel: " + settings.ExcelOutputPath, message);
    }

    [Fact]
    public void Placed_rooms_are_collected_by_floor_from_level_names_in_metric_units_and_take_the_default_rules()
    {
        var collector = new RoomCollectorService();

        var rooms = collector.CollectRooms(_linked);

        // The list leaves out the unplaced 303 and 304 and keeps the collector's order by level.
        Assert.Equal(new[] { "001", "ЛК1", "101", "102", "103", "201", "202", "203", "301", "302" }, rooms.Select(r => r.Number));
        var kitchen = rooms.Single(r => r.Number == "102");
        // The display level name is built from "Этаж 1", while the model's name is kept as
        // OriginalLevelName.
        Assert.Equal(("Кухня", "План 1 этажа", "Этаж 1", 12.5, 31.25), (kitchen.Name, kitchen.LevelName, kitchen.OriginalLevelName, kitchen.Area, kitchen.Volume));

        var dtos = collector.ToDtos(collector.GetPlacedRooms(_linked),
            new CalculationSettingsDto { KitchenInfiltrationCoefficient = 1.2, RoomTemperatures = { ["кухня"] = 21 } });

        // The basement below the first floor gets index −1.
        Assert.Equal(new[] { -1, 1, 1, 1, 1, 2, 2, 2, 3, 3 }, dtos.Select(d => d.FloorIndex));
        // The storey height is the rise to the next floor; the top floor's is the rise to the roof.
        Assert.Equal(new[] { 3.0, 3.3, 3.3, 3.3, 3.3, 3.3, 3.3, 3.3, 3.3, 3.3 }, dtos.Select(d => d.HeightM));
        // ПУИ and staircases 16 °C with no infiltration or gains; a kitchen takes its coefficient.
        Assert.Equal(
            new[] { (16.0, false, 1.0, false), (16.0, false, 1.0, false), (20.0, true, 1.0, true), (21.0, true, 1.2, true), (16.0, false, 1.0, false) },
            dtos.Take(5).Select(d => (d.TemperatureInside, d.UseInfiltration, d.InfiltrationCoefficient, d.UseInternalGains)));
    }

    [Fact]
    public void Rooms_are_excluded_by_type_by_type_on_a_level_and_one_by_one_and_the_choice_is_kept()
    {
        var rooms = Rooms();
        var model = new RoomExclusionViewModel(rooms, new RoomExclusionSettings
        {
            ExcludedRoomTypes = { "ПУИ" },
            ExcludedRoomTypeLevelPairs = { new RoomTypeLevelPair { RoomType = "Кухня", LevelName = "План 2 этажа" } },
            ExcludedRoomInstanceKeys = { RoomInfo.BuildInstanceKey("301", "Жилая комната", "План 3 этажа") }
        });

        // Each rule excludes one room: 001 by the type ПУИ, 202 by the kitchen type on План 2
        // этажа, and 301 by its instance key.
        Assert.Equal(new[] { "001", "202", "301" }, Numbers(model.GetExcludedRoomIds()));

        model.GroupingMode = RoomExclusionGroupingModes.RoomNameLevel;
        var group = model.Groups.Single(g => g.RoomType == "Жилая комната" && g.LevelName == "План 1 этажа");
        // Ticking the living-room row of the first floor adds 101. The row's building use is saved
        // in BuildingUseAssignments, which Resolve reads below.
        group.IsExcluded = true;
        group.BuildingUse = RoomBuildingUse.Rental;

        Assert.Equal(new[] { "001", "101", "202", "301" }, Numbers(model.GetExcludedRoomIds()));
        // A save and load round trip must give the same excluded rooms.
        new RoomExclusionSettingsService().Save(model.ToSettings());
        var saved = new RoomExclusionSettingsService().Load();
        Assert.Equal(new[] { "001", "101", "202", "301" }, Numbers(new RoomExclusionViewModel(rooms, saved).GetExcludedRoomIds()));
        // The building use set on the row is the one the calculation resolves for those rooms.
        Assert.Equal(RoomBuildingUse.Rental, RoomBuildingUse.Resolve("Жилая комната", "План 1 этажа",
            RoomInfo.BuildInstanceKey("101", "Жилая комната", "План 1 этажа"), saved.BuildingUseAssignments, null));

        // A row unticked in a finer mode frees its rooms of their name's tick; the name's other rooms stay excluded,
        // shown or hidden by the filter.
        var byName = new RoomExclusionViewModel(rooms, new RoomExclusionSettings
        {
            ExcludedRoomTypes = { "Кухня" },
            GroupingMode = RoomExclusionGroupingModes.RoomInstance
        });
        // The filter leaves only 202's row. Unticking it frees 202 alone, while 102 and 302 stay
        // excluded by the kitchen type.
        byName.FilterText = "202";
        byName.Groups.Single().IsExcluded = false;
        Assert.Equal(new[] { "102", "302" }, Numbers(byName.GetExcludedRoomIds()));

        // A selection saved with nothing ticked stays empty: the typical exclusions come only when nothing was saved.
        new RoomExclusionSettingsService().Save(new RoomExclusionViewModel(rooms, new RoomExclusionSettings()).ToSettings());
        // The saved settings with nothing ticked override the defaults, so no room is excluded.
        Assert.Empty(new RoomExclusionViewModel(rooms, new RoomExclusionSettingsService().Load()).GetExcludedRoomIds());
    }

    [Fact]
    public void Typical_floor_groups_are_refused_with_a_floor_in_two_groups_or_a_calculation_floor_outside_its_group()
    {
        // Groups are checked against the levels and the rooms on them.
        var model = new TypicalFloorsViewModel(new TypicalFloorService().CollectLevels(_linked), new TypicalFloorSettingsService().Load(), Rooms());
        model.AddGroup(new TypicalFloorGroup { LevelNames = { "Этаж 2", "Этаж 3" }, CalculationLevelName = "Этаж 2" });

        // With no name given, the name is built from the floors, and the multiplier is the count
        // of floors in the group, 2.
        Assert.Equal(("План 2-3 этажи", 2), (model.Groups[0].Name, model.Groups[0].Multiplier));
        // Этаж 3 has two placed rooms (301, 302) against three on Этаж 2 (201–203), which gives a
        // warning but not a critical one.
        Assert.Equal("Группа «План 2-3 этажи»: на этаже «Этаж 3» помещений 2, на расчётном — 3.", model.ValidateGroups(out var critical));
        Assert.False(critical);

        // Putting Этаж 3 in a second group and choosing a calculation floor outside the group each
        // make the check critical.
        model.AddGroup(new TypicalFloorGroup { Name = "Верх", LevelNames = { "Этаж 3", "Кровля" }, CalculationLevelName = "Этаж 1" });

        var lines = model.ValidateGroups(out critical).Split(Environment.NewLine);
        Assert.True(critical);
        Assert.Contains("Этаж «Этаж 3» входит в группы «План 2-3 этажи» и «Верх».", lines);
        Assert.Contains("Группа «Верх»: расчётный этаж «Этаж 1» не входит в группу.", lines);
        // Every level that belongs to any group is flagged, so only Этаж 1 stays unflagged.
        Assert.Equal(new[] { "Этаж 2", "Этаж 3", "Кровля" }, model.Levels.Where(l => l.IsInActiveGroup).Select(l => l.Name));

        // Group ids must survive the round trip along with names, calculation floors and level
        // lists.
        new TypicalFloorSettingsService().Save(model.ToSettings());
        var saved = new TypicalFloorSettingsService().Load();
        Assert.Equal(model.Groups.Select(g => (g.Id, g.Name, g.CalculationLevelName, string.Join(",", g.LevelNames))),
            saved.Groups.Select(g => (g.Id, g.Name, g.CalculationLevelName, string.Join(",", g.LevelNames))));
    }

    [Fact]
    public void Thermal_classes_come_from_room_names_and_a_class_set_by_hand_is_kept()
    {
        var rooms = new RoomCollectorService().GetPlacedRooms(_linked);
        var storeroom = rooms.Single(r => r.Number == "103").Id;
        var classifier = new ThermalZoneClassificationService();
        var store = new ThermalZoneSettingsService();

        var rows = classifier.CreateRows(rooms, new HashSet<ElementId> { storeroom }, store.Load());

        // The rows follow the rooms' order: the excluded storeroom 103 is Ignore, the staircase
        // ЛК1 is StaircaseAllFloors, and the loggia 203 is Cold.
        Assert.Equal(new[] { "Heated", "StaircaseAllFloors", "Heated", "Heated", "Ignore", "Heated", "Heated", "Cold" },
            rows.Take(8).Select(r => r.FinalClass));
        // A hand-set class on the ПУИ row, which the store must keep apart from the auto class.
        rows[0].FinalClass = "Cold";
        store.Save(classifier.ToSettings(rows));

        var again = classifier.CreateRows(rooms, new HashSet<ElementId> { storeroom }, store.Load());
        Assert.Equal(("ПУИ", "Heated", "Cold"), (again[0].Name, again[0].AutoClass, again[0].FinalClass));
        // Maps each room id to its final class, the hand-set one where there is one.
        Assert.Equal(new[] { "Cold", "Ignore" }, new[] { rooms[0].Id, storeroom }.Select(id => classifier.ToClassByRoomId(again)[id]));
    }

    [Fact]
    public void The_heat_loss_stores_keep_what_the_user_changed_cleaned()
    {
        var ui = new HeatLossUiSettingsService();
        // A floor count of 0 loads back as 6, and level names that differ only by case or spaces
        // collapse to one.
        ui.SaveFrom(new CalculationSettingsDto
        {
            OutdoorTemperature = -25, BuildingUseType = HeatLossScenario.RentalHousing, BuildingFloorsCount = 0,
            ResidentialLevelNames = { "Этаж 2", " этаж 2 " }, CommercialLevelNames = { "Этаж 1" },
            RoomTemperatures = { ["Кухня"] = 21 }, ConstructionKValues = { ["НС1"] = 0.3 }
        });
        var loaded = ui.Load();
        Assert.Equal((-25.0, HeatLossScenario.RentalHousing, 6, "Этаж 2", "Этаж 1"),
            (loaded.OutdoorTemperature, loaded.BuildingUseType, loaded.BuildingFloorsCount, string.Join(",", loaded.ResidentialLevelNames), string.Join(",", loaded.CommercialLevelNames)));
        // Both dictionaries are looked up through ToDictionary; the temperature saved as "Кухня"
        // is found under "кухня".
        Assert.Equal((21.0, 0.3), (HeatLossUiSettingsService.ToDictionary(loaded.RoomTemperatures)["кухня"], HeatLossUiSettingsService.ToDictionary(loaded.ConstructionKValues)["НС1"]));

        var walls = new ExteriorWallTypeSettingsService();
        // The case and space duplicate and the name marked as insulation are dropped, and a
        // tolerance of 0 loads back as 100 mm.
        walls.Save(new ExteriorWallTypeSettings { SelectedLinkName = "Дом_АР.rvt", SelectedWallTypeNames = { "НС 250 газобетон", " нс 250 газобетон", "Минвата 150 (утеплитель)" }, ToleranceMm = 0 });
        var wallSettings = walls.Load();
        Assert.Equal(("Дом_АР.rvt", "НС 250 газобетон", 100.0), (wallSettings.SelectedLinkName, string.Join(",", wallSettings.SelectedWallTypeNames), wallSettings.ToleranceMm));

        var types = new ElementTypeExclusionSettingsService();
        // Keywords are trimmed and de-duplicated without regard to case. Saving none brings back
        // DefaultKeywords.
        types.Save(new ElementTypeExclusionSettings { Keywords = { " (витраж) ", "(ВИТРАЖ)" } });
        Assert.Equal(new[] { "(витраж)" }, types.Load().Keywords);
        types.Save(new ElementTypeExclusionSettings());
        Assert.Equal(ElementTypeExclusionSettingsService.DefaultKeywords, types.Load().Keywords);
    }
}
