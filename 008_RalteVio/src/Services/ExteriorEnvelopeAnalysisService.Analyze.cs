using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// The envelope analysis of one model (the host or a link), in host coordinates. A wall whose type name holds the
/// exact word "утеплитель" and which is at least 50 mm thick is a base wall; the walls parallel to it within the
/// package tolerance are its package and exterior with it. Curtain walls along the rooms' exterior runs, then
/// windows, doors and curtain panels by their host or a base wall nearby, then openings between rooms and their
/// loggias are added; the rows are written to the elements' parameters, coloured on a 3D check view and saved as a
/// CSV report.
/// </summary>
public partial class ExteriorEnvelopeAnalysisService
{
    private const double Epsilon = 1E-06;
    private const string InsulationWord = "утеплитель";
    /// <summary>A base wall is at least this thick; thinner layers are finishes (plaster, cladding).</summary>
    private const double MinInsulationThicknessMm = 50;
    private const string CheckViewName = "BI_Наружные конструкции";

    /// <summary>The model whose levels give the storey heights: the analysed one.</summary>
    private Document _levelsDocument;

    public ExteriorEnvelopeAnalysisResult Analyze(ExteriorEnvelopeOptions options)
    {
        if (options?.SourceDocument == null)
            throw new ArgumentException("Не выбрана модель для анализа.", nameof(options));

        var result = new ExteriorEnvelopeAnalysisResult();
        _levelsDocument = options.SourceDocument;
        var sourceToHost = options.SourceToHost ?? Transform.Identity;
        var hostToSource = sourceToHost.Inverse;
        // Clamped to at least 1 mm, as in ClassifyHostedAndNearbyElements.
        var tolerance = RevitUnitService.FromMillimeters(Math.Max(1, options.WallPackageToleranceMm));

        var walls = CollectWallCandidates(options, sourceToHost, tolerance);
        var wallById = walls.ToDictionary(w => w.Wall.Id);
        var rooms = options.UseRooms ? CollectRooms(options) : new List<Room>();
        if (!walls.Any(IsValidBaseInsulationWall))
        {
            result.Diagnostics.Add(
                "Нет стен с точным словом \"утеплитель\" в типоразмере и толщиной >= 50 мм: наружный контур не определён.");
        }

        // Curtain walls found along the rooms join their room's package even when walls are not reported, so that
        // their panels and doors classify as exterior.
        var curtainRows = new List<ExteriorEnvelopeRow>();
        AddCurtainWallsAlongRooms(options, walls, wallById, rooms, sourceToHost, tolerance, curtainRows);
        if (options.IncludeWalls)
        {
            result.Rows.AddRange(curtainRows);
            foreach (var wall in walls.Where(w => curtainRows.All(r => r.ElementId != w.Wall.Id)))
                result.Rows.Add(ToWallRow(wall, rooms, hostToSource));
        }

        ClassifyHostedAndNearbyElements(options, walls, wallById, rooms, sourceToHost, hostToSource, result);
        AddLoggiaOpenings(options, walls, wallById, rooms, sourceToHost, tolerance, result);

        if (options.WriteParameters)
            WriteParameters(options, result);
        if (options.CreateCheckView)
            result.CheckViewId = CreateCheckView(options.SourceDocument, result);
        if (!string.IsNullOrWhiteSpace(options.ReportPath))
        {
            try
            {
                WriteReport(options.ReportPath, result);
                result.ReportPath = options.ReportPath;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result.Diagnostics.Add("Отчёт не записан: " + ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// The walls of the chosen levels (all levels when none is chosen) with their location lines and boxes in host
    /// coordinates; base walls get a package each, and every other wall of a level joins the base wall it runs
    /// along (parallel, within half the base wall's width plus the tolerance, overlapping enough).
    /// </summary>
    private List<ExteriorWallCandidate> CollectWallCandidates(ExteriorEnvelopeOptions options, Transform sourceToHost, double tolerance)
    {
        var levelIds = new HashSet<ElementId>(options.LevelIds);
        var walls = new List<ExteriorWallCandidate>();
        foreach (var wall in new FilteredElementCollector(options.SourceDocument).OfClass(typeof(Wall)).WhereElementIsNotElementType().Cast<Wall>())
        {
            var curve = (wall.Location as LocationCurve)?.Curve;
            if (curve == null || (levelIds.Count > 0 && !levelIds.Contains(wall.LevelId)))
                continue;

            var typeName = wall.WallType?.Name ?? SafeName(wall);
            var isCurtain = wall.WallType?.Kind == WallKind.Curtain;
            var widthMm = FeetToMm(wall.Width);
            walls.Add(new ExteriorWallCandidate
            {
                Wall = wall,
                HostCurve = curve.CreateTransformed(sourceToHost),
                HostBox = TransformBox(wall.get_BoundingBox(null), sourceToHost),
                LevelId = wall.LevelId,
                LevelName = ElementLevelName(wall),
                IsCurtainWall = isCurtain,
                IsBaseInsulationWall = !isCurtain && ContainsExactInsulationWord(typeName) && widthMm >= MinInsulationThicknessMm - Epsilon,
                WidthFeet = wall.Width,
                WidthMm = widthMm,
                WallTypeName = typeName
            });
        }

        var packageIndex = 0;
        foreach (var baseWall in walls.Where(IsValidBaseInsulationWall))
        {
            baseWall.BaseWall = baseWall;
            baseWall.PackageIndex = ++packageIndex;
            baseWall.Method = "Стена-утеплитель >= 50 мм";
            baseWall.Comment = $"Типоразмер содержит слово \"утеплитель\", толщина {baseWall.WidthMm:0} мм.";
        }

        foreach (var level in walls.GroupBy(w => w.LevelId))
        {
            var baseWalls = level.Where(IsValidBaseInsulationWall).ToList();
            foreach (var wall in level.Where(w => w.BaseWall == null))
            {
                var baseWall = FindBaseWallAlongBoundarySegment(wall.HostCurve, baseWalls, tolerance, wall.HostBox, tolerance, out _);
                if (baseWall == null)
                    continue;

                wall.BaseWall = baseWall;
                wall.PackageIndex = baseWall.PackageIndex;
                wall.IsExteriorByPackage = true;
                wall.Method = "Стеновой пакет вокруг утеплителя >= 50 мм";
                wall.Comment = $"Стена параллельна стене-утеплителю {RevitElementId.Int(baseWall.Wall.Id)} в пределах допуска стенового пакета.";
            }
        }

        return walls;
    }

    private static List<Room> CollectRooms(ExteriorEnvelopeOptions options)
    {
        var levelIds = new HashSet<ElementId>(options.LevelIds);
        return new FilteredElementCollector(options.SourceDocument)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(room => room.Area > 0 && (levelIds.Count == 0 || levelIds.Contains(room.LevelId)))
            .ToList();
    }

    /// <summary>
    /// For each room but a loggia: the curtain walls of its level along its boundary segments, with the base wall
    /// the segment runs along, else the room's own base wall. Curtain walls already in a package are left to their
    /// wall row; the ones found here join the package of their row's base wall.
    /// </summary>
    private void AddCurtainWallsAlongRooms(
        ExteriorEnvelopeOptions options,
        IReadOnlyList<ExteriorWallCandidate> walls,
        IReadOnlyDictionary<ElementId, ExteriorWallCandidate> wallById,
        IReadOnlyList<Room> rooms,
        Transform sourceToHost,
        double tolerance,
        List<ExteriorEnvelopeRow> rows)
    {
        var addedCurtainWallIds = walls
            .Where(w => w.IsCurtainWall && w.BaseWall != null)
            .Select(w => RevitElementId.Int(w.Wall.Id))
            .ToHashSet();
        var boundaryOptions = BoundaryOptions();
        foreach (var room in rooms.Where(r => !IsLoggiaRoom(r)))
        {
            var baseWalls = LevelBaseWalls(walls, room);
            var curtainWalls = walls.Where(w => w.IsCurtainWall && w.LevelId == room.LevelId).ToList();
            if (baseWalls.Count == 0 || curtainWalls.Count == 0)
                continue;

            var roomHostBox = TransformBox(room.get_BoundingBox(null), sourceToHost);
            var roomBaseWall = FindBaseWallForRoom(room, BoundaryLoops(room, boundaryOptions), baseWalls, sourceToHost, tolerance, roomHostBox, tolerance, out _);
            foreach (var boundary in CollectRoomBoundaryInfos(room, options.SourceDocument, wallById, sourceToHost, boundaryOptions))
            {
                var baseWall = FindBaseWallAlongBoundarySegment(boundary.HostCurve, baseWalls, tolerance, roomHostBox, tolerance, out _) ?? roomBaseWall;
                AddCurtainWallsAlongExteriorRoomSegment(rows, room, boundary.HostCurve, baseWall, curtainWalls, tolerance, roomHostBox, tolerance, addedCurtainWallIds);
            }
        }

        foreach (var row in rows)
        {
            var curtainWall = wallById[row.ElementId];
            curtainWall.BaseWall = wallById[row.BaseWallElementId];
            curtainWall.PackageIndex = curtainWall.BaseWall.PackageIndex;
        }
    }

    /// <summary>
    /// Windows and doors not reported yet that stand on the run a room shares with a loggia of its level; they take
    /// the package of the room's base wall.
    /// </summary>
    private void AddLoggiaOpenings(
        ExteriorEnvelopeOptions options,
        IReadOnlyList<ExteriorWallCandidate> walls,
        IReadOnlyDictionary<ElementId, ExteriorWallCandidate> wallById,
        IReadOnlyList<Room> rooms,
        Transform sourceToHost,
        double tolerance,
        ExteriorEnvelopeAnalysisResult result)
    {
        var loggias = rooms.Where(IsLoggiaRoom).ToList();
        var reported = result.Rows.Select(r => r.ElementId).ToHashSet();
        var openings = CollectLoggiaOpeningElements(options.SourceDocument, options).Where(e => !reported.Contains(e.Id)).ToList();
        if (loggias.Count == 0 || openings.Count == 0)
            return;

        var boundaryOptions = BoundaryOptions();
        var addedOpeningKeys = new HashSet<string>();
        foreach (var room in rooms.Where(r => !IsLoggiaRoom(r)))
        {
            var roomHostBox = TransformBox(room.get_BoundingBox(null), sourceToHost);
            var roomBoundaries = CollectRoomBoundaryInfos(room, options.SourceDocument, wallById, sourceToHost, boundaryOptions);
            ExteriorWallCandidate baseWall = null;
            foreach (var loggia in loggias.Where(l => l.LevelId == room.LevelId))
            {
                var loggiaBoundaries = CollectRoomBoundaryInfos(loggia, options.SourceDocument, wallById, sourceToHost, boundaryOptions);
                foreach (var roomBoundary in roomBoundaries)
                {
                    foreach (var loggiaBoundary in loggiaBoundaries)
                    {
                        if (!TryGetSharedRoomBoundary(roomBoundary.HostCurve, loggiaBoundary.HostCurve, tolerance, out _) ||
                            !HasLoggiaOpeningOnSharedBoundary(openings, roomBoundary, loggiaBoundary, sourceToHost, tolerance, roomHostBox, tolerance))
                        {
                            continue;
                        }

                        baseWall ??= FindBaseWallForRoom(room, BoundaryLoops(room, boundaryOptions), LevelBaseWalls(walls, room), sourceToHost, tolerance, roomHostBox, tolerance, out _);
                        AddLoggiaOpeningsForSharedBoundary(result.Rows, room, loggia, openings, roomBoundary, loggiaBoundary, baseWall, sourceToHost, tolerance, roomHostBox, tolerance, addedOpeningKeys);
                    }
                }
            }
        }
    }

    private static List<ExteriorWallCandidate> LevelBaseWalls(IReadOnlyList<ExteriorWallCandidate> walls, Room room) =>
        walls.Where(w => w.LevelId == room.LevelId && IsValidBaseInsulationWall(w)).ToList();

    private static SpatialElementBoundaryOptions BoundaryOptions() =>
        new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };

    private static IList<IList<BoundarySegment>> BoundaryLoops(Room room, SpatialElementBoundaryOptions boundaryOptions)
    {
        try
        {
            return room.GetBoundarySegments(boundaryOptions) ?? new List<IList<BoundarySegment>>();
        }
        catch
        {
            return new List<IList<BoundarySegment>>();
        }
    }

    /// <summary>
    /// A 3D view of the analysed model with the exterior rows' elements drawn green and the other rows' halftone.
    /// Elements of a link take no overrides in the host's views, so a link gets none.
    /// </summary>
    private static ElementId CreateCheckView(Document document, ExteriorEnvelopeAnalysisResult result)
    {
        if (document.IsLinked)
        {
            result.Diagnostics.Add("3D-вид проверки не создан: выбран связанный документ.");
            return ElementId.InvalidElementId;
        }

        var viewType = new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
        if (viewType == null)
        {
            result.Diagnostics.Add("3D-вид проверки не создан: в модели нет типа 3D-вида.");
            return ElementId.InvalidElementId;
        }

        var names = new FilteredElementCollector(document).OfClass(typeof(View3D)).Select(v => v.Name).ToHashSet();
        var name = CheckViewName;
        for (var i = 2; names.Contains(name); i++)
            name = $"{CheckViewName} ({i})";

        using var transaction = new Transaction(document, "BI: 3D-вид проверки наружных конструкций");
        transaction.Start();
        var view = View3D.CreateIsometric(document, viewType.Id);
        view.Name = name;
        var exterior = new OverrideGraphicSettings().SetProjectionLineColor(new Color(0, 160, 0)).SetProjectionLineWeight(6);
        var other = new OverrideGraphicSettings().SetHalftone(true);
        foreach (var row in result.Rows.Where(r => r.Element != null))
            view.SetElementOverrides(row.ElementId, row.IsExterior ? exterior : other);
        transaction.Commit();
        return view.Id;
    }

    /// <summary>
    /// The rows as a semicolon-separated file (UTF-8 with BOM, numbers in the user's format), grouped under a caption
    /// line per room, rooms by number and the rows with no room last; the diagnostics follow.
    /// </summary>
    private static void WriteReport(string path, ExteriorEnvelopeAnalysisResult result)
    {
        string Number(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);
        string Id(ElementId id) => id == null || id == ElementId.InvalidElementId ? string.Empty : RevitElementId.Long(id).ToString(CultureInfo.InvariantCulture);

        var lines = new List<string>
        {
            "Категория;Тип;Уровень;Наружная;Тип ограждения;Длина, м;Высота, м;Площадь, м²;Метод определения;Host;ID пакета;" +
            "ID базовой стены;Тип базовой стены;Толщина базовой стены, мм;ID;UniqueId;Статус;Комментарий"
        };
        var groups = result.Rows
            .GroupBy(r => RevitElementId.Long(r.RoomId))
            .OrderBy(g => g.Key < 0)
            .ThenBy(g => g.First().RoomNumber, NaturalStringComparer.Instance);
        foreach (var group in groups)
        {
            lines.Add(Csv(RoomGroupCaption(group.First())));
            lines.AddRange(group.Select(row => string.Join(";", new[]
            {
                row.Category, row.TypeName, row.LevelName, row.IsExterior ? "Да" : "Нет", row.EnvelopeType,
                Number(row.LengthM), Number(row.HeightM), Number(row.AreaM2), row.DetectionMethod, row.Host, row.PackageId,
                Id(row.BaseWallElementId), row.BaseWallTypeName, Number(row.BaseWallThicknessMm), Id(row.ElementId), row.UniqueId,
                row.Status, row.Comment
            }.Select(Csv))));
        }

        if (result.Diagnostics.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Диагностика");
            lines.AddRange(result.Diagnostics.Select(Csv));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, lines, new UTF8Encoding(true));
    }

    private static bool IsValidBaseInsulationWall(ExteriorWallCandidate wall) =>
        wall?.Wall != null && wall.HostCurve != null && wall.IsBaseInsulationWall;

    /// <summary>An insulation layer or a finish thinner than a base wall; only structural walls cut a loggia's run.</summary>
    private static bool IsFinishOrInsulationWall(ExteriorWallCandidate wall) =>
        wall?.Wall != null && (ContainsExactInsulationWord(wall.WallTypeName) || wall.WidthMm < MinInsulationThicknessMm);

    private static bool IsLoggiaRoom(Room room)
    {
        var type = RoomTypeNameService.GetRoomType(room);
        return type.IndexOf("лодж", StringComparison.OrdinalIgnoreCase) >= 0 ||
            type.IndexOf("балкон", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>A family instance of its own: one nested in another family (a window in a door) goes with its parent.</summary>
    private static bool IsAllowedOpeningElement(Element element, BuiltInCategory category) =>
        element is FamilyInstance instance && instance.SuperComponent == null;

    /// <summary>The element's centre (else its box's) falls beside the wall's length, within the tolerance of its ends.</summary>
    private static bool IsElementAlongLongSideOfWall(BoundingBoxXYZ box, XYZ hostCenter, Curve wallCurve, double tolerance)
    {
        var point = hostCenter ?? (box == null ? null : (box.Min + box.Max) * 0.5);
        if (point == null)
            return false;

        foreach (var line in LinkedGeometryIndex.ToLines(wallCurve))
        {
            var along = Flat(line.GetEndPoint(1) - line.GetEndPoint(0));
            var length = along.GetLength();
            if (length < Epsilon)
                continue;

            var projection = (point - line.GetEndPoint(0)).DotProduct(along / length);
            if (projection >= -tolerance && projection <= length + tolerance)
                return true;
        }

        return false;
    }

    /// <summary>Both boxes overlap in height, or lie no further apart than the tolerance; a missing box overlaps nothing.</summary>
    private static bool VerticalBoxesOverlap(BoundingBoxXYZ first, BoundingBoxXYZ second, double tolerance) =>
        first != null && second != null &&
        first.Min.Z <= second.Max.Z + tolerance && second.Min.Z <= first.Max.Z + tolerance;

    /// <summary>Both boxes overlap in plan once grown by the tolerance; a missing box is near nothing.</summary>
    private static bool BoxesNearOrIntersect2D(BoundingBoxXYZ first, BoundingBoxXYZ second, double tolerance) =>
        first != null && second != null &&
        first.Min.X - tolerance <= second.Max.X && second.Min.X - tolerance <= first.Max.X &&
        first.Min.Y - tolerance <= second.Max.Y && second.Min.Y - tolerance <= first.Max.Y;

    /// <summary>The distance in plan; none to a missing point.</summary>
    private static double Distance2D(XYZ first, XYZ second) =>
        first == null || second == null ? double.MaxValue : Flat(first - second).GetLength();

    private static double DistancePointToLine2D(XYZ point, XYZ origin, XYZ direction) =>
        LinkedWallIndex.DistancePointToLine2D(point, origin, direction);

    /// <summary>The distance in plan from the point to the nearest point of the curve; none for a missing point.</summary>
    private static double DistanceToCurve2D(XYZ point, Curve curve)
    {
        var best = double.MaxValue;
        if (point == null)
            return best;

        foreach (var line in LinkedGeometryIndex.ToLines(curve))
        {
            var start = line.GetEndPoint(0);
            var along = Flat(line.GetEndPoint(1) - start);
            var length = along.GetLength();
            var at = length < Epsilon ? 0 : Math.Max(0, Math.Min(length, (point - start).DotProduct(along / length)));
            best = Math.Min(best, Distance2D(point, length < Epsilon ? start : start + along / length * at));
        }

        return best;
    }

    /// <summary>
    /// How far the second curve's middle lies in plan from the first curve's line (its nearest piece): for parallel
    /// curves the gap between them, however far their ends run.
    /// </summary>
    private static double CurveParallelDistance2D(Curve first, Curve second)
    {
        var best = double.MaxValue;
        foreach (var firstLine in LinkedGeometryIndex.ToLines(first))
        {
            var direction = Flat(firstLine.GetEndPoint(1) - firstLine.GetEndPoint(0));
            if (direction.GetLength() < Epsilon)
                continue;

            foreach (var secondLine in LinkedGeometryIndex.ToLines(second))
                best = Math.Min(best, DistancePointToLine2D(GetCurveMidpoint(secondLine), firstLine.GetEndPoint(0), direction.Normalize()));
        }

        return best;
    }

    /// <summary>
    /// The length of the first curve, in feet, that the second covers when projected square onto it: for each piece
    /// of the first, the best-covering piece of the second.
    /// </summary>
    private static double CurveParallelSharedProjectionLength(Curve first, Curve second)
    {
        var total = 0.0;
        var secondLines = LinkedGeometryIndex.ToLines(second);
        foreach (var firstLine in LinkedGeometryIndex.ToLines(first))
        {
            var start = firstLine.GetEndPoint(0);
            var along = Flat(firstLine.GetEndPoint(1) - start);
            var length = along.GetLength();
            if (length < Epsilon)
                continue;

            var unit = along / length;
            var best = 0.0;
            foreach (var secondLine in secondLines)
            {
                var a = (secondLine.GetEndPoint(0) - start).DotProduct(unit);
                var b = (secondLine.GetEndPoint(1) - start).DotProduct(unit);
                best = Math.Max(best, Math.Min(length, Math.Max(a, b)) - Math.Max(0, Math.Min(a, b)));
            }

            total += best;
        }

        return total;
    }

    /// <summary>
    /// Where the two lines, taken endless, cross in plan: the distance of the crossing from each line's start along
    /// it, in feet (negative before the start). False for parallel lines.
    /// </summary>
    private static bool TryLineIntersectionProjection(Line first, Line second, out double firstProjection, out double secondProjection)
    {
        firstProjection = 0;
        secondProjection = 0;
        var r = Flat(first.GetEndPoint(1) - first.GetEndPoint(0)).Normalize();
        var s = Flat(second.GetEndPoint(1) - second.GetEndPoint(0)).Normalize();
        var cross = r.X * s.Y - r.Y * s.X;
        if (Math.Abs(cross) < Epsilon)
            return false;

        var offset = second.GetEndPoint(0) - first.GetEndPoint(0);
        firstProjection = (offset.X * s.Y - offset.Y * s.X) / cross;
        secondProjection = (offset.X * r.Y - offset.Y * r.X) / cross;
        return true;
    }

    private static IList<XYZ> Tessellate(Curve curve)
    {
        try
        {
            return curve?.Tessellate();
        }
        catch
        {
            return null;
        }
    }

    private static XYZ Flat(XYZ vector) => new XYZ(vector.X, vector.Y, 0);
}
