/*
 * Matches rooms and opening elements (windows, doors, curtain panels) to "base" walls that carry
 * insulation, builds report rows for walls and openings, and can write the classification back to
 * the source document. Geometry is compared in host coordinates: room boundaries and element boxes
 * are moved there with `sourceToHost`, and points go back through `hostToSource` only for room
 * containment tests. A room first looks for a base wall whose curve runs parallel to one of its
 * boundary segments and overlaps it enough. Failing that, it takes the base wall nearest to the
 * centre of its bounding box. An opening is matched through its host wall's base wall first, then
 * through the nearest suitable wall, and is otherwise marked for manual checking.
 * `WriteParameters` runs last and writes every row inside one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public partial class ExteriorEnvelopeAnalysisService
{
    /// <summary>
    /// Checks that a curtain wall runs along a room boundary. Unlike `IsBoundaryAlongBaseWall`, it
    /// skips the parallel test and limits distance to `tolerance` alone, with no half-width
    /// allowance. The required overlap is the larger of 0.2 m and 20% of the shorter curve. For
    /// example, a 5 m shorter curve needs 1 m of shared projection, while a 0.5 m curve is held to
    /// the 0.2 m floor.
    /// </summary>
    private static bool IsCurtainWallAlongRoomBoundary(
        Curve hostBoundaryCurve,
        ExteriorWallCandidate curtain,
        double tolerance,
        out double overlap)
    {
        // Zeroed first so that every early `false` return reports no overlap.
        overlap = 0;
        if (hostBoundaryCurve == null ||
            curtain?.HostCurve == null)
        {
            return false;
        }

        var planarDistance = CurveParallelDistance2D(
            hostBoundaryCurve,
            curtain.HostCurve);
        if (planarDistance > tolerance)
        {
            return false;
        }

        overlap = CurveParallelSharedProjectionLength(
            hostBoundaryCurve,
            curtain.HostCurve);
        var minOverlap = Math.Max(
            RevitUnitService.FromMeters(0.2),
            Math.Min(hostBoundaryCurve.Length, curtain.HostCurve.Length) * 0.2);
        return overlap >= minOverlap;
    }

    /// <summary>
    /// Two-stage search. `reason` is assigned before each stage, so the out value names the stage
    /// tried last, and the boundary stage's text is kept only when that stage yields a valid wall.
    /// </summary>
    private ExteriorWallCandidate FindBaseWallForRoom(
        Room room,
        IList<IList<BoundarySegment>> loops,
        IReadOnlyList<ExteriorWallCandidate> baseWalls,
        Transform sourceToHost,
        double tolerance,
        BoundingBoxXYZ roomHostBox,
        double verticalTolerance,
        out string reason)
    {
        reason = "продольное совпадение с RoomBoundary";
        var byBoundary = FindBaseWallAlongRoomBoundary(
            loops,
            baseWalls,
            sourceToHost,
            tolerance,
            roomHostBox,
            verticalTolerance);
        // A null or invalid boundary match falls through to the looser box-based search.
        if (IsValidBaseInsulationWall(byBoundary))
        {
            return byBoundary;
        }

        reason = "стена-утеплитель найдена в расширенной зоне помещения";
        return FindBaseWallNearRoomBox(
            room,
            baseWalls,
            sourceToHost,
            tolerance,
            roomHostBox,
            verticalTolerance);
    }

    /// <summary>
    /// Single-segment version of the boundary search. It returns the valid base wall with the
    /// largest overlap. Because `bestOverlap` starts at 0 and the comparison is `&lt;=`, a wall
    /// needs a positive overlap to count, and on a tie the earlier wall in the list is kept.
    /// </summary>
    private ExteriorWallCandidate FindBaseWallAlongBoundarySegment(
        Curve hostBoundaryCurve,
        IReadOnlyList<ExteriorWallCandidate> baseWalls,
        double tolerance,
        BoundingBoxXYZ roomHostBox,
        double verticalTolerance,
        out double bestOverlap)
    {
        bestOverlap = 0;
        ExteriorWallCandidate best = null;
        if (hostBoundaryCurve == null ||
            baseWalls == null)
        {
            return null;
        }

        foreach (var baseWall in baseWalls)
        {
            // Each condition rejects a wall: an invalid base wall, no plan curve, no vertical
            // overlap with the room's box, or no parallel overlap with the segment. The last
            // condition keeps only strict improvements.
            if (!IsValidBaseInsulationWall(baseWall) ||
                baseWall.HostCurve == null ||
                !VerticalBoxesOverlap(
                    roomHostBox,
                    baseWall.HostBox,
                    verticalTolerance) ||
                !IsBoundaryAlongBaseWall(
                    hostBoundaryCurve,
                    baseWall,
                    tolerance,
                    out var overlap) ||
                overlap <= bestOverlap)
            {
                continue;
            }

            bestOverlap = overlap;
            best = baseWall;
        }

        return best;
    }

    /// <summary>
    /// Scans every segment of every loop against every base wall and keeps one overall best by
    /// overlap length, not a best per segment. A null loop counts as empty, and segments without a
    /// curve are skipped.
    /// </summary>
    private ExteriorWallCandidate FindBaseWallAlongRoomBoundary(
        IList<IList<BoundarySegment>> loops,
        IReadOnlyList<ExteriorWallCandidate> baseWalls,
        Transform sourceToHost,
        double tolerance,
        BoundingBoxXYZ roomHostBox,
        double verticalTolerance)
    {
        ExteriorWallCandidate best = null;
        var bestOverlap = 0.0;

        foreach (var loop in loops)
        {
            foreach (var segment in loop ?? [])
            {
                var segmentCurve = segment.GetCurve();
                if (segmentCurve == null)
                {
                    continue;
                }

                // Boundary curves are in the room document's coordinates, while `HostCurve` is
                // already in host coordinates. Both must share one frame before distances mean
                // anything.
                var hostBoundaryCurve =
                    segmentCurve.CreateTransformed(sourceToHost);
                foreach (var baseWall in baseWalls)
                {
                    if (!IsValidBaseInsulationWall(baseWall) ||
                        baseWall.HostCurve == null ||
                        !VerticalBoxesOverlap(
                            roomHostBox,
                            baseWall.HostBox,
                            verticalTolerance) ||
                        !IsBoundaryAlongBaseWall(
                            hostBoundaryCurve,
                            baseWall,
                            tolerance,
                            out var overlap) ||
                        overlap <= bestOverlap)
                    {
                        continue;
                    }

                    bestOverlap = overlap;
                    best = baseWall;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Fallback search. It uses the supplied host box, or else the room's own bounding box moved
    /// into host coordinates. Among valid base walls whose boxes overlap it vertically and touch or
    /// come near it in plan, it picks the one whose curve lies closest to the box centre. It
    /// returns null when no box is available or nothing qualifies.
    /// </summary>
    private ExteriorWallCandidate FindBaseWallNearRoomBox(
        Room room,
        IReadOnlyList<ExteriorWallCandidate> baseWalls,
        Transform sourceToHost,
        double tolerance,
        BoundingBoxXYZ roomHostBox,
        double verticalTolerance)
    {
        var hostBox = roomHostBox ?? TransformBox(
            room?.get_BoundingBox(null),
            sourceToHost);
        if (hostBox == null)
        {
            return null;
        }

        ExteriorWallCandidate best = null;
        var bestDistance = double.MaxValue;
        // The midpoint of the box corners. Only its plan position matters to `DistanceToCurve2D`.
        var roomCenter = (hostBox.Min + hostBox.Max) * 0.5;
        foreach (var candidate in baseWalls)
        {
            if (!IsValidBaseInsulationWall(candidate) ||
                candidate.HostCurve == null ||
                !VerticalBoxesOverlap(
                    hostBox,
                    candidate.HostBox,
                    verticalTolerance) ||
                !BoxesNearOrIntersect2D(
                    hostBox,
                    candidate.HostBox,
                    tolerance))
            {
                continue;
            }

            var distance = DistanceToCurve2D(roomCenter, candidate.HostCurve);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// A boundary counts as lying along a base wall when the curves are roughly parallel, sit close
    /// in plan, and share enough projected length. The allowed distance is half the wall width plus
    /// tolerance. For example, a width of 0.8 ft with a tolerance of 0.05 ft allows 0.45 ft. The
    /// overlap rule matches the curtain-wall check.
    /// </summary>
    private static bool IsBoundaryAlongBaseWall(
        Curve boundaryCurve,
        ExteriorWallCandidate baseWall,
        double tolerance,
        out double overlap)
    {
        overlap = 0;
        if (boundaryCurve == null ||
            baseWall?.HostCurve == null)
        {
            return false;
        }

        if (!AreCurvesParallel2D(boundaryCurve, baseWall.HostCurve))
        {
            return false;
        }

        var planarDistance = CurveParallelDistance2D(
            boundaryCurve,
            baseWall.HostCurve);
        var maxDistance = baseWall.WidthFeet * 0.5 + tolerance;
        if (planarDistance > maxDistance)
        {
            return false;
        }

        overlap = CurveParallelSharedProjectionLength(
            boundaryCurve,
            baseWall.HostCurve);
        var minOverlap = Math.Max(
            RevitUnitService.FromMeters(0.2),
            Math.Min(boundaryCurve.Length, baseWall.HostCurve.Length) * 0.2);
        return overlap >= minOverlap;
    }

    /// <summary>
    /// Splits both curves into line pieces. It returns true as soon as any pair of pieces has unit
    /// directions with an absolute dot product of at least 0.94, which is within about 20° in
    /// either direction. The dot product uses the full direction vectors. Pieces shorter than
    /// `Epsilon` are ignored, so if no usable pair exists the result is false.
    /// </summary>
    private static bool AreCurvesParallel2D(Curve first, Curve second)
    {
        if (first == null || second == null)
        {
            return false;
        }

        foreach (var firstLine in LinkedGeometryIndex.ToLines(first))
        {
            var firstDirection = firstLine.GetEndPoint(1) -
                firstLine.GetEndPoint(0);
            if (firstDirection.GetLength() < Epsilon)
            {
                continue;
            }

            var firstUnit = firstDirection.Normalize();
            foreach (var secondLine in LinkedGeometryIndex.ToLines(second))
            {
                var secondDirection = secondLine.GetEndPoint(1) -
                    secondLine.GetEndPoint(0);
                if (secondDirection.GetLength() < Epsilon)
                {
                    continue;
                }

                var secondUnit = secondDirection.Normalize();
                if (Math.Abs(firstUnit.DotProduct(secondUnit)) >= 0.94)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Gathers instances of each enabled category from the source document and classifies them one
    /// by one. Only rows judged exterior are added to the result. A failure on one element becomes
    /// a diagnostic line, and the loop continues.
    /// </summary>
    private void ClassifyHostedAndNearbyElements(
        ExteriorEnvelopeOptions options,
        IReadOnlyList<ExteriorWallCandidate> walls,
        IReadOnlyDictionary<ElementId, ExteriorWallCandidate> wallById,
        IReadOnlyList<Room> rooms,
        Transform sourceToHost,
        Transform hostToSource,
        ExteriorEnvelopeAnalysisResult result)
    {
        var categories = new List<BuiltInCategory>();
        if (options.IncludeWindows)
            categories.Add(BuiltInCategory.OST_Windows);
        if (options.IncludeDoors)
            categories.Add(BuiltInCategory.OST_Doors);
        if (options.IncludeCurtainPanels)
            categories.Add(BuiltInCategory.OST_CurtainWallPanels);

        // The millimetre tolerance is floored at 1 mm, so 0 or a negative setting becomes 1 mm. A
        // setting of 30 becomes 0.03 m before conversion to internal units.
        var tolerance = RevitUnitService.FromMeters(
            Math.Max(1, options.WallPackageToleranceMm) / 1000.0);

        foreach (var category in categories)
        {
            var elements = new FilteredElementCollector(options.SourceDocument)
                .OfCategory(category)
                .WhereElementIsNotElementType();

            foreach (var element in elements)
            {
                try
                {
                    if (!IsAllowedOpeningElement(element, category))
                        continue;

                    var row = ClassifyElement(
                        element,
                        category,
                        walls,
                        wallById,
                        rooms,
                        sourceToHost,
                        hostToSource,
                        tolerance);
                    if (row.IsExterior)
                        result.Rows.Add(row);
                }
                catch (Exception ex)
                {
                    result.Diagnostics.Add(
                        $"{category} {RevitElementId.Int(element.Id)}: ошибка классификации: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Produces one row per element in three possible ways: through the host wall's base wall,
    /// through the nearest associated wall, or as non-exterior with manual checking. `Status` is
    /// "Определено" in all three cases.
    /// </summary>
    private ExteriorEnvelopeRow ClassifyElement(
        Element element,
        BuiltInCategory category,
        IReadOnlyList<ExteriorWallCandidate> walls,
        IReadOnlyDictionary<ElementId, ExteriorWallCandidate> wallById,
        IReadOnlyList<Room> rooms,
        Transform sourceToHost,
        Transform hostToSource,
        double tolerance)
    {
        var hostCenter = GetElementCenter(element, sourceToHost);
        var row = BaseRow(
            element,
            hostCenter,
            rooms,
            hostToSource);
        row.EnvelopeType = TypeForCategory(element, category);

        var host = element is FamilyInstance familyInstance
            ? familyInstance.Host
            : null;
        if (host != null)
        {
            row.Host = $"{host.Category?.Name} {RevitElementId.Int(host.Id)}";
        }

        // This path needs all three: the host is a wall, that wall is among the analysed
        // candidates, and its linked base wall passes validation.
        if (host is Wall hostWall &&
            wallById.TryGetValue(hostWall.Id, out var directWall) &&
            directWall.BaseWall is { } directBaseWall &&
            IsValidBaseInsulationWall(directBaseWall))
        {
            // The row is new and has no package yet, so `ApplyBaseWall` fills `PackageId` from the
            // base wall.
            ApplyBaseWall(row, directBaseWall);
            row.IsExterior = true;
            row.Status = "Определено";
            row.DetectionMethod = directWall.IsCurtainWall ||
                category == BuiltInCategory.OST_CurtainWallPanels
                ? "Витраж наружного контура по утеплителю >= 50 мм"
                : "Host стены, связанной с утеплителем >= 50 мм";
            row.Comment =
                "Host элемента принадлежит базовой стене с утеплителем >= 50 мм или стеновому пакету вокруг неё.";
            if (directWall.IsCurtainWall &&
                category == BuiltInCategory.OST_Doors)
            {
                row.EnvelopeType = "Витражная дверь";
            }
            return row;
        }

        // Reached when there is no host, the host is not a wall, or the host wall has no valid
        // base wall.
        var nearbyWall = FindNearestAssociatedWall(
            element,
            hostCenter,
            walls,
            sourceToHost,
            tolerance);
        if (nearbyWall?.BaseWall != null &&
            IsValidBaseInsulationWall(nearbyWall.BaseWall))
        {
            ApplyBaseWall(row, nearbyWall.BaseWall);
            row.IsExterior = true;
            row.Status = "Определено";
            // Set after `ApplyBaseWall`, so the nearby wall's package replaces whatever the base
            // wall supplied.
            row.PackageId = nearbyWall.PackageId;
            row.DetectionMethod = nearbyWall.IsCurtainWall ||
                category == BuiltInCategory.OST_CurtainWallPanels
                ? "Витраж наружного контура по утеплителю >= 50 мм"
                : "Соприкосновение с утеплителем >= 50 мм";
            row.Comment =
                "Элемент геометрически соприкасается, пересекается или находится в пределах допуска от базовой стены с утеплителем >= 50 мм.";
            return row;
        }

        row.IsExterior = false;
        row.Status = "Определено";
        row.DetectionMethod = "Ручная проверка";
        row.Comment = host is null
            ? "Нет host и нет контакта с базовой стеной, содержащей слово \"утеплитель\" и толщиной >= 50 мм."
            : "Host/контакт не связан с базовой стеной, содержащей слово \"утеплитель\" и толщиной >= 50 мм.";
        return row;
    }

    /// <summary>
    /// Keeps walls that have a base wall and overlap the element vertically within 1 m. Each must
    /// have its curve within half its width plus tolerance of the element centre in plan, and the
    /// element must sit along the wall's long side. It returns the closest such wall or null.
    /// Validation of that wall's base wall is left to the caller and applies only to this nearest
    /// result.
    /// </summary>
    private ExteriorWallCandidate FindNearestAssociatedWall(
        Element element,
        XYZ hostCenter,
        IReadOnlyList<ExteriorWallCandidate> walls,
        Transform sourceToHost,
        double tolerance)
    {
        var box = TransformBox(element?.get_BoundingBox(null), sourceToHost);
        return walls
            .Where(w => w.BaseWall != null)
            .Where(w => VerticalBoxesOverlap(
                w.HostBox,
                box,
                RevitUnitService.FromMeters(1.0)))
            .Select(w => new
            {
                Wall = w,
                Distance = hostCenter == null
                    ? double.MaxValue
                    : DistanceToCurve2D(hostCenter, w.HostCurve),
                Max = Math.Max(tolerance, w.WidthFeet * 0.5 + tolerance)
            })
            .Where(x => x.Distance <= x.Max)
            .Where(x => IsElementAlongLongSideOfWall(
                box,
                hostCenter,
                x.Wall.HostCurve,
                tolerance))
            .OrderBy(x => x.Distance)
            .Select(x => x.Wall)
            .FirstOrDefault();
    }

    /// <summary>
    /// A wall is exterior exactly when it has a base wall. A curtain wall is labelled as such
    /// whether or not it is exterior. Length and height come from the host curve and host box and
    /// replace the element-box values set by `BaseRow`. The level is taken from the candidate even
    /// when that is empty.
    /// </summary>
    private ExteriorEnvelopeRow ToWallRow(
        ExteriorWallCandidate wall,
        IReadOnlyList<Room> rooms,
        Transform hostToSource)
    {
        var isBase = wall.BaseWall != null;
        var row = BaseRow(
            wall.Wall,
            GetCurveMidpoint(wall.HostCurve),
            rooms,
            hostToSource);
        row.LevelName = wall.LevelName;
        row.IsExterior = isBase;
        row.EnvelopeType = wall.IsCurtainWall
            ? "Витраж"
            : isBase ? "НС" : "Внутренняя";
        row.DetectionMethod = wall.Method ?? "Ручная проверка";
        row.PackageId = wall.PackageId;
        row.Comment = isBase
            ? wall.Comment
            : "Стена не является базовой: нет точного слова \"утеплитель\" в типоразмере или WallType.Width <= 50 мм, и нет связи с такой базовой стеной.";
        row.Status = "Определено";
        row.LengthM = RevitUnitService.ToMeters(wall.HostCurve?.Length ?? 0);
        row.HeightM = BoxHeightM(wall.HostBox);
        row.AreaM2 = ReadAreaM2(wall.Wall, wall.HostBox);
        if (wall.BaseWall != null)
        {
            ApplyBaseWall(row, wall.BaseWall);
        }

        return row;
    }

    /// <summary>
    /// Fills identity, type, level and box-based sizes from the element's own bounding box. Axis
    /// ends come from a curve location when the element has one. The room is found by `FindRoom`
    /// from the host-coordinate centre, and that room's level is used only when the element gave no
    /// level name.
    /// </summary>
    private ExteriorEnvelopeRow BaseRow(
        Element element,
        XYZ hostCenter,
        IReadOnlyList<Room> rooms,
        Transform hostToSource)
    {
        var box = element?.get_BoundingBox(null);
        var row = new ExteriorEnvelopeRow
        {
            Element = element,
            ElementId = element?.Id ?? ElementId.InvalidElementId,
            UniqueId = element?.UniqueId,
            Category = element?.Category?.Name,
            TypeName = ElementTypeName(element),
            LevelName = ElementLevelName(element),
            AreaM2 = ReadAreaM2(element, box),
            LengthM = BoxLengthM(box),
            HeightM = BoxHeightM(box),
            HostCenter = hostCenter
        };

        if (element?.Location is LocationCurve locationCurve)
        {
            row.AxisStart = CurveStart(locationCurve.Curve);
            row.AxisEnd = CurveEnd(locationCurve.Curve);
        }

        var room = FindRoom(hostCenter, rooms, hostToSource);
        if (room != null)
        {
            row.RoomId = room.Id;
            row.RoomNumber = room.Number;
            row.RoomName = RoomTypeNameService.GetRoomType(room);
            if (string.IsNullOrWhiteSpace(row.LevelName))
            {
                row.LevelName = room.Level?.Name;
            }
        }

        return row;
    }

    /// <summary>
    /// Copies the base wall's identity, type and thickness onto the row. `PackageId` is filled only
    /// when empty, so a package already set is kept.
    /// </summary>
    private static void ApplyBaseWall(
        ExteriorEnvelopeRow row,
        ExteriorWallCandidate baseWall)
    {
        if (row == null || baseWall?.Wall == null)
        {
            return;
        }

        row.BaseWallElement = baseWall.Wall;
        row.BaseWallElementId = baseWall.Wall.Id;
        row.BaseWallUniqueId = baseWall.Wall.UniqueId;
        row.BaseWallTypeName = baseWall.WallTypeName;
        row.BaseWallThicknessMm = baseWall.WidthMm;
        if (string.IsNullOrWhiteSpace(row.PackageId))
        {
            row.PackageId = baseWall.PackageId;
        }
    }

    /// <summary>
    /// Rooms belong to the source document, so each test point is converted with `hostToSource`
    /// first. The exact point is tried, then rings at 0.3, 0.6 and 1.0 m in ±X and ±Y, with the
    /// nearest ring first. The first room that contains a point wins, which gives +X priority over
    /// −X at the same distance. Rooms that throw are skipped.
    /// </summary>
    private Room FindRoom(
        XYZ hostPoint,
        IReadOnlyList<Room> rooms,
        Transform hostToSource)
    {
        if (hostPoint == null || rooms == null || rooms.Count == 0)
        {
            return null;
        }

        var sourcePoint = hostToSource.OfPoint(hostPoint);
        foreach (var room in rooms)
        {
            try
            {
                if (room.IsPointInRoom(sourcePoint))
                {
                    return room;
                }
            }
            catch
            {
                // ignore
            }
        }

        var offsets = new[] { 0.3, 0.6, 1.0 };
        var directions = new[] { XYZ.BasisX, -XYZ.BasisX, XYZ.BasisY, -XYZ.BasisY };
        foreach (var offset in offsets)
        {
            var offsetFeet = RevitUnitService.FromMeters(offset);
            foreach (var direction in directions)
            {
                // The offset is applied along host axes before conversion, so the sampling
                // directions follow the host's X and Y.
                var samplePoint = hostToSource.OfPoint(
                    hostPoint + direction * offsetFeet);
                foreach (var room in rooms)
                {
                    try
                    {
                        if (room.IsPointInRoom(samplePoint))
                        {
                            return room;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Height depends only on the floor index derived from the level name. Storey heights are read
    /// from `_levelsDocument` when set, and otherwise from the room's own document.
    /// </summary>
    private double EstimateRoomHeightM(Room room)
    {
        if (room == null)
        {
            return 0;
        }

        var floorIndex = RoomCollectorService.FloorIndex(room.Level?.Name);
        return LevelStoreyHeightService.HeightMForFloorIndex(
            _levelsDocument ?? room.Document,
            floorIndex);
    }

    /// <summary>
    /// Writes nothing for a missing or linked document and only records a diagnostic. Otherwise one
    /// transaction covers all rows. Rows without an element are skipped and not counted.
    /// </summary>
    private void WriteParameters(
        ExteriorEnvelopeOptions options,
        ExteriorEnvelopeAnalysisResult result)
    {
        if (options.SourceDocument == null ||
            options.SourceDocument.IsLinked)
        {
            result.Diagnostics.Add(
                "Параметры не записаны: выбран связанный документ. Для связей сформирован только отчёт.");
            return;
        }

        using var transaction = new Transaction(
            options.SourceDocument,
            "BI: классификация наружных конструкций");
        transaction.Start();
        foreach (var row in result.Rows)
        {
            if (row.Element == null)
                continue;

            // The non-short-circuit `&` attempts all five writes even after one fails. The row
            // counts as written only if every write succeeded, and otherwise as missing.
            var ok =
                TrySetParameter(row.Element, options.IsExteriorParameterName, row.IsExterior ? "Да" : "Нет", row.IsExterior) &
                TrySetParameter(row.Element, options.EnvelopeTypeParameterName, row.EnvelopeType, false) &
                TrySetParameter(row.Element, options.DetectionMethodParameterName, row.DetectionMethod, false) &
                TrySetParameter(row.Element, options.PackageIdParameterName, row.PackageId, false) &
                TrySetParameter(row.Element, options.CommentParameterName, row.Comment, false);
            if (ok)
                result.WrittenParameterCount++;
            else
                result.MissingParameterCount++;
        }

        transaction.Commit();
    }

    /// <summary>
    /// Finds the parameter by name. Integer storage receives 1 or 0 from `yesNo`, and only the
    /// exterior flag ever passes true, so every other integer parameter gets 0. String storage
    /// receives the text, with null written as empty. Any other storage type, a read-only
    /// parameter, or an exception from `Set` returns false.
    /// </summary>
    private static bool TrySetParameter(
        Element element,
        string name,
        string text,
        bool yesNo)
    {
        if (element == null || string.IsNullOrWhiteSpace(name))
            return false;

        var parameter = element.LookupParameter(name);
        if (parameter == null || parameter.IsReadOnly)
            return false;

        try
        {
            if (parameter.StorageType == StorageType.Integer)
            {
                parameter.Set(yesNo ? 1 : 0);
                return true;
            }

            if (parameter.StorageType == StorageType.String)
            {
                parameter.Set(text ?? string.Empty);
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }
}
