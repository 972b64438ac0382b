using System.Text;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// «Размеры по ГОСТ»: for each level of the geometry source, a derived plan of the host level with the facade
/// dimension chains, the opening blocks, room extents and loggia depths, and the rooms' names and areas.
/// Views are found again by name on the next run and their annotations drawn anew.
/// </summary>
public partial class GostPlanDimensionService
{
    // GOST 21.501 puts three chains outside a plan: openings and piers (here the wall row, split at the transverse
    // walls), the distances between adjacent axes, the distance between the outermost axes. At the plan's 1:100
    // (ConfigureView) GOST 2.307's spacing on the sheet gives the offsets from the outer face: the first line 10 mm
    // from the outline, the next ones 8 mm apart (7–10 mm).
    private const double NsRowOffsetM = 1.0;
    private const double GridRowOffsetM = 1.8;
    private const double OverallRowOffsetM = 2.6;

    /// <summary>A wall axis this close to a grid line confirms the grid; also the least room side and height taken for real.</summary>
    private const double GridWallProximityM = 0.3;

    /// <summary>Transverse walls this close to a chain's end add no point (35 cm: the plaster and outer face); room extents stand this far off.</summary>
    private const double EndExclusionM = 0.35;

    /// <summary>Adjacent openings merge into one block no wider than this.</summary>
    private const double MaxBlockWidthM = 3.0;

    /// <summary>Openings, local dimensions and overall spans no longer than this are not dimensioned.</summary>
    private const double MinSegmentM = 0.1;

    /// <summary>Shorter walls are not collected.</summary>
    private const double MinExteriorWallLengthM = 0.3;

    /// <summary>Thinner transverse walls (partitions) don't split a facade's wall row; on the side facades only load-bearing walls do.</summary>
    private const double TransverseMinWidthM = 0.15;
    private const double TransverseMinWidthSideM = 0.2;

    /// <summary>
    /// A transverse wall must reach this close to the facade's outer face to count; the parts also take the same
    /// number as the cosine above which two directions count as parallel (about 25°).
    /// </summary>
    private const double TransverseReachM = 0.9;

    private const string ViewPrefix = "Размеры_ГОСТ_";

    /// <summary>The older English prefix, as the heat-loss views were once REPORT_HEATLOSS_; such views are renamed and reused.</summary>
    private const string LegacyViewPrefix = "REPORT_GOST_";

    /// <summary>The mark of the lines and notes the service draws.</summary>
    private const string Marker = "ZALLAVEL ГОСТ";

    /// <summary>Walls of these types are finish layers (insulation, facade cladding); the derived views hide them by the same words.</summary>
    private static readonly string[] FinishLayerTypeWords = { "утеплитель", "(фасад)" };

    /// <summary>
    /// Builds or updates the derived plans in the host document from the walls, windows, doors and rooms of the source
    /// (the host itself or a link, mapped by its transform) and the grids of both; returns the report shown to the user.
    /// </summary>
    public string CreateOrUpdateViews(Document hostDocument, Document sourceDocument, Transform sourceToHost, string sourceLabel)
    {
        sourceToHost ??= Transform.Identity;
        var summary = new StringBuilder();
        summary.AppendLine("Источник геометрии: " + sourceLabel);

        List<ExtWall> walls = CollectWalls(sourceDocument, sourceToHost);
        List<OpeningInfo> openings = CollectOpenings(sourceDocument, sourceToHost, walls);
        List<GridAxis> grids = CollectGrids(hostDocument, sourceDocument, sourceToHost);
        List<PlanLabel> labels = CollectRoomLabels(sourceDocument, sourceToHost);
        var viewIdsBefore = new FilteredElementCollector(hostDocument).OfClass(typeof(ViewPlan)).ToElementIds().ToHashSet();
        int created = 0, updated = 0;

        using (var transaction = new Transaction(hostDocument, "ZALLAVEL: размеры по ГОСТ"))
        {
            transaction.Start();
            var contourStyle = EnsureLineStyle(hostDocument, "BI_ГОСТ_контур", new Color(255, 0, 255), 1);
            var axisStyle = EnsureLineStyle(hostDocument, "BI_ГОСТ_оси", new Color(0, 0, 0), 1);
            var textType = new FilteredElementCollector(hostDocument).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();

            var levels = new FilteredElementCollector(sourceDocument).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation);
            foreach (Level level in levels)
            {
                var floor = PrepareFloor(level.Name, walls, openings, labels);
                if (floor == null)
                    continue;

                var view = GetOrCreatePlanView(hostDocument, sourceDocument, level.Name, RoomCollectorService.FloorIndex(level.Name), sourceToHost);
                if (view == null)
                {
                    summary.AppendLine($"Этаж «{level.Name}»: вид не создан — в модели нет уровня или типа вида плана этажа.");
                    continue;
                }
                if (viewIdsBefore.Contains(view.Id)) updated++; else created++;
                ClearPreviousAnnotations(hostDocument, view);

                var segments = BuildFloorChains(floor.ExteriorWalls, floor.Walls, floor.Openings, floor.Zones, grids, summary, level.Name);
                segments.AddRange(BuildLocalOpeningDimensions(floor.ExteriorWalls, floor.Openings));
                segments.AddRange(BuildRoomExtentDimensions(floor.Labels.Where(l => !IsLoggiaRoom(l)).ToList(), floor.Walls));
                segments.AddRange(BuildLoggiaDepthDimensions(floor.Labels, floor.Walls, floor.MinX, floor.MinY, floor.MaxX, floor.MaxY));
                foreach (var segment in segments)
                    DrawSegment(hostDocument, view, segment, contourStyle, axisStyle, textType);
                foreach (var label in floor.Labels)
                    DrawLabel(hostDocument, view, label, textType);
                summary.AppendLine($"  Вид «{view.Name}»: размеров {segments.Count}, помещений {floor.Labels.Count}.");
            }

            transaction.Commit();
        }

        summary.Append($"Видов создано: {created}, обновлено: {updated}.");
        return summary.ToString();
    }

    /// <summary>
    /// The measured envelope that «Теплопотери» reconciles its own with, for the source (the AR model) in its own frame,
    /// nothing drawn: per level the facade bays and opening blocks of the chains and each loggia's rear wall; then the
    /// calculation rooms behind the bays, the openings between rooms and loggias, the loggias' sides and the basement
    /// ПУИ; then one bay per room and side, no facade copy of a loggia side, two loggia sides a room at most.
    /// </summary>
    public List<GostEnvelopeElementDto> BuildEnvelope(Document sourceDocument, IReadOnlyCollection<ElementId> calculationRoomIds)
    {
        var sourceToHost = Transform.Identity;
        var envelope = new List<GostEnvelopeElementDto>();
        List<ExtWall> walls = CollectWalls(sourceDocument, sourceToHost);
        List<OpeningInfo> openings = CollectOpenings(sourceDocument, sourceToHost, walls);
        List<GridAxis> grids = CollectGrids(sourceDocument, sourceDocument, sourceToHost);
        List<PlanLabel> labels = CollectRoomLabels(sourceDocument, sourceToHost);
        foreach (Level level in new FilteredElementCollector(sourceDocument).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation))
        {
            var floor = PrepareFloor(level.Name, walls, openings, labels);
            if (floor == null)
                continue;
            BuildFloorChains(floor.ExteriorWalls, floor.Walls, floor.Openings, floor.Zones, grids, new StringBuilder(), level.Name, envelope);
            foreach (var loggia in floor.Labels.Where(IsLoggiaRoom))
                if (TryExpandRoomBoxToWallAxes(loggia, floor.Walls, out XYZ min, out XYZ max))
                    EmitLoggiaRearWall(sourceDocument, sourceToHost, loggia, floor.Walls, min, max, max.X - min.X >= max.Y - min.Y, envelope, calculationRoomIds);
        }

        AssignEnvelopeRooms(sourceDocument, envelope, calculationRoomIds);
        EmitLoggiaRearOpenings(sourceDocument, sourceToHost, walls, envelope, calculationRoomIds);
        EmitLoggiaAdjacentNs(sourceDocument, sourceToHost, walls, envelope, calculationRoomIds);
        EmitBasementRoomEnvelope(sourceDocument, sourceToHost, walls, envelope);
        DeduplicateFacadeBaysPerSide(envelope);
        RemoveFacadeCopiesOfLoggiaSides(envelope);
        LimitLoggiaSidesPerRoom(envelope);
        return envelope;
    }

    /// <summary>
    /// One level of the source: its walls, the outer ones, its rooms, its openings but those behind a protruding wall, the
    /// zones behind such a wall, a curtain wall or a loggia that bound the side chains, and the extent of its walls.
    /// </summary>
    private sealed record FloorSource(List<ExtWall> Walls, List<ExtWall> ExteriorWalls, List<PlanLabel> Labels, List<OpeningInfo> Openings,
        List<UnheatedZone> Zones, double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>The level's part of what was collected; null when the level has no outer wall.</summary>
    private static FloorSource? PrepareFloor(string levelName, List<ExtWall> walls, List<OpeningInfo> openings, List<PlanLabel> labels)
    {
        var levelWalls = walls.Where(w => w.LevelName == levelName).ToList();
        var exteriorWalls = levelWalls.Where(w => w.Outward != null).ToList();
        if (exteriorWalls.Count == 0)
            return null;

        var wallIds = levelWalls.Select(w => RevitElementId.Int(w.Id)).ToHashSet();
        var levelLabels = labels.Where(l => l.LevelName == levelName).ToList();
        var ends = levelWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0), w.Line.GetEndPoint(1) }).ToList();
        double minX = ends.Min(p => p.X), minY = ends.Min(p => p.Y), maxX = ends.Max(p => p.X), maxY = ends.Max(p => p.Y);
        var zones = new List<UnheatedZone>();
        var floorOpenings = FilterShadowedOpenings(openings.Where(o => wallIds.Contains(RevitElementId.Int(o.HostId))), exteriorWalls, zones);
        AddCurtainZones(exteriorWalls, levelWalls, zones);
        zones.AddRange(BuildLoggiaRoomZones(levelLabels, levelWalls, minX, minY, maxX, maxY));
        return new FloorSource(levelWalls, exteriorWalls, levelLabels, floorOpenings, zones, minX, minY, maxX, maxY);
    }

    private static bool IsLoggiaName(string? name) => (name ?? string.Empty).ToLowerInvariant().Contains("лодж");

    /// <summary>The walls of the source on their levels, in host coordinates; on each level the outer ones get their Outward.</summary>
    private static List<ExtWall> CollectWalls(Document sourceDocument, Transform sourceToHost)
    {
        var walls = new List<ExtWall>();
        foreach (Wall wall in new FilteredElementCollector(sourceDocument).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>())
        {
            if ((wall.Location as LocationCurve)?.Curve is not Line line || RevitUnitService.ToMeters(line.Length) < MinExteriorWallLengthM)
                continue;
            string typeName = wall.WallType?.Name ?? wall.Name ?? string.Empty;
            walls.Add(new ExtWall
            {
                Id = wall.Id,
                Line = (Line)line.CreateTransformed(sourceToHost),
                WidthFeet = wall.Width,
                TypeName = typeName,
                IsFinishLayer = FinishLayerTypeWords.Any(w => typeName.Contains(w, StringComparison.OrdinalIgnoreCase)),
                IsCurtain = wall.WallType?.Kind == WallKind.Curtain,
                LevelName = (sourceDocument.GetElement(wall.LevelId) as Level)?.Name
            });
        }

        foreach (var floor in walls.GroupBy(w => w.LevelName ?? string.Empty))
            MarkOuterWalls(floor.ToList());
        return walls;
    }

    /// <summary>
    /// A wall is outer when a ray square to it from its middle leaves the floor on one side without meeting another wall
    /// and meets one on the other side; the free side is its Outward. Finish layers, which clad walls from outside, stop
    /// no ray. A wall free on both sides (free-standing) or on neither (inner) is not outer.
    /// </summary>
    private static void MarkOuterWalls(List<ExtWall> floorWalls)
    {
        foreach (var wall in floorWalls)
        {
            var u = WallUnit(wall.Line);
            if (u == null) continue;
            var left = new XYZ(-u.Y, u.X, 0);
            var mid = wall.Line.Evaluate(0.5, true);
            bool leftFree = RayLeavesFloor(mid, left, wall, floorWalls);
            if (leftFree == RayLeavesFloor(mid, left.Negate(), wall, floorWalls)) continue;
            wall.IsExterior = true;
            wall.Outward = leftFree ? left : left.Negate();
        }
    }

    private static bool RayLeavesFloor(XYZ origin, XYZ direction, ExtWall self, IEnumerable<ExtWall> floorWalls)
    {
        foreach (var other in floorWalls)
        {
            if (ReferenceEquals(other, self) || other.IsFinishLayer) continue;
            XYZ a = other.Line.GetEndPoint(0), b = other.Line.GetEndPoint(1);
            double abX = b.X - a.X, abY = b.Y - a.Y, aoX = a.X - origin.X, aoY = a.Y - origin.Y;
            double cross = direction.X * abY - direction.Y * abX;
            if (Math.Abs(cross) < 1e-9) continue;
            // origin + t·direction = a + s·(b − a); the other wall reaches half its width past its ends.
            double t = (aoX * abY - aoY * abX) / cross;
            double s = (aoX * direction.Y - aoY * direction.X) / cross;
            double reach = other.WidthFeet / 2 / Math.Sqrt(abX * abX + abY * abY);
            if (t > self.WidthFeet / 2 && s >= -reach && s <= 1 + reach) return false;
        }

        return true;
    }

    /// <summary>Windows and doors of the source hosted by the collected walls, their centres in host coordinates.</summary>
    private static List<OpeningInfo> CollectOpenings(Document sourceDocument, Transform sourceToHost, IReadOnlyList<ExtWall> walls)
    {
        var wallsById = walls.GroupBy(w => RevitElementId.Int(w.Id)).ToDictionary(g => g.Key, g => g.First());
        var openings = new List<OpeningInfo>();
        foreach (BuiltInCategory category in new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors })
        {
            foreach (FamilyInstance instance in new FilteredElementCollector(sourceDocument).OfCategory(category)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                if (instance.Host is not Wall hostWall || !wallsById.TryGetValue(RevitElementId.Int(hostWall.Id), out var host))
                    continue;
                XYZ? center = InstanceCenter(instance, sourceToHost);
                double widthFt = ResolveNamedDimensionFeet(instance, "Ширина");
                if (widthFt <= 0) widthFt = ResolveOpeningWidthFeet(instance, sourceToHost, host);
                double heightFt = ResolveNamedDimensionFeet(instance, "Высота");
                if (heightFt <= 0) heightFt = ResolveOpeningHeightFeet(instance);
                if (center == null || widthFt <= 0)
                    continue;
                openings.Add(new OpeningInfo
                {
                    Id = instance.Id,
                    HostId = hostWall.Id,
                    Center = center,
                    WidthFeet = widthFt,
                    HeightFeet = heightFt,
                    Kind = category == BuiltInCategory.OST_Windows ? EnvelopeClassifier.WindowCode : EnvelopeClassifier.ExteriorDoorCode
                });
            }
        }

        return openings;
    }

    /// <summary>The straight grids of the host and, for a link, of the source mapped into the host (CollapseClose merges copies).</summary>
    private static List<GridAxis> CollectGrids(Document hostDocument, Document sourceDocument, Transform sourceToHost)
    {
        var grids = new List<GridAxis>();
        void Add(Document document, Transform transform)
        {
            foreach (Grid grid in new FilteredElementCollector(document).OfClass(typeof(Grid)).Cast<Grid>())
                if (grid.Curve is Line line)
                    grids.Add(new GridAxis { Name = grid.Name, Line = (Line)line.CreateTransformed(transform) });
        }

        Add(hostDocument, Transform.Identity);
        if (sourceDocument != hostDocument)
            Add(sourceDocument, sourceToHost);
        return grids;
    }

    /// <summary>The middle of the instance's box, else its insertion point, in host coordinates; null without either.</summary>
    private static XYZ? InstanceCenter(FamilyInstance? instance, Transform? sourceToHost)
    {
        BoundingBoxXYZ? box = instance?.get_BoundingBox(null);
        XYZ? point = box != null ? (box.Min + box.Max) / 2 : (instance?.Location as LocationPoint)?.Point;
        return point == null ? null : (sourceToHost ?? Transform.Identity).OfPoint(point);
    }

    /// <summary>The extent of the instance's box along its host wall, in host coordinates; 0 without a box.</summary>
    private static double ResolveOpeningWidthFeet(FamilyInstance? instance, Transform? sourceToHost, ExtWall? host)
    {
        BoundingBoxXYZ? box = instance?.get_BoundingBox(null);
        XYZ? u = host == null ? null : WallUnit(host.Line);
        if (box == null || u == null)
            return 0;
        var along = new[] { new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Max.Y, 0) }
            .Select(p => (sourceToHost ?? Transform.Identity).OfPoint(p))
            .Select(p => p.X * u.X + p.Y * u.Y)
            .ToList();
        return along.Max() - along.Min();
    }

    /// <summary>The height of the instance's box; 0 without a box.</summary>
    private static double ResolveOpeningHeightFeet(FamilyInstance? instance)
    {
        BoundingBoxXYZ? box = instance?.get_BoundingBox(null);
        return box == null ? 0 : box.Max.Z - box.Min.Z;
    }
}
