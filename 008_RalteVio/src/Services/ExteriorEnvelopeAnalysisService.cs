/*
 * Works out, for exterior envelope analysis, how a room relates to an adjoining loggia and which
 * envelope rows that relation adds. CollectRoomBoundaryInfos turns a room's boundary segments into
 * RoomBoundaryInfo records that carry host-transformed curves and any matching wall candidate, and
 * the other helpers consume those records. ResolveLoggiaLengthByNeighborRoomAxis takes the target
 * room's other boundaries and nearby rooms' boundaries as cutters, sends each through
 * ResolveBestLoggiaTrimFromBoundary into ResolveLoggiaTrimCandidateM, and keeps the largest trim.
 * Windows and doors from CollectLoggiaOpeningElements, and curtain walls, become rows only after a
 * shared-boundary or along-boundary test and a vertical overlap test against the room. The Add
 * methods take caller-owned HashSets, so repeated calls with the same set never add the same item
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public partial class ExteriorEnvelopeAnalysisService
{
    /// <summary>
    /// Returns a length in meters measured along the first line of the target room's boundary
    /// shared with the loggia, or 0 when nothing qualifies. Every boundary of the target room and
    /// of eligible neighbor rooms is tried as a cutter, and the largest result wins.
    /// </summary>
    private static double ResolveLoggiaLengthByNeighborRoomAxis(
        Document document,
        Room targetRoom,
        Room loggia,
        IReadOnlyList<Room> rooms,
        RoomBoundaryInfo targetBoundary,
        IReadOnlyList<RoomBoundaryInfo> targetBoundaries,
        IReadOnlyList<RoomBoundaryInfo> loggiaBoundaries,
        double sharedLengthM,
        IReadOnlyDictionary<ElementId, ExteriorWallCandidate> wallById,
        Transform sourceToHost,
        SpatialElementBoundaryOptions boundaryOptions,
        BoundingBoxXYZ loggiaHostBox,
        double tolerance)
    {
        // Only the first line of the target boundary is used, so for a multi-line boundary the
        // axis is that first piece.
        Line targetLine = LinkedGeometryIndex.ToLines(targetBoundary?.HostCurve).FirstOrDefault();
        if (document == null || targetRoom == null || loggia == null || rooms == null || targetLine == null || loggiaBoundaries == null)
        {
            return 0;
        }

        // The direction from start to end fixes where projections are measured from, namely the
        // line's start point.
        XYZ direction = targetLine.GetEndPoint(1) - targetLine.GetEndPoint(0);
        if (direction.GetLength() < Epsilon)
        {
            return 0;
        }

        XYZ unit = direction.Normalize();
        // A crossing closer than 0.25 m to either end of the shared length is ignored as too small
        // to matter. For example, with sharedLengthM = 4 only crossings between 0.25 m and 3.75 m
        // are accepted.
        double minMeaningfulProjectionFt = RevitUnitService.FromMeters(0.25);
        double maxProjectionFt = RevitUnitService.FromMeters(sharedLengthM) - minMeaningfulProjectionFt;
        double bestTrimM = 0;

        // The target room's own other boundaries, such as walls running across the shared edge,
        // are tried first. The target boundary itself is skipped because it is parallel to itself
        // and can't cut.
        foreach (RoomBoundaryInfo otherBoundary in targetBoundaries ?? new List<RoomBoundaryInfo>())
        {
            if (otherBoundary == null || otherBoundary == targetBoundary)
            {
                continue;
            }

            // The extra 0.8 m lets the cutter line be treated as extended past both of its
            // endpoints when the crossing is tested.
            bestTrimM = Math.Max(
                bestTrimM,
                ResolveBestLoggiaTrimFromBoundary(
                    targetLine,
                    unit,
                    otherBoundary,
                    sharedLengthM,
                    minMeaningfulProjectionFt,
                    maxProjectionFt,
                    tolerance + RevitUnitService.FromMeters(0.8)));
        }

        foreach (Room room in rooms)
        {
            // Ids are compared as integers through RevitElementId.Int. The target room, the loggia
            // itself and any other loggia room never act as neighbors.
            if (room == null ||
                RevitElementId.Int(room.Id) == RevitElementId.Int(targetRoom.Id) ||
                RevitElementId.Int(room.Id) == RevitElementId.Int(loggia.Id) ||
                IsLoggiaRoom(room))
            {
                continue;
            }

            // Neighbor bounding boxes are moved into host coordinates before comparison, so they
            // match the already transformed loggia box.
            BoundingBoxXYZ roomHostBox = TransformBox(room.get_BoundingBox(null), sourceToHost);
            // Cheap box prefilter: rooms more than tolerance + 0.5 m from the loggia box in plan
            // are skipped before their boundary segments are read.
            if (!BoxesNearOrIntersect2D(roomHostBox, loggiaHostBox, tolerance + RevitUnitService.FromMeters(0.5)))
            {
                continue;
            }

            List<RoomBoundaryInfo> neighborBoundaries = CollectRoomBoundaryInfos(
                room,
                document,
                wallById,
                sourceToHost,
                boundaryOptions);

            foreach (RoomBoundaryInfo neighborBoundary in neighborBoundaries)
            {
                if (neighborBoundary?.HostCurve == null)
                {
                    continue;
                }

                // A neighbor boundary counts as touching the loggia when some loggia boundary is
                // parallel to it within tolerance and they overlap by more than 0.2 m.
                bool sharesBoundaryWithLoggia = loggiaBoundaries.Any(loggiaBoundary =>
                    TryGetSharedRoomBoundary(neighborBoundary.HostCurve, loggiaBoundary.HostCurve, tolerance, out var sharedWithLoggiaLength) &&
                    sharedWithLoggiaLength > RevitUnitService.FromMeters(0.2));

                // Either a real shared edge with the loggia or box proximity within tolerance +
                // 0.8 m is enough to let the boundary act as a cutter.
                if (!sharesBoundaryWithLoggia && !BoxesNearOrIntersect2D(roomHostBox, loggiaHostBox, tolerance + RevitUnitService.FromMeters(0.8)))
                {
                    continue;
                }

                double neighborTrim = ResolveBestLoggiaTrimFromBoundary(
                    targetLine,
                    unit,
                    neighborBoundary,
                    sharedLengthM,
                    minMeaningfulProjectionFt,
                    maxProjectionFt,
                    tolerance + RevitUnitService.FromMeters(0.8));
                bestTrimM = Math.Max(bestTrimM, neighborTrim);
            }
        }

        return bestTrimM;
    }

    /// <summary>
    /// Tests one boundary as a cutter and returns the best trim in meters, or 0. Both the boundary
    /// curve and, when present, its wall candidate's curve are tried.
    /// </summary>
    private static double ResolveBestLoggiaTrimFromBoundary(
        Line targetLine,
        XYZ targetUnit,
        RoomBoundaryInfo cutterBoundary,
        double sharedLengthM,
        double minMeaningful,
        double maxProjection,
        double cutterExtension)
    {
        if (cutterBoundary?.HostCurve == null)
        {
            return 0;
        }

        double bestTrimM = 0;
        List<Curve> cutterCurves = new List<Curve>();
        // The candidate's curve is skipped for walls that IsFinishOrInsulationWall flags, so only
        // the room boundary curve of such walls can cut.
        if (cutterBoundary.Candidate?.HostCurve != null && !IsFinishOrInsulationWall(cutterBoundary.Candidate))
        {
            cutterCurves.Add(cutterBoundary.Candidate.HostCurve);
        }

        cutterCurves.Add(cutterBoundary.HostCurve);

        foreach (Curve cutterCurve in cutterCurves)
        {
            // ToLines breaks each curve into lines, and every line is tried separately.
            foreach (Line cutterLine in LinkedGeometryIndex.ToLines(cutterCurve))
            {
                double trimM = ResolveLoggiaTrimCandidateM(targetLine, targetUnit, cutterLine, sharedLengthM, minMeaningful, maxProjection, cutterExtension);
                // A trim within 0.05 m of the full shared length is rejected, and otherwise the
                // largest candidate is kept.
                if (trimM < sharedLengthM - 0.05 && trimM > bestTrimM)
                {
                    bestTrimM = trimM;
                }
            }
        }

        return bestTrimM;
    }

    /// <summary>
    /// Intersects the target line with one cutter line and returns the longer of the two pieces the
    /// crossing splits the shared length into, in meters, or 0 when the cutter is rejected.
    /// </summary>
    private static double ResolveLoggiaTrimCandidateM(
        Line targetLine,
        XYZ targetUnit,
        Line cutterLine,
        double sharedLengthM,
        double minMeaningful,
        double maxProjection,
        double cutterExtension)
    {
        if (targetLine == null || targetUnit == null || cutterLine == null)
        {
            return 0;
        }

        XYZ cutterDirection = cutterLine.GetEndPoint(1) - cutterLine.GetEndPoint(0);
        if (cutterDirection.GetLength() < Epsilon)
        {
            return 0;
        }

        XYZ cutterUnit = cutterDirection.Normalize();
        // The cutter must be close to perpendicular. Any pair with |cos| > 0.35, that is, an angle
        // under about 70 degrees, is dropped.
        if (Math.Abs(targetUnit.DotProduct(cutterUnit)) > 0.35)
        {
            return 0;
        }

        if (!TryLineIntersectionProjection(targetLine, cutterLine, out var targetProjectionFt, out var cutterProjectionFt))
        {
            return 0;
        }

        // The crossing position measured along the target line must lie strictly inside the window
        // set by the caller. Crossings at or near the ends produce no trim.
        if (targetProjectionFt <= minMeaningful || targetProjectionFt >= maxProjection)
        {
            return 0;
        }

        // The crossing may fall up to cutterExtension beyond either end of the cutter line, which
        // lets short walls that stop near the target line still cut it.
        if (cutterProjectionFt < 0 - cutterExtension || cutterProjectionFt > cutterLine.Length + cutterExtension)
        {
            return 0;
        }

        double sharedLengthFt = RevitUnitService.FromMeters(sharedLengthM);
        // The result is always at least half the shared length. Example: sharedLengthM = 4 with a
        // crossing 1 m from the start gives max(1, 3) = 3 m, and a crossing at 2.5 m gives 2.5 m.
        return RevitUnitService.ToMeters(Math.Max(targetProjectionFt, sharedLengthFt - targetProjectionFt));
    }

    /// <summary>
    /// Classifies the loggia as lying to the side of the room when their bounding box centers
    /// differ more in X than in Y. Example: room center (0, 0) and loggia center (5, 2) give true,
    /// while (1, 4) gives false.
    /// </summary>
    private static bool IsSideAdjacent(BoundingBoxXYZ roomBox, BoundingBoxXYZ loggiaBox)
    {
        if (roomBox == null || loggiaBox == null)
        {
            return false;
        }

        XYZ roomCenter = (roomBox.Min + roomBox.Max) * 0.5;
        XYZ loggiaCenter = (loggiaBox.Min + loggiaBox.Max) * 0.5;
        return Math.Abs(loggiaCenter.X - roomCenter.X) > Math.Abs(loggiaCenter.Y - roomCenter.Y);
    }

    /// <summary>
    /// Returns, in meters, the greatest Width among loggia walls that run across the shared curve
    /// and start or end near one of its endpoints. Returns 0 when no such wall exists.
    /// </summary>
    private static double EstimatePerpendicularLoggiaWallThicknessM(Curve sharedCurve, IReadOnlyList<RoomBoundaryInfo> loggiaBoundaries, double tolerance)
    {
        if (sharedCurve == null || loggiaBoundaries == null)
        {
            return 0;
        }

        // As elsewhere, only the first line of the shared curve defines the reference direction
        // and endpoints.
        Line sharedLine = LinkedGeometryIndex.ToLines(sharedCurve).FirstOrDefault();
        if (sharedLine == null)
        {
            return 0;
        }

        XYZ unit = (sharedLine.GetEndPoint(1) - sharedLine.GetEndPoint(0)).Normalize();
        double maxWidthFt = 0;

        foreach (RoomBoundaryInfo boundary in loggiaBoundaries)
        {
            // Boundaries without a wall, such as separation lines, have no width and are ignored.
            if (boundary?.HostCurve == null || boundary.Wall == null)
            {
                continue;
            }

            Line boundaryLine = LinkedGeometryIndex.ToLines(boundary.HostCurve).FirstOrDefault();
            if (boundaryLine == null)
            {
                continue;
            }

            XYZ direction = boundaryLine.GetEndPoint(1) - boundaryLine.GetEndPoint(0);
            if (direction.GetLength() < Epsilon)
            {
                continue;
            }

            XYZ boundaryUnit = direction.Normalize();
            // Only boundaries within roughly 15 degrees of perpendicular to the shared line
            // qualify (|cos| <= 0.25).
            if (Math.Abs(unit.DotProduct(boundaryUnit)) > 0.25)
            {
                continue;
            }

            // A wall is skipped only when all four endpoint pairings are farther than tolerance +
            // 0.4 m in plan. Any single endpoint near either end of the shared line is enough to
            // keep it.
            if (Distance2D(boundaryLine.GetEndPoint(0), sharedLine.GetEndPoint(0)) > tolerance + RevitUnitService.FromMeters(0.4) &&
                Distance2D(boundaryLine.GetEndPoint(1), sharedLine.GetEndPoint(0)) > tolerance + RevitUnitService.FromMeters(0.4) &&
                Distance2D(boundaryLine.GetEndPoint(0), sharedLine.GetEndPoint(1)) > tolerance + RevitUnitService.FromMeters(0.4) &&
                Distance2D(boundaryLine.GetEndPoint(1), sharedLine.GetEndPoint(1)) > tolerance + RevitUnitService.FromMeters(0.4))
            {
                continue;
            }

            maxWidthFt = Math.Max(maxWidthFt, boundary.Wall.Width);
        }

        // The negated comparison also sends a NaN width to the 0 result.
        if (!(maxWidthFt > 0))
        {
            return 0;
        }

        return RevitUnitService.ToMeters(maxWidthFt);
    }

    /// <summary>
    /// Gathers all window and door instances in the document, excluding type elements, as the
    /// options allow. No level or location filter is applied here, so callers filter by geometry.
    /// </summary>
    private static List<Element> CollectLoggiaOpeningElements(Document document, ExteriorEnvelopeOptions options)
    {
        List<Element> openings = new List<Element>();
        if (document == null || options == null)
        {
            return openings;
        }

        if (options.IncludeWindows)
        {
            openings.AddRange(new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().ToElements());
        }

        if (options.IncludeDoors)
        {
            openings.AddRange(new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().ToElements());
        }

        return openings;
    }

    /// <summary>
    /// Answers whether at least one opening sits between the target room and the loggia at the
    /// room's height. It returns on the first match.
    /// </summary>
    private static bool HasLoggiaOpeningOnSharedBoundary(
        IReadOnlyList<Element> openingElements,
        RoomBoundaryInfo targetBoundary,
        RoomBoundaryInfo loggiaBoundary,
        Transform sourceToHost,
        double sharedBoundaryTolerance,
        BoundingBoxXYZ targetRoomHostBox,
        double verticalTolerance)
    {
        if (openingElements == null || targetBoundary == null || loggiaBoundary == null)
        {
            return false;
        }

        // Ids of the elements forming both sides of the shared boundary. An opening hosted by
        // either one counts even when its center falls outside the geometric projection test.
        HashSet<int> boundaryElementIds = new HashSet<int>();
        if (targetBoundary.ElementId != ElementId.InvalidElementId)
        {
            boundaryElementIds.Add(RevitElementId.Int(targetBoundary.ElementId));
        }

        if (loggiaBoundary.ElementId != ElementId.InvalidElementId)
        {
            boundaryElementIds.Add(RevitElementId.Int(loggiaBoundary.ElementId));
        }

        foreach (Element openingElement in openingElements)
        {
            if (openingElement == null)
            {
                continue;
            }

            Wall wall = (openingElement as FamilyInstance)?.Host as Wall;
            bool hostIsBoundaryWall = wall != null && boundaryElementIds.Contains(RevitElementId.Int(wall.Id));
            XYZ openingCenter = GetElementCenter(openingElement, sourceToHost);
            // The opening center, in host coordinates, is tested against the overlap of the two
            // boundary curves.
            bool isOnSharedBoundary = IsPointOnSharedBoundaryProjection(openingCenter, targetBoundary.HostCurve, loggiaBoundary.HostCurve, sharedBoundaryTolerance);
            // Here either test suffices, unlike AddLoggiaOpeningsForSharedBoundary, which always
            // requires the projection test.
            if (!hostIsBoundaryWall && !isOnSharedBoundary)
            {
                continue;
            }

            BoundingBoxXYZ openingHostBox = TransformBox(openingElement.get_BoundingBox(null), sourceToHost);
            if (VerticalBoxesOverlap(targetRoomHostBox, openingHostBox, verticalTolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Adds one exterior row for each window or door found between the target room and the loggia,
    /// and returns the number of rows added. Nothing is added unless baseWall passes
    /// IsValidBaseInsulationWall.
    /// </summary>
    private int AddLoggiaOpeningsForSharedBoundary(
        List<ExteriorEnvelopeRow> rows,
        Room targetRoom,
        Room loggia,
        IReadOnlyList<Element> openingElements,
        RoomBoundaryInfo targetBoundary,
        RoomBoundaryInfo loggiaBoundary,
        ExteriorWallCandidate baseWall,
        Transform sourceToHost,
        double sharedBoundaryTolerance,
        BoundingBoxXYZ targetRoomHostBox,
        double verticalTolerance,
        HashSet<string> addedOpeningKeys)
    {
        if (rows == null || targetRoom == null || loggia == null || openingElements == null || targetBoundary == null || loggiaBoundary == null || !IsValidBaseInsulationWall(baseWall))
        {
            return 0;
        }

        HashSet<int> boundaryElementIds = new HashSet<int>();
        if (targetBoundary.ElementId != ElementId.InvalidElementId)
        {
            boundaryElementIds.Add(RevitElementId.Int(targetBoundary.ElementId));
        }

        if (loggiaBoundary.ElementId != ElementId.InvalidElementId)
        {
            boundaryElementIds.Add(RevitElementId.Int(loggiaBoundary.ElementId));
        }

        // With neither boundary tied to an element there is no host to compare against, so no
        // openings are added.
        if (boundaryElementIds.Count == 0)
        {
            return 0;
        }

        int addedCount = 0;
        foreach (Element openingElement in openingElements)
        {
            Wall wall = (openingElement as FamilyInstance)?.Host as Wall;
            // An opening whose category id equals that constant is treated as a door. Any other
            // category, including a missing one, is treated as a window.
            BuiltInCategory openingCategory = openingElement.Category != null && RevitElementId.Int(openingElement.Category.Id) == -2000023
                ? BuiltInCategory.OST_Doors
                : BuiltInCategory.OST_Windows;
            bool isWindow = openingCategory == BuiltInCategory.OST_Windows;
            bool hostIsLoggiaBoundary = wall != null && boundaryElementIds.Contains(RevitElementId.Int(wall.Id));
            // The key pairs room id with opening id, so one opening can produce rows for different
            // rooms but only once per room across calls sharing the same set.
            string openingKey = $"{RevitElementId.Int(targetRoom.Id)}|{RevitElementId.Int(openingElement.Id)}";
            if (addedOpeningKeys != null && addedOpeningKeys.Contains(openingKey))
            {
                continue;
            }

            XYZ openingCenter = GetElementCenter(openingElement, sourceToHost);
            // Every opening must lie on the shared boundary projection. Doors must also be hosted
            // by one of the boundary walls, while windows found geometrically are enough on their
            // own.
            if (!IsPointOnSharedBoundaryProjection(openingCenter, targetBoundary.HostCurve, loggiaBoundary.HostCurve, sharedBoundaryTolerance) ||
                (!isWindow && !hostIsLoggiaBoundary))
            {
                continue;
            }

            BoundingBoxXYZ openingHostBox = TransformBox(openingElement.get_BoundingBox(null), sourceToHost);
            if (!VerticalBoxesOverlap(targetRoomHostBox, openingHostBox, verticalTolerance))
            {
                continue;
            }

            // Length and height come from the transformed bounding box, and the area is their
            // product. Each value is rounded separately, so the area is computed from the
            // unrounded figures.
            double lengthM = BoxLengthM(openingHostBox);
            double heightM = BoxHeightM(openingHostBox);
            ExteriorEnvelopeRow row = new ExteriorEnvelopeRow
            {
                Element = openingElement,
                ElementId = openingElement.Id,
                UniqueId = openingElement.UniqueId,
                Category = openingElement.Category?.Name,
                TypeName = ElementTypeName(openingElement),
                LevelName = targetRoom.Level?.Name ?? ElementLevelName(openingElement),
                IsExterior = true,
                EnvelopeType = TypeForCategory(openingElement, openingCategory),
                DetectionMethod = "Проём между помещением и лоджией по утеплителю >= 50 мм [LOGGIA]",
                LengthM = Round2(lengthM),
                HeightM = Round2(heightM),
                AreaM2 = Round2(lengthM * heightM),
                RoomId = targetRoom.Id,
                RoomNumber = targetRoom.Number,
                RoomName = RoomTypeNameService.GetRoomType(targetRoom),
                PackageId = baseWall.PackageId,
                Host = (HostLabel(wall) + "; лоджия " + loggia.Number + " " + RoomTypeNameService.GetRoomType(loggia)).Trim(),
                HostCenter = openingCenter,
                Status = "Определено",
                Comment = (hostIsLoggiaBoundary
                    ? "Проём расположен в стене между расчётным помещением и лоджией; размеры будут взяты из параметров Ширина/Высота элемента или типа."
                    : "Окно найдено геометрически на границе помещения и лоджии; размеры будут взяты из параметров Ширина/Высота элемента или типа.")
            };
            // ApplyBaseWall runs after the initializer, so any field it assigns overrides the
            // value set above.
            ApplyBaseWall(row, baseWall);
            rows.Add(row);
            addedOpeningKeys?.Add(openingKey);
            addedCount++;
        }

        return addedCount;
    }

    /// <summary>
    /// Converts every boundary segment of a room into a RoomBoundaryInfo, in loop order.
    /// SegmentIndex counts across all loops, so the indices are unique within the room.
    /// </summary>
    private static List<RoomBoundaryInfo> CollectRoomBoundaryInfos(
        Room room,
        Document document,
        IReadOnlyDictionary<ElementId, ExteriorWallCandidate> wallById,
        Transform sourceToHost,
        SpatialElementBoundaryOptions boundaryOptions)
    {
        List<RoomBoundaryInfo> result = new List<RoomBoundaryInfo>();
        if (room == null || document == null)
        {
            return result;
        }

        IList<IList<BoundarySegment>> loops;
        try
        {
            // Any exception from GetBoundarySegments yields an empty list instead of aborting the
            // analysis.
            loops = room.GetBoundarySegments(boundaryOptions);
        }
        catch
        {
            return result;
        }

        int segmentIndex = 0;
        foreach (IList<BoundarySegment> loop in loops ?? new List<IList<BoundarySegment>>())
        {
            foreach (BoundarySegment segment in loop ?? new List<BoundarySegment>())
            {
                Curve curve = segment.GetCurve();
                if (curve == null)
                {
                    continue;
                }

                ElementId elementId = segment.ElementId;
                // Segments bounded by something other than a wall, or by an invalid id, get a null
                // Wall and Candidate but are still recorded.
                Wall wall = elementId != ElementId.InvalidElementId ? document.GetElement(elementId) as Wall : null;
                ExteriorWallCandidate candidate = wall != null && wallById != null && wallById.TryGetValue(wall.Id, out var value) ? value : null;
                result.Add(new RoomBoundaryInfo
                {
                    SourceCurve = curve,
                    HostCurve = curve.CreateTransformed(sourceToHost),
                    ElementId = elementId,
                    Wall = wall,
                    Candidate = candidate,
                    SegmentIndex = segmentIndex++
                });
            }
        }

        return result;
    }

    private static string HostLabel(Element host)
    {
        return host == null ? "Host не найден" : $"{host.Category?.Name} {RevitElementId.Int(host.Id)}";
    }

    /// <summary>
    /// Two curves share a boundary when they run parallel within tolerance and their projected
    /// overlap reaches max(0.2 m, 20% of the shorter curve). Example: curves of 5 m and 3 m need at
    /// least 0.6 m of overlap. sharedLength stays 0 if the distance test fails but keeps the
    /// measured overlap when only the length test fails.
    /// </summary>
    private static bool TryGetSharedRoomBoundary(Curve first, Curve second, double tolerance, out double sharedLength)
    {
        sharedLength = 0;
        if (first == null || second == null)
        {
            return false;
        }

        double distance = CurveParallelDistance2D(first, second);
        if (distance > tolerance)
        {
            return false;
        }

        sharedLength = CurveParallelSharedProjectionLength(first, second);
        double minSharedLength = Math.Max(RevitUnitService.FromMeters(0.2), Math.Min(first.Length, second.Length) * 0.2);
        return sharedLength >= minSharedLength;
    }

    /// <summary>
    /// True when the point lies within tolerance of a line of first, inside the stretch where a
    /// near-parallel line of second overlaps it.
    /// </summary>
    private static bool IsPointOnSharedBoundaryProjection(XYZ point, Curve first, Curve second, double tolerance)
    {
        if (point == null || first == null || second == null)
        {
            return false;
        }

        foreach (Line firstLine in LinkedGeometryIndex.ToLines(first))
        {
            foreach (Line secondLine in LinkedGeometryIndex.ToLines(second))
            {
                XYZ firstDirection = firstLine.GetEndPoint(1) - firstLine.GetEndPoint(0);
                XYZ secondDirection = secondLine.GetEndPoint(1) - secondLine.GetEndPoint(0);
                if (firstDirection.GetLength() < Epsilon || secondDirection.GetLength() < Epsilon)
                {
                    continue;
                }

                XYZ firstUnit = firstDirection.Normalize();
                XYZ secondUnit = secondDirection.Normalize();
                // Lines must be within about 20 degrees of parallel (|cos| >= 0.94) to define a
                // shared stretch.
                if (Math.Abs(firstUnit.DotProduct(secondUnit)) < 0.94)
                {
                    continue;
                }

                double startProjection = (secondLine.GetEndPoint(0) - firstLine.GetEndPoint(0)).DotProduct(firstUnit);
                double endProjection = (secondLine.GetEndPoint(1) - firstLine.GetEndPoint(0)).DotProduct(firstUnit);
                double rangeStart = Math.Max(0.0, Math.Min(startProjection, endProjection)) - tolerance;
                double rangeEnd = Math.Min(firstLine.Length, Math.Max(startProjection, endProjection)) + tolerance;
                if (rangeEnd <= rangeStart)
                {
                    continue;
                }

                double pointProjection = (point - firstLine.GetEndPoint(0)).DotProduct(firstUnit);
                // Besides lying inside the range along the line, the point must also be within
                // tolerance of the first line's infinite axis in plan.
                if (!(pointProjection < rangeStart) && !(pointProjection > rangeEnd) && DistancePointToLine2D(point, firstLine.GetEndPoint(0), firstUnit) <= tolerance)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Adds a "Витраж" row for each curtain wall that runs along the given exterior boundary curve
    /// and overlaps the room vertically, and returns the number added.
    /// </summary>
    private int AddCurtainWallsAlongExteriorRoomSegment(
        List<ExteriorEnvelopeRow> rows,
        Room room,
        Curve hostBoundaryCurve,
        ExteriorWallCandidate baseWall,
        IReadOnlyList<ExteriorWallCandidate> curtainWalls,
        double tolerance,
        BoundingBoxXYZ roomHostBox,
        double verticalTolerance,
        HashSet<int> addedCurtainWallIds)
    {
        if (rows == null || room == null || hostBoundaryCurve == null || !IsValidBaseInsulationWall(baseWall) || curtainWalls == null || curtainWalls.Count == 0)
        {
            return 0;
        }

        int addedCount = 0;
        foreach (ExteriorWallCandidate curtainWall in curtainWalls)
        {
            if (curtainWall?.Wall == null || curtainWall.HostCurve == null)
            {
                continue;
            }

            // Deduplication uses the wall id alone, so a curtain wall already claimed through a
            // shared set is not attached to another room.
            if (addedCurtainWallIds != null && addedCurtainWallIds.Contains(RevitElementId.Int(curtainWall.Wall.Id)))
            {
                continue;
            }

            if (!VerticalBoxesOverlap(roomHostBox, curtainWall.HostBox, verticalTolerance) ||
                !IsCurtainWallAlongRoomBoundary(hostBoundaryCurve, curtainWall, tolerance, out var sharedProjectionLengthFt))
            {
                continue;
            }

            // The row uses the curtain wall's full curve length, not just the part overlapping
            // this room's segment. Walls of 0.01 m or less in length or height are skipped.
            double lengthM = RevitUnitService.ToMeters(curtainWall.HostCurve.Length);
            double heightM = BoxHeightM(curtainWall.HostBox);
            if (lengthM <= 0.01 || heightM <= 0.01)
            {
                continue;
            }

            ExteriorEnvelopeRow row = new ExteriorEnvelopeRow
            {
                Element = curtainWall.Wall,
                ElementId = curtainWall.Wall.Id,
                UniqueId = curtainWall.Wall.UniqueId,
                Category = curtainWall.Wall.Category?.Name,
                TypeName = ElementTypeName(curtainWall.Wall),
                LevelName = room.Level?.Name ?? curtainWall.LevelName,
                IsExterior = true,
                EnvelopeType = "Витраж",
                DetectionMethod = "Витраж рядом с наружным сегментом помещения по утеплителю >= 50 мм",
                LengthM = Round2(lengthM),
                HeightM = Round2(heightM),
                AreaM2 = Round2(lengthM * heightM),
                RoomId = room.Id,
                RoomNumber = room.Number,
                RoomName = RoomTypeNameService.GetRoomType(room),
                PackageId = baseWall.PackageId,
                HostCenter = GetCurveMidpoint(curtainWall.HostCurve),
                AxisStart = CurveStart(curtainWall.HostCurve),
                AxisEnd = CurveEnd(curtainWall.HostCurve),
                Status = "Определено",
                Comment = $"Витражная стена параллельна наружному сегменту помещения и находится в допуске; продольное перекрытие {RevitUnitService.ToMeters(sharedProjectionLengthFt):0.##} м."
            };
            ApplyBaseWall(row, baseWall);
            rows.Add(row);
            addedCurtainWallIds?.Add(RevitElementId.Int(curtainWall.Wall.Id));
            addedCount++;
        }

        return addedCount;
    }
}
