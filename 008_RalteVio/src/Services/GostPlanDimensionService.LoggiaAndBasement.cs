/*
 * Appends outer-wall, window and exterior-door envelope entries to a caller-owned result list for
 * two special cases: loggias and below-ground cleaning-equipment rooms. EmitLoggiaRearWall finds
 * the interior room behind a loggia by probing points beyond the loggia box and records a wall
 * along its rear edge. EmitLoggiaRearOpenings records each window or door that joins a loggia to a
 * heated room, then calls EnsureLoggiaRearWallForOpening. That method adds a rear wall only if the
 * list holds no LOGGIA outer wall of that orientation for the room, so entries already in the list
 * suppress it. EmitBasementRoomEnvelope records all four box sides of each matching underground
 * room.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public partial class GostPlanDimensionService
{
    private static void EmitLoggiaRearWall(Document sourceDocument, Transform sourceToHost, PlanLabel loggia,
        IReadOnlyList<ExtWall> floorWalls, XYZ min, XYZ max, bool depthAlongY, List<GostEnvelopeElementDto> result,
        IReadOnlyCollection<ElementId> calculationRoomIds)
    {
        // Overall X/Y extent of the floor's wall endpoints; with no walls each bound falls back to
        // the loggia box, so that side's gap becomes zero.
        double wallMinX = floorWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).X, w.Line.GetEndPoint(1).X })
            .DefaultIfEmpty(min.X).Min();
        double wallMaxX = floorWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).X, w.Line.GetEndPoint(1).X })
            .DefaultIfEmpty(max.X).Max();
        double wallMinY = floorWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).Y, w.Line.GetEndPoint(1).Y })
            .DefaultIfEmpty(min.Y).Min();
        double wallMaxY = floorWalls.SelectMany(w => new[] { w.Line.GetEndPoint(0).Y, w.Line.GetEndPoint(1).Y })
            .DefaultIfEmpty(max.Y).Max();

        // The rear edge is on the min side when the gap from the box to the outermost wall on the
        // max side is no larger than on the min side. Example along Y: walls span 0..20 and the
        // loggia spans 18..19.5; the max gap is 0.5 and the min gap is 18, so the rear is Y=18.
        // Ties pick the min side.
        bool depthMinSide = depthAlongY
            ? wallMaxY - max.Y <= min.Y - wallMinY
            : wallMaxX - max.X <= min.X - wallMinX;
        double wallDepthH = depthAlongY
            ? (depthMinSide ? min.Y : max.Y)
            : (depthMinSide ? min.X : max.X);

        // Candidate hosts are non-loggia rooms with positive area on the loggia's floor index,
        // restricted to calculationRoomIds when that set is non-empty.
        var interior = new FilteredElementCollector(sourceDocument)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(r => r.Area > 0 && !IsLoggiaName(r.Name))
            .Where(r => calculationRoomIds == null || calculationRoomIds.Count == 0
                                                   || calculationRoomIds.Contains(r.Id))
            .Where(r => RoomCollectorService.FloorIndex(r.Level?.Name) == RoomCollectorService.FloorIndex(loggia.LevelName))
            .ToList();

        Room host = null;
        // Offsets grow from the rear edge into the building (negative on the min side), ending
        // with GridRowOffsetM. The first offset whose point lands in a room wins, and within one
        // offset the first room in collector order wins.
        foreach (double offsetM in new[] { 0.2, 0.4, 0.7, 1.0, GridRowOffsetM })
        {
            double offsetFt = RevitUnitService.FromMeters(offsetM) * (depthMinSide ? -1.0 : 1.0);
            XYZ hostPoint = depthAlongY
                ? new XYZ((loggia.BoxMin.X + loggia.BoxMax.X) / 2, wallDepthH + offsetFt, 0)
                : new XYZ(wallDepthH + offsetFt, (loggia.BoxMin.Y + loggia.BoxMax.Y) / 2, 0);
            // The probe is built in host coordinates from the loggia box and mapped back with the
            // inverse transform, because IsPointInRoom is asked of source-document rooms; a null
            // transform means identity.
            XYZ probeSource = (sourceToHost?.Inverse ?? Transform.Identity).OfPoint(hostPoint);
            foreach (Room room in interior)
            {
                // Probe height is the room's location point Z, or else its level elevation (0
                // without a level) plus GridWallProximityM converted from meters.
                double zProbe = ((room.Location as LocationPoint)?.Point?.Z) ??
                                ((room.Level?.Elevation ?? 0) + RevitUnitService.FromMeters(GridWallProximityM));
                // A room whose point test throws is skipped, and the search moves to the next
                // room.
                try
                {
                    if (room.IsPointInRoom(new XYZ(probeSource.X, probeSource.Y, zProbe)))
                    {
                        host = room;
                        break;
                    }
                }
                catch
                {
                    // не важно
                }
            }

            if (host != null)
                break;
        }

        // Without a host room nothing is emitted for this loggia.
        if (host == null)
            return;

        // The segment lies on the rear coordinate and spans the loggia box across the depth axis
        // at Z 0. Its height comes from the host room's unbounded height.
        double lineLeft = depthAlongY ? loggia.BoxMin.X : loggia.BoxMin.Y;
        double lineRight = depthAlongY ? loggia.BoxMax.X : loggia.BoxMax.Y;
        XYZ start = depthAlongY ? new XYZ(lineLeft, wallDepthH, 0) : new XYZ(wallDepthH, lineLeft, 0);
        XYZ end = depthAlongY ? new XYZ(lineRight, wallDepthH, 0) : new XYZ(wallDepthH, lineRight, 0);

        result.Add(new GostEnvelopeElementDto
        {
            LevelName = loggia.LevelName,
            FloorIndex = RoomCollectorService.FloorIndex(loggia.LevelName),
            Kind = EnvelopeClassifier.OuterWallCode,
            Origin = "LOGGIA",
            Start = start,
            End = end,
            WidthM = RevitUnitService.ToMeters(start.DistanceTo(end)),
            HeightM = RevitUnitService.ToMeters(host.UnboundedHeight),
            RoomId = host.Id
        });
    }

    /// <summary>Окна и балконные двери между отапливаемым помещением и лоджией.</summary>
    private static void EmitLoggiaRearOpenings(Document sourceDocument, Transform sourceToHost,
        IReadOnlyList<ExtWall> walls, List<GostEnvelopeElementDto> result,
        IReadOnlyCollection<ElementId> calculationRoomIds)
    {
        // Duplicate wall ids keep the first entry, and a null list gives an empty map; the hosting
        // ExtWall supplies direction and the fallback width.
        var wallsById = (walls ?? []).GroupBy(w => RevitElementId.Int(w.Id)).ToDictionary(g => g.Key, g => g.First());
        // Labels are collected once here and shared by every EnsureLoggiaRearWallForOpening call
        // below.
        var roomLabels = CollectRoomLabels(sourceDocument, sourceToHost);
        foreach (BuiltInCategory category in new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors })
        {
            foreach (FamilyInstance instance in new FilteredElementCollector(sourceDocument).OfCategory(category)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                // Rooms are gathered from both sides for the default phase and for every phase.
                // Each getter is guarded separately, so one that throws does not drop the others.
                var rooms = new List<Room>();
                try
                {
                    if (instance.FromRoom != null) rooms.Add(instance.FromRoom);
                }
                catch
                {
                    // не важно
                }

                try
                {
                    if (instance.ToRoom != null) rooms.Add(instance.ToRoom);
                }
                catch
                {
                    // не важно
                }

                foreach (Phase phase in sourceDocument.Phases)
                {
                    try
                    {
                        Room room = instance.get_FromRoom(phase);
                        if (room != null) rooms.Add(room);
                    }
                    catch
                    {
                        // не важно
                    }

                    try
                    {
                        Room room = instance.get_ToRoom(phase);
                        if (room != null) rooms.Add(room);
                    }
                    catch
                    {
                        // не важно
                    }
                }

                // After deduplicating by id, the first loggia-named room and the first eligible
                // non-loggia room are paired; an opening lacking either is skipped.
                rooms = rooms.GroupBy(r => RevitElementId.Int(r.Id)).Select(g => g.First()).ToList();
                Room loggia = rooms.FirstOrDefault(r => IsLoggiaName(r.Name));
                Room heated = rooms.FirstOrDefault(r => !IsLoggiaName(r.Name) && (calculationRoomIds == null
                    || calculationRoomIds.Count == 0 || calculationRoomIds.Contains(r.Id)));
                if (heated == null || loggia == null)
                    continue;

                // Owner = wall hosting the opening.
                Element host = instance.Host;
                // The opening must be hosted by a Wall that appears in the walls list.
                if (!(host is Wall hostWall) ||
                    !wallsById.TryGetValue(RevitElementId.Int(hostWall.Id), out ExtWall last))
                    continue;

                // Named instance or type parameters are tried first; any non-positive result falls
                // back to the geometric resolvers, and openings still without size are dropped.
                double widthFt = ResolveNamedDimensionFeet(instance, "Ширина");
                double heightFt = ResolveNamedDimensionFeet(instance, "Высота");
                if (widthFt <= 0) widthFt = ResolveOpeningWidthFeet(instance, sourceToHost, last);
                if (heightFt <= 0) heightFt = ResolveOpeningHeightFeet(instance);
                if (widthFt <= 0 || heightFt <= 0)
                    continue;

                // Оконно-дверной блок категории OST_Doors считается окном.
                string fam = ((instance.Symbol?.FamilyName ?? string.Empty) + " "
                              + (instance.Symbol?.Name ?? string.Empty)).ToLowerInvariant();
                // Matched against the lowercased "family type" text, so a window-door block in the
                // door category gets the window code.
                bool isGlazing = fam.Contains("оконно-двер") || fam.Contains("оконно двер");

                XYZ openingCenter = InstanceCenter(instance, sourceToHost);
                XYZ wallDir = WallUnit(last.Line);
                if (openingCenter == null || wallDir == null)
                    continue;

                // The segment is centered on the opening along the host wall direction: a 3 ft
                // width spans 1.5 ft to each side of the center.
                XYZ offsetStart = openingCenter - wallDir * (widthFt / 2.0);
                XYZ offsetEnd = openingCenter + wallDir * (widthFt / 2.0);

                var opening = new GostEnvelopeElementDto
                {
                    LevelName = heated.Level?.Name,
                    FloorIndex = RoomCollectorService.FloorIndex(heated.Level?.Name),
                    Kind = category == BuiltInCategory.OST_Windows || isGlazing
                        ? EnvelopeClassifier.WindowCode
                        : EnvelopeClassifier.ExteriorDoorCode,
                    Origin = "LOGGIA",
                    Start = offsetStart,
                    End = offsetEnd,
                    WidthM = RevitUnitService.ToMeters(widthFt),
                    HeightM = RevitUnitService.ToMeters(heightFt),
                    RoomId = heated.Id
                };
                opening.SourceElementIds.Add(RevitElementId.Int(instance.Id));
                result.Add(opening);
                // Runs after every opening, so several openings in one wall leave a single rear
                // wall through the duplicate check.
                EnsureLoggiaRearWallForOpening(heated, loggia, last, walls, roomLabels, result);
            }
        }
    }

    /// <summary>Задняя стена лоджии для проёма между отапливаемым помещением и лоджией,
    /// если такой стены у помещения ещё нет.</summary>
    private static void EnsureLoggiaRearWallForOpening(Room heatedRoom, Room loggiaRoom, ExtWall hostWall,
        IReadOnlyList<ExtWall> walls, IReadOnlyList<PlanLabel> roomLabels, List<GostEnvelopeElementDto> result)
    {
        if (heatedRoom == null || loggiaRoom == null || hostWall?.Line == null)
            return;
        XYZ wallDir = WallUnit(hostWall.Line);
        if (wallDir == null)
            return;
        // Orientation is the dominant axis of the wall direction; a 45° wall (0.707, 0.707) counts
        // as along X.
        bool alongX = Math.Abs(wallDir.X) >= Math.Abs(wallDir.Y);

        // A LOGGIA outer wall of this room with the same dominant orientation already in the list
        // blocks a new one, whatever produced it.
        bool alreadyExists = result.Any(e =>
            e.RoomId == heatedRoom.Id
            && string.Equals(e.Kind, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(e.Origin, "LOGGIA", StringComparison.OrdinalIgnoreCase)
            && e.Start != null && e.End != null
            && (alongX
                ? Math.Abs(e.End.X - e.Start.X) >= Math.Abs(e.End.Y - e.Start.Y)
                : Math.Abs(e.End.Y - e.Start.Y) >= Math.Abs(e.End.X - e.Start.X)));
        if (alreadyExists)
            return;

        // The loggia's box comes from its plan label, matched by room id; without a label or box
        // no wall is added.
        PlanLabel loggia = (roomLabels ?? []).FirstOrDefault(r =>
            r.RoomId == loggiaRoom.Id && r.BoxMin != null && r.BoxMax != null);
        if (loggia == null)
            return;

        var levelWalls = (walls ?? []).Where(w =>
                string.Equals(w.LevelName ?? string.Empty, loggia.LevelName ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
            .ToList();
        XYZ min;
        XYZ max;
        // Wall-axis expansion is preferred; if it fails the raw label box is used.
        if (!TryExpandRoomBoxToWallAxes(loggia, levelWalls, out min, out max))
        {
            min = loggia.BoxMin;
            max = loggia.BoxMax;
        }

        // The line is placed at the host wall midpoint's cross coordinate and spans the loggia
        // extent along the wall's orientation.
        XYZ mid = (hostWall.Line.GetEndPoint(0) + hostWall.Line.GetEndPoint(1)) / 2;
        XYZ start = alongX ? new XYZ(min.X, mid.Y, 0) : new XYZ(mid.X, min.Y, 0);
        XYZ end = alongX ? new XYZ(max.X, mid.Y, 0) : new XYZ(mid.X, max.Y, 0);
        double widthM = RevitUnitService.ToMeters(start.DistanceTo(end));
        // Lengths under GridWallProximityM or over 15 m are rejected.
        if (widthM < GridWallProximityM || widthM > 15.0)
            return;

        result.Add(new GostEnvelopeElementDto
        {
            LevelName = heatedRoom.Level?.Name ?? loggia.LevelName,
            FloorIndex = RoomCollectorService.FloorIndex(heatedRoom.Level?.Name ?? loggia.LevelName),
            Kind = EnvelopeClassifier.OuterWallCode,
            Origin = "LOGGIA",
            Start = start,
            End = end,
            WidthM = widthM,
            HeightM = RevitUnitService.ToMeters(heatedRoom.UnboundedHeight),
            RoomId = heatedRoom.Id,
            AssignmentMethod = "loggia-opening-pair"
        });
    }

    /// <summary>Положительный размер из параметра экземпляра, иначе типа; 0, если не найден.</summary>
    private static double ResolveNamedDimensionFeet(FamilyInstance instance, string parameterName)
    {
        // The instance is checked before its type; the first double-valued parameter with a
        // positive value wins, and a null instance or type is skipped.
        foreach (Element element in new Element[] { instance, instance?.Symbol })
        {
            Parameter p = element?.LookupParameter(parameterName);
            if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                return p.AsDouble();
        }

        return 0;
    }

    /// <summary>ПУИ и уборочные ниже уровня земли: наружные стены по четырём сторонам помещения.</summary>
    private static void EmitBasementRoomEnvelope(Document sourceDocument, Transform sourceToHost,
        List<ExtWall> walls, List<GostEnvelopeElementDto> result)
    {
        var labels = CollectRoomLabels(sourceDocument, sourceToHost);
        foreach (PlanLabel room in labels)
        {
            string nameLower = (room.RoomName ?? string.Empty).ToLowerInvariant();
            // Room names are matched by lowercase substring.
            if (!nameLower.Contains("пуи") && !nameLower.Contains("уборочн"))
                continue;

            int floorIndex = RoomCollectorService.FloorIndex(room.LevelName);
            // Only negative floor indices pass.
            if (floorIndex >= 0) // над землёй → не подземное
                continue;
            // Labels without a box or a valid room id are skipped.
            if (room.BoxMin == null || room.BoxMax == null || room.RoomId == ElementId.InvalidElementId)
                continue;

            var levelWalls = walls.Where(w => string.Equals(w.LevelName ?? string.Empty,
                room.LevelName ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToList();
            XYZ min;
            XYZ max;
            if (!TryExpandRoomBoxToWallAxes(room, levelWalls, out min, out max))
            {
                min = room.BoxMin;
                max = room.BoxMax;
            }

            double widthM = RevitUnitService.ToMeters(max.X - min.X);
            double depthM = RevitUnitService.ToMeters(max.Y - min.Y);
            // Both box dimensions must reach GridWallProximityM, otherwise the room gets no
            // entries.
            if (widthM < GridWallProximityM || depthM < GridWallProximityM)
                continue;

            // Четыре стороны контура помещения.
            AddExtentNs(result, room, floorIndex, min, max, alongX: true, oppositeSide: false);
            AddExtentNs(result, room, floorIndex, min, max, alongX: true, oppositeSide: true);
            AddExtentNs(result, room, floorIndex, min, max, alongX: false, oppositeSide: false);
            AddExtentNs(result, room, floorIndex, min, max, alongX: false, oppositeSide: true);
        }
    }

    /// <summary>
    /// Emits one side of the box. alongX fixes Y at min or max and spans X; otherwise X is fixed
    /// and Y spans. Example: min (0,0), max (10,6), alongX with oppositeSide gives (0,6)–(10,6)
    /// with width 10 ft converted to meters. Height is kept only when the label height exceeds
    /// GridWallProximityM, else 0.
    /// </summary>
    private static void AddExtentNs(List<GostEnvelopeElementDto> result,
        PlanLabel room, int floorIndex, XYZ min, XYZ max, bool alongX, bool oppositeSide)
    {
        double fixedCoord = oppositeSide ? (alongX ? max.Y : max.X) : (alongX ? min.Y : min.X);
        XYZ start = alongX ? new XYZ(min.X, fixedCoord, 0) : new XYZ(fixedCoord, min.Y, 0);
        XYZ end = alongX ? new XYZ(max.X, fixedCoord, 0) : new XYZ(fixedCoord, max.Y, 0);
        double widthM = RevitUnitService.ToMeters(alongX ? (max.X - min.X) : (max.Y - min.Y));
        result.Add(new GostEnvelopeElementDto
        {
            LevelName = room.LevelName,
            FloorIndex = floorIndex,
            Kind = EnvelopeClassifier.OuterWallCode,
            Origin = "BASEMENT",
            Start = start,
            End = end,
            WidthM = widthM,
            HeightM = room.HeightM > GridWallProximityM ? room.HeightM : 0,
            RoomId = room.RoomId
        });
    }
}
