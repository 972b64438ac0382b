/*
 * Builds a snapshot index of the walls in each Revit link returned by `LinkedModelService`,
 * skipping links with no document and walls with no location curve. Each wall's curve and bounding
 * box are converted into host coordinates, and the wall is keyed by the link's UniqueId joined to
 * the wall's UniqueId. Key lookups return the wall, its link, its document or its transform.
 * `FindByBoundary` picks the level-compatible linked wall whose centerline or either face shares
 * the most length with a room boundary curve. That shared length is measured by splitting curves
 * into line segments and summing collinear projected overlaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public class LinkedWallIndex
{
    /// <summary>
    /// One entry per link that had a document, each holding that link's wall records;
    /// `FindByBoundary` scans these in insertion order.
    /// </summary>
    private readonly List<LinkInfo> _links;
    /// <summary>
    /// Keys compare case-insensitively, and a repeated key keeps only the last record written,
    /// while every record stays in its link's `Records` list.
    /// </summary>
    private readonly Dictionary<string, WallRecord> _recordsByKey;
    private readonly double _toleranceFeet;
    private readonly LevelNormalizationService _levelNormalizer;

    /// <summary>
    /// Builds a new list on every access, in the same order as `_links`.
    /// </summary>
    public IReadOnlyList<RevitLinkInstance> Links => _links.Select(l => l.Link).ToList();

    public LinkedWallIndex(Document hostDocument, ExteriorWallTypeSettings settings)
    {
        _links = new List<LinkInfo>();
        _recordsByKey = new Dictionary<string, WallRecord>(StringComparer.OrdinalIgnoreCase);
        _levelNormalizer = new LevelNormalizationService();
        // The millimetre tolerance is floored at 10 mm and converted at 304.8 mm per foot. With no
        // settings it is 100 mm, about 0.328 ft. A setting of 5 mm becomes 10 mm, about 0.0328 ft.
        _toleranceFeet = Math.Max(10.0, settings?.ToleranceMm ?? 100.0) / 304.8;

        var linkService = new LinkedModelService();
        foreach (var link in linkService.GetLoadedLinks(hostDocument))
        {
            var linkDoc = link.GetLinkDocument();
            if (linkDoc == null)
                continue;

            // A null link transform is treated as identity, so link coordinates are used as host
            // coordinates.
            var toHost = link.GetTotalTransform() ?? Transform.Identity;
            var toLink = toHost.Inverse;

            var linkInfo = new LinkInfo
            {
                Link = link,
                LinkDocument = linkDoc,
                ToHost = toHost,
                ToLink = toLink,
                Records = new List<WallRecord>()
            };

            var walls = new FilteredElementCollector(linkDoc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .OfType<Wall>();

            foreach (var wall in walls)
            {
                var location = wall.Location as LocationCurve;
                var linkedCurve = location?.Curve;
                if (linkedCurve == null)
                    continue;

                // Curves are moved into host coordinates once here, so host room boundaries can be
                // compared against them directly.
                var hostCurve = linkedCurve.CreateTransformed(toHost);
                var key = GlobalKey(link, wall);
                // Width is floored at the tolerance, so the face offsets used in matching are
                // never closer than half the tolerance to the centerline.
                var record = new WallRecord
                {
                    LinkInfo = linkInfo,
                    Wall = wall,
                    WallUniqueId = wall.UniqueId,
                    GlobalKey = key,
                    HostCurve = hostCurve,
                    WidthFeet = Math.Max(wall.Width, _toleranceFeet),
                    HostBoundingBox = GetHostBoundingBox(wall, toHost),
                    NormalizedBaseLevelName = GetNormalizedWallLevel(wall)
                };

                linkInfo.Records.Add(record);
                _recordsByKey[key] = record;
            }

            _links.Add(linkInfo);
        }
    }

    /// <summary>
    /// Blank or unknown keys return null, as do `GetDocument` and `GetLink`.
    /// </summary>
    public Wall GetWall(string globalKey)
    {
        if (string.IsNullOrWhiteSpace(globalKey))
            return null;
        return _recordsByKey.TryGetValue(globalKey, out var record) ? record.Wall : null;
    }

    /// <summary>
    /// A miss returns identity rather than null, so callers cannot tell an unknown key from a link
    /// with no offset.
    /// </summary>
    public Transform GetToHost(string globalKey)
    {
        if (string.IsNullOrWhiteSpace(globalKey))
            return Transform.Identity;
        return _recordsByKey.TryGetValue(globalKey, out var record) ? record.LinkInfo.ToHost : Transform.Identity;
    }

    public Document GetDocument(string globalKey)
    {
        if (string.IsNullOrWhiteSpace(globalKey))
            return null;
        return _recordsByKey.TryGetValue(globalKey, out var record) ? record.LinkInfo.LinkDocument : null;
    }

    public RevitLinkInstance GetLink(string globalKey)
    {
        if (string.IsNullOrWhiteSpace(globalKey))
            return null;
        return _recordsByKey.TryGetValue(globalKey, out var record) ? record.LinkInfo.Link : null;
    }

    public string GetLinkName(string globalKey)
    {
        var link = GetLink(globalKey);
        return link?.Name;
    }

    /// <summary>
    /// Returns null for null input, or when no level-compatible wall overlaps the boundary by at
    /// least the larger of the tolerance and 0.05 ft.
    /// </summary>
    public LinkedWallMatch FindByBoundary(Curve boundaryCurve, Room room, RevitLinkInstance preferredLink = null)
    {
        if (boundaryCurve == null || room == null)
            return null;

        var normalizedRoomLevel = _levelNormalizer.NormalizeLevelName(room.Level?.Name);
        var boundaryMidpoint = EvaluateMidpoint(boundaryCurve);

        // With a preferred link, only walls from the link with the same integer element id are
        // considered; otherwise all links are searched.
        var candidates = _links
            .Where(l => preferredLink == null || RevitElementId.Int(l.Link.Id) == RevitElementId.Int(preferredLink.Id))
            .SelectMany(l => l.Records);

        WallRecord best = null;
        var bestOverlap = 0.0;

        foreach (var record in candidates)
        {
            if (!IsLevelCompatible(record, normalizedRoomLevel, boundaryMidpoint))
                continue;

            var overlap = GetBestBoundaryOverlap(boundaryCurve, record);
            // The strict comparison keeps the first record found when overlaps tie.
            if (overlap > bestOverlap)
            {
                bestOverlap = overlap;
                best = record;
            }
        }

        if (best == null || bestOverlap < Math.Max(_toleranceFeet, 0.05))
            return null;

        // The reported overlap is capped at the boundary's own length.
        return new LinkedWallMatch
        {
            Key = best.GlobalKey,
            Link = best.LinkInfo.Link,
            LinkDocument = best.LinkInfo.LinkDocument,
            ToHost = best.LinkInfo.ToHost,
            Wall = best.Wall,
            LinkName = best.LinkInfo.Link.Name,
            LinkedWallUniqueId = best.WallUniqueId,
            LinkedWallTypeName = best.Wall.WallType?.Name,
            OverlapLengthFeet = Math.Min(bestOverlap, boundaryCurve.Length),
            ToleranceFeet = _toleranceFeet
        };
    }

    /// <summary>
    /// The boundary may follow the wall's centerline or either face, so the largest of the three
    /// shared lengths is used. Faces are skipped when the half width is 0.001 ft or less.
    /// </summary>
    private double GetBestBoundaryOverlap(Curve boundaryCurve, WallRecord record)
    {
        if (boundaryCurve == null || record?.HostCurve == null)
            return 0.0;

        var centerOverlap = SharedLength(boundaryCurve, record.HostCurve, _toleranceFeet);
        var halfWidth = Math.Max(0.0, record.WidthFeet) / 2.0;
        if (halfWidth > 0.001)
        {
            centerOverlap = Math.Max(centerOverlap, SharedLength(boundaryCurve, OffsetCurveInXY(record.HostCurve, halfWidth), _toleranceFeet));
            centerOverlap = Math.Max(centerOverlap, SharedLength(boundaryCurve, OffsetCurveInXY(record.HostCurve, -halfWidth), _toleranceFeet));
        }

        return centerOverlap;
    }

    /// <summary>
    /// A null link or wall leaves its side of the colon empty.
    /// </summary>
    public static string GlobalKey(RevitLinkInstance link, Wall wall)
    {
        return $"{link?.UniqueId}:{wall?.UniqueId}";
    }

    /// <summary>
    /// Reads the level from the wall's base constraint; when the id is invalid, null is passed to
    /// the normalizer.
    /// </summary>
    private string GetNormalizedWallLevel(Wall wall)
    {
        var param = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
        var levelId = param?.AsElementId() ?? ElementId.InvalidElementId;
        var levelName = levelId != ElementId.InvalidElementId ? wall.Document.GetElement(levelId)?.Name : null;
        return _levelNormalizer.NormalizeLevelName(levelName);
    }

    /// <summary>
    /// Elevation is checked first: the boundary midpoint's Z must lie within the wall's host box
    /// widened by 1 ft each way. For a box spanning Z 10 to 20, a midpoint at 9.5 passes. Otherwise
    /// levels are compared by normalized name, and a blank name on either side counts as
    /// compatible.
    /// </summary>
    private bool IsLevelCompatible(WallRecord record, string normalizedRoomLevel, XYZ boundaryMidpoint)
    {
        if (record.HostBoundingBox != null && boundaryMidpoint != null)
        {
            if (boundaryMidpoint.Z >= record.HostBoundingBox.Min.Z - 1.0 &&
                boundaryMidpoint.Z <= record.HostBoundingBox.Max.Z + 1.0)
                return true;
        }

        if (string.IsNullOrWhiteSpace(normalizedRoomLevel) || string.IsNullOrWhiteSpace(record.NormalizedBaseLevelName))
            return true;

        return string.Equals(record.NormalizedBaseLevelName, normalizedRoomLevel, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All eight corners are transformed because a rotated link moves the extremes; the result is
    /// an axis-aligned box enclosing them in host coordinates.
    /// </summary>
    private static BoundingBoxXYZ GetHostBoundingBox(Element element, Transform toHost)
    {
        var box = element?.get_BoundingBox(null);
        if (box == null)
            return null;

        var p = new[]
        {
            new XYZ(box.Min.X, box.Min.Y, box.Min.Z),
            new XYZ(box.Min.X, box.Min.Y, box.Max.Z),
            new XYZ(box.Min.X, box.Max.Y, box.Min.Z),
            new XYZ(box.Min.X, box.Max.Y, box.Max.Z),
            new XYZ(box.Max.X, box.Min.Y, box.Min.Z),
            new XYZ(box.Max.X, box.Min.Y, box.Max.Z),
            new XYZ(box.Max.X, box.Max.Y, box.Min.Z),
            new XYZ(box.Max.X, box.Max.Y, box.Max.Z),
        }.Select(toHost.OfPoint).ToArray();

        return new BoundingBoxXYZ
        {
            Min = new XYZ(p.Min(p => p.X), p.Min(p => p.Y), p.Min(p => p.Z)),
            Max = new XYZ(p.Max(p => p.X), p.Max(p => p.Y), p.Max(p => p.Z))
        };
    }

    /// <summary>
    /// Uses normalized parameter 0.5; if evaluation throws, falls back to the middle tessellation
    /// point, or null when there is none.
    /// </summary>
    private static XYZ EvaluateMidpoint(Curve curve)
    {
        try
        {
            return curve.Evaluate(0.5, true);
        }
        catch
        {
            var tess = curve.Tessellate();
            return tess == null || tess.Count == 0 ? null : tess[tess.Count / 2];
        }
    }

    /// <summary>
    /// Each segment of `a` adds only its single best overlap with any segment of `b`, so the result
    /// is not symmetric. A 10 ft line against two collinear 4 ft pieces inside it yields 4, not 8.
    /// </summary>
    internal static double SharedLength(Curve a, Curve b, double tolerance)
    {
        var alines = ToLines(a);
        var blines = ToLines(b);
        double total = 0;
        foreach (var al in alines)
        {
            double best = 0;
            foreach (var bl in blines)
                best = Math.Max(best, SharedLineLength(al, bl, tolerance));
            total += best;
        }
        return total;
    }

    /// <summary>
    /// Lines pass through unchanged; other curves are tessellated, dropping segments of 0.001 ft or
    /// less. A null tessellation yields an empty list.
    /// </summary>
    internal static List<Line> ToLines(Curve curve)
    {
        var lines = new List<Line>();
        var line = curve as Line;
        if (line != null)
        {
            lines.Add(line);
            return lines;
        }

        var tess = curve.Tessellate();
        if (tess == null)
            return lines;

        for (var i = 1; i < tess.Count; i++)
        {
            if (tess[i - 1].DistanceTo(tess[i]) > 0.001)
                lines.Add(Line.CreateBound(tess[i - 1], tess[i]));
        }

        return lines;
    }

    /// <summary>
    /// Tries an offset in the XY plane first; if that fails or returns null, a line is shifted
    /// along its left-hand perpendicular in XY, and any other curve is returned unchanged.
    /// </summary>
    internal static Curve OffsetCurveInXY(Curve curve, double offsetFeet)
    {
        try
        {
            var offset = curve.CreateOffset(offsetFeet, XYZ.BasisZ);
            if (offset != null)
                return offset;
        }
        catch
        {
        }

        var line = curve as Line;
        if (line == null)
            return curve;

        var normal = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
        var perpendicular = new XYZ(-normal.Y, normal.X, 0.0);
        return Line.CreateBound(
            line.GetEndPoint(0) + perpendicular * offsetFeet,
            line.GetEndPoint(1) + perpendicular * offsetFeet);
    }

    /// <summary>
    /// Segments must be longer than 0.001 ft and parallel or antiparallel (absolute cosine at least
    /// 0.96). The midpoint of `b` must also lie within tolerance plus 0.15 ft of `a`'s infinite
    /// line in plan.
    /// </summary>
    private static double SharedLineLength(Line a, Line b, double tolerance)
    {
        var dirA = a.GetEndPoint(1) - a.GetEndPoint(0);
        var dirB = b.GetEndPoint(1) - b.GetEndPoint(0);
        var lenA = dirA.GetLength();
        var lenB = dirB.GetLength();
        if (lenA < 0.001 || lenB < 0.001)
            return 0;

        var unitA = dirA.Normalize();
        var unitB = dirB.Normalize();
        if (Math.Abs(unitA.DotProduct(unitB)) < 0.96)
            return 0;

        var midB = b.Evaluate(0.5, true);
        var distance = DistancePointToLine2D(midB, a.GetEndPoint(0), unitA);
        if (distance > tolerance + 0.15)
            return 0;

        // Projects `b` onto `a`'s axis and clips the result to 0 through `lenA`. With `lenA` = 10
        // and `b` projecting to 8 through 14, the overlap is min(10, 14) − max(0, 8) = 2.
        var b0 = (b.GetEndPoint(0) - a.GetEndPoint(0)).DotProduct(unitA);
        var b1 = (b.GetEndPoint(1) - a.GetEndPoint(0)).DotProduct(unitA);
        var lo = Math.Min(b0, b1);
        var hi = Math.Max(b0, b1);
        return Math.Max(0, Math.Min(lenA, hi) - Math.Max(0, lo));
    }

    /// <summary>
    /// The projection is done in 3D, but only the X and Y parts of the remainder are measured, so
    /// height differences are ignored.
    /// </summary>
    internal static double DistancePointToLine2D(XYZ p, XYZ origin, XYZ dir)
    {
        var ap = p - origin;
        var projection = origin + dir * ap.DotProduct(dir);
        return new XYZ(p.X - projection.X, p.Y - projection.Y, 0.0).GetLength();
    }

    /// <summary>
    /// Per-link data shared by all of that link's wall records.
    /// </summary>
    private class LinkInfo
    {
        public RevitLinkInstance Link;
        public Document LinkDocument;
        public Transform ToHost;
        public Transform ToLink;
        public List<WallRecord> Records;
    }

    /// <summary>
    /// Precomputed host-space data for one linked wall, used by matching without touching the link
    /// again.
    /// </summary>
    private class WallRecord
    {
        public LinkInfo LinkInfo;
        public Wall Wall;
        public string WallUniqueId;
        public string GlobalKey;
        public Curve HostCurve;
        public double WidthFeet;
        public BoundingBoxXYZ HostBoundingBox;
        public string NormalizedBaseLevelName;
    }
}

/// <summary>
/// Result of `FindByBoundary`; `ToleranceFeet` carries the tolerance the index used for the match.
/// </summary>
public class LinkedWallMatch
{
    public string Key { get; set; }
    public RevitLinkInstance Link { get; set; }
    public Document LinkDocument { get; set; }
    public Transform ToHost { get; set; }
    public Wall Wall { get; set; }
    public string LinkName { get; set; }
    public string LinkedWallUniqueId { get; set; }
    public string LinkedWallTypeName { get; set; }
    public double OverlapLengthFeet { get; set; }
    public double ToleranceFeet { get; set; }
}
