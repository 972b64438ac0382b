/*
 * Finds the exterior wall runs of rooms from their Revit boundary lines and turns each run into a
 * heat-loss envelope item. Analyze first gathers the straight boundary segments of all rooms,
 * because deciding whether a segment faces another room needs the full set. It then keeps a
 * segment if no segment of a different room matches it, or if its room is accepted by
 * EnvelopeClassifier.IsPuiBasement. Each kept segment produces an outer-wall item filed under its
 * room and a matching ExteriorWallSegmentDto that carries its geometry.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public class RoomBoundaryAnalyzer
{
    public EnvelopeAnalysisResult Analyze(IReadOnlyList<Room> rooms, IReadOnlyList<RoomDto> roomDtos, CalculationSettingsDto settings)
    {
        var result = new EnvelopeAnalysisResult();
        // ToDictionary throws if two DTOs share a RoomId. Rooms without a DTO still have their
        // segments collected, but those segments are dropped in the loop below.
        var dtoById = roomDtos.ToDictionary(r => r.RoomId);
        var segments = CollectBoundarySegments(rooms, dtoById);

        foreach (var seg in segments)
        {
            if (!dtoById.TryGetValue(seg.RoomId, out var roomDto))
            {
                continue;
            }

            // Adjacency is tested against the segments of every room, including rooms with no DTO,
            // so such a room can still hide a shared wall. In rooms that IsPuiBasement accepts,
            // every segment becomes an outer wall, shared or not.
            if (!EnvelopeClassifier.IsPuiBasement(roomDto) && HasAdjacentRoom(seg, segments))
            {
                continue;
            }

            // Width and area both start from the unrounded length. A 3.456 m run with height 2.8
            // gives WidthM 3.46 but AreaM2 9.68 (from 9.6768), not 9.69. An inside temperature of
            // 20 with -26 outside gives DeltaT 46.0. All surcharges are 0 here, with a total
            // factor of 1.
            var item = new EnvelopeItemDto
            {
                SourceElementId = seg.SourceElementId,
                ConstructionCode = EnvelopeClassifier.OuterWallCode,
                ConstructionName = "Наружная стена",
                Orientation = seg.Orientation,
                WidthM = Round2(RevitUnitService.ToMeters(seg.LengthFeet)),
                HeightM = Round2(roomDto.HeightM),
                AreaM2 = Round2(RevitUnitService.ToMeters(seg.LengthFeet) * roomDto.HeightM),
                K = EnvelopeClassifier.K(settings, EnvelopeClassifier.OuterWallCode),
                DeltaT = Round1(roomDto.TemperatureInside - settings.OutdoorTemperature),
                AddByOrientation = 0,
                AddByHeight = 0,
                AddByWind = 0,
                AddByTwoExternalWalls = 0,
                AddTotalCoefficient = 1
            };

            Add(result.ItemsByRoom, roomDto.RoomId, item);
            result.ExteriorWallSegments.Add(new ExteriorWallSegmentDto
            {
                RoomId = roomDto.RoomId,
                SourceWallId = seg.SourceElementId,
                Start = seg.Start,
                End = seg.End,
                MidPoint = seg.MidPoint,
                Orientation = seg.Orientation,
                WidthM = item.WidthM,
                HeightM = item.HeightM
            });
        }

        return result;
    }

    private static List<BoundaryInfo> CollectBoundarySegments(
        IReadOnlyList<Room> rooms,
        Dictionary<ElementId, RoomDto> dtoById)
    {
        var options = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish,
            StoreFreeBoundaryFaces = true
        };

        var list = new List<BoundaryInfo>();

        foreach (var room in rooms)
        {
            var boundaries = room.GetBoundarySegments(options);
            if (boundaries == null)
            {
                continue;
            }

            foreach (var loop in boundaries)
            {
                foreach (var seg in loop)
                {
                    var curve = seg.GetCurve();
                    // Arcs and other non-line curves are skipped, as are lines shorter than 0.05
                    // feet (Revit internal units), so curved walls never produce items.
                    if (curve is not Line line || line.Length < 0.05)
                    {
                        continue;
                    }

                    var start = line.GetEndPoint(0);
                    var end = line.GetEndPoint(1);
                    var mid = (start + end) * 0.5;
                    var dir = (end - start).Normalize();
                    // The normal is the run direction turned 90° counterclockwise in plan: a run
                    // along +X gives (0, 1, 0). Orientation is taken from this normal.
                    var normal = new XYZ(-dir.Y, dir.X, 0);

                    list.Add(new BoundaryInfo
                    {
                        RoomId = room.Id,
                        SourceElementId = ResolveSourceElementId(seg),
                        Start = start,
                        End = end,
                        MidPoint = mid,
                        LengthFeet = line.Length,
                        Orientation = EnvelopeClassifier.OrientationFromVector(normal.X, normal.Y)
                    });
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Two segments of different rooms count as neighbours when they share a source element (or
    /// either has no valid one), and either their midpoints lie within 1.2 feet or they overlap
    /// along a common line. Every call scans all segments.
    /// </summary>
    private static bool HasAdjacentRoom(BoundaryInfo current, IReadOnlyList<BoundaryInfo> all)
    {
        foreach (var other in all)
        {
            if (other.RoomId == current.RoomId)
            {
                continue;
            }

            // Two different valid ids rule the pair out. An invalid id on either side leaves the
            // decision to the geometric tests.
            if (current.SourceElementId != ElementId.InvalidElementId &&
                other.SourceElementId != ElementId.InvalidElementId &&
                RevitElementId.Int(current.SourceElementId) != RevitElementId.Int(other.SourceElementId))
            {
                continue;
            }

            if (current.MidPoint.DistanceTo(other.MidPoint) < 1.2)
            {
                return true;
            }

            if (SegmentsOverlap(current, other))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SegmentsOverlap(BoundaryInfo a, BoundaryInfo b)
    {
        var v1 = a.End - a.Start;
        var v2 = b.End - b.Start;
        if (v1.GetLength() < 0.01 || v2.GetLength() < 0.01)
        {
            return false;
        }

        var d1 = v1.Normalize();
        var d2 = v2.Normalize();
        // The absolute dot product accepts either direction, so runs traced in opposite senses
        // still match. The 0.96 limit allows about 16° between them.
        if (Math.Abs(d1.DotProduct(d2)) < 0.96)
        {
            return false;
        }

        var distLine = DistancePointToLine2D(b.MidPoint, a.Start, d1);
        // Only b's midpoint is tested, against a's infinite line, within 0.8 feet.
        if (distLine > 0.8)
        {
            return false;
        }

        var aLen = v1.GetLength();
        var t0 = (b.Start - a.Start).DotProduct(d1);
        var t1 = (b.End - a.Start).DotProduct(d1);
        var tMin = Math.Min(t0, t1);
        var tMax = Math.Max(t0, t1);
        // Projects b onto a's line as [tMin, tMax] and requires a real overlap with [0, aLen];
        // segments that only touch end to end or lie apart do not count.
        return Math.Min(aLen, tMax) - Math.Max(0.0, tMin) > 0.01;
    }

    /// <summary>
    /// dir must be a unit vector for t to be a length. The distance ignores Z, so segments stacked
    /// at different heights can still count as close.
    /// </summary>
    private static double DistancePointToLine2D(XYZ p, XYZ origin, XYZ dir)
    {
        var t = (p - origin).DotProduct(dir);
        var proj = origin + dir * t;
        return new XYZ(p.X - proj.X, p.Y - proj.Y, 0).GetLength();
    }

    /// <summary>
    /// LinkElementId is read by reflection. A missing property yields null, and any exception is
    /// swallowed. Only a valid id from it replaces the segment's ElementId, and a null ElementId
    /// becomes InvalidElementId.
    /// </summary>
    private static ElementId ResolveSourceElementId(BoundarySegment segment)
    {
        var direct = segment.ElementId;
        try
        {
            var prop = segment.GetType().GetProperty("LinkElementId");
            if (prop?.GetValue(segment) is ElementId linked && linked != null)
            {
                if (linked != ElementId.InvalidElementId)
                {
                    return linked;
                }
            }
        }
        catch
        {
            // ignore
        }

        return direct ?? ElementId.InvalidElementId;
    }

    private static void Add(Dictionary<ElementId, List<EnvelopeItemDto>> map, ElementId id, EnvelopeItemDto item)
    {
        if (!map.TryGetValue(id, out var list))
        {
            list = map[id] = new List<EnvelopeItemDto>();
        }

        list.Add(item);
    }

    /// <summary>
    /// Ties round away from zero: Round1(0.25) is 0.3 and Round2(0.125) is 0.13.
    /// </summary>
    private static double Round1(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

    private static double Round2(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A per-segment working record whose points and LengthFeet stay in Revit internal feet until
    /// Analyze converts them.
    /// </summary>
    private class BoundaryInfo
    {
        public ElementId RoomId = null!;
        public ElementId SourceElementId = null!;
        public XYZ Start = null!;
        public XYZ End = null!;
        public XYZ MidPoint = null!;
        public double LengthFeet;
        public string Orientation = "";
    }
}
