/*
 * Post-processes the list of envelope elements for plan dimensioning, mutating one shared result
 * list in place. Facade outer-wall bays are thinned per room side, facade walls that duplicate
 * loggia geometry are removed, and loggia sides are capped at two per room and floor.
 * Loggia-adjacent outer walls are also emitted by probing outward from each loggia box into
 * neighbouring rooms. Elements are detached by setting RoomId to InvalidElementId, and the filters
 * in these methods skip such entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    public partial class GostPlanDimensionService
    {
        /// <summary>
        /// For each room and facing side, keeps only facade outer-wall bays that do not overlap a
        /// wider accepted bay. Rejected bays stay in the list but are detached through RoomId.
        /// </summary>
        private static void DeduplicateFacadeBaysPerSide(List<GostEnvelopeElementDto> result)
        {
            // The key joins the room id with SideKey of the inward normal, so room 512 facing +X
            // gives "512|X+". Floor index is not part of the key.
            var facadeGroups = result
                .Where(e => e.RoomId != ElementId.InvalidElementId &&
                            string.Equals(e.Kind, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(e.Origin, "FACADE", StringComparison.OrdinalIgnoreCase) &&
                            e.Inward != null)
                .GroupBy(e => RevitElementId.Int(e.RoomId) + "|" + SideKey(e.Inward));
            foreach (var group in facadeGroups)
            {
                // Widest first, so that when bays overlap the wider one survives. Ties keep their
                // input order because OrderByDescending is stable.
                var bays = group.OrderByDescending(e => e.WidthM).ToList();
                var accepted = new List<GostEnvelopeElementDto>();
                foreach (var bay in bays)
                {
                    // Bays without endpoints cannot be compared, so they are detached outright.
                    if (bay.Start == null || bay.End == null)
                    {
                        bay.RoomId = ElementId.InvalidElementId;
                        continue;
                    }

                    // Each bay is tested only against accepted bays, so a bay rejected earlier
                    // never causes another rejection.
                    if (accepted.Any(existing => FacadeBaysOverlapLongitudinally(existing, bay)))
                        bay.RoomId = ElementId.InvalidElementId;
                    else
                        accepted.Add(bay);
                }
            }
        }

        /// <summary>True when two coplanar exterior segments cover the same longitudinal extent.</summary>
        private static bool FacadeBaysOverlapLongitudinally(GostEnvelopeElementDto a, GostEnvelopeElementDto b)
        {
            if (a?.Start == null || a.End == null || b?.Start == null || b.End == null)
                return false;

            // The axis is a's direction in plan; Z is ignored.
            var axis = new XYZ(a.End.X - a.Start.X, a.End.Y - a.Start.Y, 0.0);
            // A degenerate bay a yields false, so b is kept.
            if (axis.GetLength() < 1e-6)
                return false;

            axis = axis.Normalize();
            // Projecting all four endpoints onto a's unit axis turns both bays into scalar
            // intervals along that line.
            double aT0 = a.Start.X * axis.X + a.Start.Y * axis.Y;
            double aT1 = a.End.X * axis.X + a.End.Y * axis.Y;
            double bT0 = b.Start.X * axis.X + b.Start.Y * axis.Y;
            double bT1 = b.End.X * axis.X + b.End.Y * axis.Y;
            // This is the minimum of the upper ends minus the maximum of the lower ends, and it is
            // negative when the intervals are disjoint. If a spans 0–3 m and b spans 2.9–5 m, the
            // overlap is 0.1 m, so both are kept; if b spans 2.5–5 m, the 0.5 m overlap counts.
            double overlap = Math.Min(Math.Max(aT0, aT1), Math.Max(bT0, bT1))
                           - Math.Max(Math.Min(aT0, aT1), Math.Min(bT0, bT1));
            return overlap > RevitUnitService.FromMeters(0.15);
        }

        /// <summary>
        /// Removes live FACADE outer walls assigned by "dimension-chain-through-loggia" that repeat
        /// a loggia side or cannot hold that room's loggia openings on the same floor.
        /// </summary>
        private static void RemoveFacadeCopiesOfLoggiaSides(List<GostEnvelopeElementDto> result)
        {
            if (result == null || result.Count == 0)
                return;

            var loggiaSides = result
                .Where(e => e.RoomId != ElementId.InvalidElementId &&
                            string.Equals(e.Kind, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(e.Origin, "LOGGIA", StringComparison.OrdinalIgnoreCase) &&
                            e.Start != null && e.End != null)
                .ToList();
            // These are loggia windows and exterior doors; the later variable named
            // sameRoomLoggiaSides filters this list, not loggiaSides.
            var loggiaOpenings = result
                .Where(e => e.RoomId != ElementId.InvalidElementId &&
                            (string.Equals(e.Kind, EnvelopeClassifier.WindowCode, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(e.Kind, EnvelopeClassifier.ExteriorDoorCode, StringComparison.OrdinalIgnoreCase)) &&
                            string.Equals(e.Origin, "LOGGIA", StringComparison.OrdinalIgnoreCase) &&
                            e.Start != null && e.End != null)
                .ToList();

            result.RemoveAll(facade =>
            {
                // Only live FACADE outer walls with endpoints and that assignment method are
                // candidates; every other element is kept.
                if (facade.RoomId == ElementId.InvalidElementId ||
                    facade.Start == null || facade.End == null ||
                    !string.Equals(facade.Kind, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(facade.Origin, "FACADE", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(facade.AssignmentMethod, "dimension-chain-through-loggia", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var facadeVector = facade.End - facade.Start;
                if (facadeVector.GetLength() < 1e-6)
                    return false;

                var facadeMid = (facade.Start + facade.End) / 2.0;
                var sameRoomLoggiaSides = loggiaOpenings
                    .Where(o => o.RoomId == facade.RoomId && o.FloorIndex == facade.FloorIndex)
                    .ToList();
                // DefaultIfEmpty gives 0 when the room has no loggia openings, which disables the
                // width test below.
                double maxOpeningWidth = sameRoomLoggiaSides
                    .Select(o => o.WidthM)
                    .DefaultIfEmpty(0.0)
                    .Max();
                // A facade narrower than the widest opening by more than 5 cm cannot contain it.
                // For example, a 1.20 m facade against a 1.30 m opening gives 1.25 < 1.30, so the
                // facade is removed.
                if (maxOpeningWidth > 0.0 && facade.WidthM + 0.05 < maxOpeningWidth)
                    return true;

                // The nearest opening is chosen by the distance between midpoints.
                var sameRoomGeometricSide = sameRoomLoggiaSides
                    .OrderBy(o => facadeMid.DistanceTo((o.Start + o.End) / 2.0))
                    .FirstOrDefault();
                if (sameRoomGeometricSide != null)
                {
                    var sideVector = sameRoomGeometricSide.End - sameRoomGeometricSide.Start;
                    if (sideVector.GetLength() > 1e-6)
                    {
                        // This is the absolute cosine between the two directions: 1 means parallel
                        // and 0 means perpendicular, whatever the direction sign.
                        double parallelism = Math.Abs(facadeVector.Normalize().DotProduct(sideVector.Normalize()));
                        if (parallelism >= 0.85)
                            return false; // openings legitimately live in this matching side
                        // The cosine is compared against MinExteriorWallLengthM as its threshold.
                        // A near-perpendicular facade is removed when a loggia side in the same
                        // room and floor matches its width within 0.2 m.
                        if (parallelism <= MinExteriorWallLengthM &&
                            loggiaSides.Any(side =>
                                side.RoomId == facade.RoomId &&
                                side.FloorIndex == facade.FloorIndex &&
                                Math.Abs(side.WidthM - facade.WidthM) <= 0.2))
                        {
                            return true; // perpendicular facade coordinate copy
                        }
                    }
                }

                // A parallel loggia side of the same width within 1.0 m means
                // this facade segment is a coordinate copy of that side.
                return loggiaSides.Any(side =>
                {
                    if (side.RoomId != facade.RoomId || side.FloorIndex != facade.FloorIndex)
                        return false;
                    // Widths must agree within 0.2 m. For example, a 2.0 m facade matches a 2.15 m
                    // side.
                    if (Math.Abs(side.WidthM - facade.WidthM) > 0.2)
                        return false;
                    var sideVector = side.End - side.Start;
                    if (sideVector.GetLength() < 1e-6)
                        return false;
                    double parallelism = Math.Abs(facadeVector.Normalize().DotProduct(sideVector.Normalize()));
                    // The midpoint gap is converted to metres before it is compared with the 1.0 m
                    // limit.
                    double gapM = RevitUnitService.ToMeters(facadeMid.DistanceTo((side.Start + side.End) / 2.0));
                    // 0.95 allows roughly 18 degrees of skew. A parallel 2.0 m facade whose
                    // midpoint is 0.6 m from a 2.1 m side is removed.
                    return parallelism >= 0.95 && gapM <= 1.0;
                });
            });
        }

        /// <summary>
        /// Keeps at most two LOGGIA outer walls for each room and floor. Detached entries are not
        /// grouped and stay untouched.
        /// </summary>
        private static void LimitLoggiaSidesPerRoom(List<GostEnvelopeElementDto> result)
        {
            if (result == null)
                return;

            var remove = new HashSet<GostEnvelopeElementDto>();
            var loggiaGroups = result
                .Where(e => e.RoomId != ElementId.InvalidElementId &&
                            string.Equals(e.Kind, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(e.Origin, "LOGGIA", StringComparison.OrdinalIgnoreCase))
                .GroupBy(e => RevitElementId.Int(e.RoomId) + "|" + e.FloorIndex);
            foreach (var group in loggiaGroups)
            {
                // Ties in width are broken by StableId in ordinal order, with null treated as
                // empty, so the surviving pair is deterministic.
                var extra = group
                    .OrderByDescending(e => e.WidthM)
                    .ThenBy(e => e.StableId ?? string.Empty, StringComparer.Ordinal)
                    .Skip(2);
                foreach (var side in extra)
                    remove.Add(side);
            }

            // Removal goes through a reference set built after grouping, so the list is not
            // changed while it is being enumerated.
            result.RemoveAll(e => remove.Contains(e));
        }

        /// <summary>
        /// Maps the inward vector to its dominant axis. When |X| equals |Y| the X axis wins, and a
        /// zero component counts as positive, so (-0.7, 0.7) gives "X-".
        /// </summary>
        private static string SideKey(XYZ inward)
        {
            if (Math.Abs(inward.X) >= Math.Abs(inward.Y))
                return inward.X >= 0 ? "X+" : "X-";
            return inward.Y >= 0 ? "Y+" : "Y-";
        }

        /// <summary>
        /// For every loggia room, probes outward from both ends of its long axis and adds one
        /// LOGGIA outer wall, the depth of the loggia, for each neighbouring room found.
        /// </summary>
        private static void EmitLoggiaAdjacentNs(
            Document sourceDocument,
            Transform sourceToHost,
            List<ExtWall> walls,
            List<GostEnvelopeElementDto> result,
            IReadOnlyCollection<ElementId> calculationRoomIds)
        {
            var allSourceRooms = CollectRoomLabels(sourceDocument, sourceToHost);
            // Candidate neighbours are non-loggia rooms with boxes. They are restricted to
            // calculationRoomIds only when that collection is non-empty.
            var sourceRooms = allSourceRooms
                .Where(r => r.BoxMin != null && r.BoxMax != null && !IsLoggiaName(r.RoomName))
                .Where(r => calculationRoomIds == null || calculationRoomIds.Count == 0 || calculationRoomIds.Contains(r.RoomId))
                .ToList();
            // Loggias are taken from all rooms and are not limited by calculationRoomIds.
            var loggias = allSourceRooms
                .Where(r => IsLoggiaName(r.RoomName) && r.BoxMin != null && r.BoxMax != null);
            foreach (var loggia in loggias)
            {
                int floorIndex = RoomCollectorService.FloorIndex(loggia.LevelName);
                var levelWalls = walls
                    .Where(w => string.Equals(w.LevelName ?? string.Empty, loggia.LevelName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                XYZ expandedMin;
                XYZ expandedMax;
                // If expansion to wall axes fails, the raw room box is used.
                if (!TryExpandRoomBoxToWallAxes(loggia, levelWalls, out expandedMin, out expandedMax))
                {
                    expandedMin = loggia.BoxMin;
                    expandedMax = loggia.BoxMax;
                }

                double widthX = expandedMax.X - expandedMin.X;
                double widthY = expandedMax.Y - expandedMin.Y;
                // A loggia that is long in X, or square, has its depth measured in Y and probes
                // toward west and east.
                bool emitWestEast = widthY <= widthX;
                double dominant;
                if (emitWestEast)
                {
                    double outerCoordA;
                    // The return value is ignored; only the out values are used, and both are
                    // added to the expanded span to form the depth.
                    FindBoundaryAxis(levelWalls, verticalWalls: false, loggia.BoxMin.Y, loggia.BoxMin.X, loggia.BoxMax.X, outsideIsNegative: true, out outerCoordA);
                    double outerCoordB;
                    FindBoundaryAxis(levelWalls, verticalWalls: false, loggia.BoxMax.Y, loggia.BoxMin.X, loggia.BoxMax.X, outsideIsNegative: false, out outerCoordB);
                    // For an expanded span of 1.5 m with out values worth 0.1 m each, the depth is
                    // 1.7 m.
                    dominant = (expandedMax.Y + outerCoordB) - (expandedMin.Y - outerCoordA);
                }
                else
                {
                    double outerCoordA;
                    double outerCoordB;
                    FindBoundaryAxis(levelWalls, verticalWalls: true, loggia.BoxMin.X, loggia.BoxMin.Y, loggia.BoxMax.Y, outsideIsNegative: true, out outerCoordA);
                    FindBoundaryAxis(levelWalls, verticalWalls: true, loggia.BoxMax.X, loggia.BoxMin.Y, loggia.BoxMax.Y, outsideIsNegative: false, out outerCoordB);
                    dominant = (expandedMax.X + outerCoordB) - (expandedMin.X - outerCoordA);
                }

                double dominantM = RevitUnitService.ToMeters(dominant);
                // These are rough level bounds from every wall endpoint on the level. A level
                // without walls falls back to the expanded box.
                double roughLevelMinX = levelWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).X, w.Line.GetEndPoint(1).X }).DefaultIfEmpty(expandedMin.X).Min();
                double roughLevelMaxX = levelWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).X, w.Line.GetEndPoint(1).X }).DefaultIfEmpty(expandedMax.X).Max();
                double roughLevelMinY = levelWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).Y, w.Line.GetEndPoint(1).Y }).DefaultIfEmpty(expandedMin.Y).Min();
                double roughLevelMaxY = levelWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).Y, w.Line.GetEndPoint(1).Y }).DefaultIfEmpty(expandedMax.Y).Max();
                var chain = BuildLoggiaDepthDimensions(
                    new List<PlanLabel> { loggia },
                    levelWalls,
                    roughLevelMinX,
                    roughLevelMinY,
                    roughLevelMaxX,
                    roughLevelMaxY).FirstOrDefault();
                // When a depth chain is built for this single loggia, its length replaces the
                // span-based depth.
                if (chain != null)
                    dominantM = RevitUnitService.ToMeters(Math.Abs(chain.TEnd - chain.TStart));
                // The depth must lie between GridWallProximityM and 4.0 m. If it does not, the
                // smaller box side is tried, so a 5.2 m chain on a box measuring 6 m by 1.6 m
                // falls back to 1.6 m; a loggia failing both tests is skipped.
                if (dominantM < GridWallProximityM || dominantM > 4.0)
                    dominantM = RevitUnitService.ToMeters(Math.Min(widthX, widthY));
                if (dominantM < GridWallProximityM || dominantM > 4.0)
                    continue;

                // The probe line runs through the middle of the box along its long axis, starting
                // at each box edge with the outward unit vector.
                double lineCoord = emitWestEast
                    ? (expandedMin.Y + expandedMax.Y) / 2.0
                    : (expandedMin.X + expandedMax.X) / 2.0;
                var lineVectors = emitWestEast
                    ? new[]
                    {
                        Tuple.Create(new XYZ(expandedMin.X, lineCoord, 0.0), -XYZ.BasisX),
                        Tuple.Create(new XYZ(expandedMax.X, lineCoord, 0.0), XYZ.BasisX)
                    }
                    : new[]
                    {
                        Tuple.Create(new XYZ(lineCoord, expandedMin.Y, 0.0), -XYZ.BasisY),
                        Tuple.Create(new XYZ(lineCoord, expandedMax.Y, 0.0), XYZ.BasisY)
                    };

                foreach (var lv in lineVectors)
                {
                    // Probe slightly outside the loggia box to find the room adjacent to it.
                    PlanLabel adjacentRoom = null;
                    XYZ probe = null;
                    // Tries three outward distances. The first room, in list order, whose box and
                    // real boundary both contain the probe wins.
                    foreach (double probeDistanceM in new[] { MinExteriorWallLengthM, 0.45, 0.75 })
                    {
                        probe = lv.Item1 + lv.Item2 * RevitUnitService.FromMeters(probeDistanceM);
                        adjacentRoom = sourceRooms.FirstOrDefault(r =>
                            string.Equals(r.LevelName ?? string.Empty, loggia.LevelName ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                            probe.X >= r.BoxMin.X && probe.X <= r.BoxMax.X &&
                            probe.Y >= r.BoxMin.Y && probe.Y <= r.BoxMax.Y &&
                            IsPointInsideActualRoom(r, probe, sourceToHost));
                        if (adjacentRoom != null)
                            break;
                    }
                    // If no valid room is found at any distance, no wall is emitted for this end.
                    if (adjacentRoom == null || adjacentRoom.RoomId == ElementId.InvalidElementId)
                        continue;

                    // The wall is centred on the probe point, not on the wall axis, and extends by
                    // half the depth in each direction.
                    XYZ halfDepth = (emitWestEast ? XYZ.BasisY : XYZ.BasisX) * RevitUnitService.FromMeters(dominantM / 2.0);
                    XYZ wallStart = probe - halfDepth;
                    XYZ wallEnd = probe + halfDepth;
                    // The wall belongs to the neighbouring room but has Origin LOGGIA, so later
                    // LOGGIA passes see it. Its height is the room's height only when that exceeds
                    // GridWallProximityM, and 0 otherwise.
                    result.Add(new GostEnvelopeElementDto
                    {
                        LevelName = loggia.LevelName,
                        FloorIndex = floorIndex,
                        Kind = EnvelopeClassifier.OuterWallCode,
                        Origin = "LOGGIA",
                        Start = wallStart,
                        End = wallEnd,
                        WidthM = dominantM,
                        HeightM = adjacentRoom.HeightM > GridWallProximityM ? adjacentRoom.HeightM : 0.0,
                        RoomId = adjacentRoom.RoomId
                    });
                }
            }
        }

        /// <summary>
        /// Maps the host point back into source coordinates through the inverse transform, or
        /// identity when there is no transform. It then asks Revit's Room.IsPointInRoom, and any
        /// exception counts as outside.
        /// </summary>
        private static bool IsPointInsideActualRoom(PlanLabel label, XYZ hostPoint, Transform sourceToHost)
        {
            if (label?.SourceRoom == null || hostPoint == null)
                return false;

            var inverse = sourceToHost?.Inverse ?? Transform.Identity;
            var sourcePoint = inverse.OfPoint(hostPoint);
            var locationPoint = label.SourceRoom.Location as LocationPoint;
            double? elevation = locationPoint?.Point?.Z;
            // Because ?? binds looser than +, the GridWallProximityM offset is added only when the
            // location point has no Z, which lifts a level-elevation point above the floor.
            double z = elevation ?? (label.SourceRoom.Level?.Elevation ?? 0.0) + RevitUnitService.FromMeters(GridWallProximityM);
            try
            {
                return label.SourceRoom.IsPointInRoom(new XYZ(sourcePoint.X, sourcePoint.Y, z));
            }
            catch
            {
                return false;
            }
        }
    }
}
