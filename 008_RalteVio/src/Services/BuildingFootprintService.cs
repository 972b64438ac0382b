using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// The outline of the building on each level, from the sketches of the linked floor slabs: a slab edge is on the
/// outline when a short step to one side lies on a slab of the level and the step to the other side on none, so
/// slabs that meet, and room floors across an inner wall, hide the edges they share. A linked wall is exterior
/// where its line or one of its faces runs along the outline.
/// </summary>
public class BuildingFootprintService
{
    /// <summary>The step to each side of a slab edge, 0.6 m: wider than an inner wall.</summary>
    private static readonly double ProbeFeet = RevitUnitService.FromMeters(0.6);

    private readonly Dictionary<string, Footprint> _footprints = new Dictionary<string, Footprint>(StringComparer.OrdinalIgnoreCase);
    private readonly double _toleranceFeet;

    public List<string> Diagnostics { get; } = new List<string>();

    public BuildingFootprintService(LinkedGeometryIndex index, ExteriorWallTypeSettings settings)
    {
        // The tolerance of the wall index (ExteriorWallTypeSettings.ToleranceMm, at least 10 mm): the length of
        // outline left uncovered that CreateClosureDiagnostics overlooks.
        _toleranceFeet = RevitUnitService.FromMillimeters(Math.Max(10.0, settings?.ToleranceMm ?? 100.0));
        foreach (var level in (index?.Floors ?? new List<LinkedFloorGeometryInfo>()).GroupBy(f => f.NormalizedLevelName ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            var slabs = level.Select(floor => (Floor: floor, Edges: HostEdges(floor))).Where(slab => slab.Edges.Count > 0).ToList();
            var footprint = new Footprint { LevelName = level.Key };
            foreach (var (floor, edges) in slabs)
            {
                foreach (var edge in edges.Where(edge => IsOutlineEdge(edge, slabs.Select(s => s.Edges))))
                {
                    footprint.Segments.Add(new FootprintSegment
                    {
                        Id = footprint.Segments.Count + 1,
                        LevelName = level.Key,
                        Curve = edge,
                        LengthFeet = edge.Length,
                        SourceFloorKey = floor.GlobalKey
                    });
                }
            }

            if (footprint.Segments.Count > 0)
                _footprints[level.Key] = footprint;
            Diagnostics.Add("Контур здания «" + level.Key + "»: плит с эскизом " + slabs.Count + " из " + level.Count() +
                            ", сегментов контура " + footprint.Segments.Count);
        }
    }

    /// <summary>The outline of the level (normalised name), or null when its slabs give none.</summary>
    public Footprint GetFootprint(string normalizedLevelName)
    {
        return normalizedLevelName != null && _footprints.TryGetValue(normalizedLevelName, out var footprint) ? footprint : null;
    }

    /// <summary>
    /// The outline segments the wall runs along, within the tolerance of its line or one of its faces, each marked
    /// matched by the wall; null when none or the level has no outline.
    /// </summary>
    public FootprintWallMatch MatchWall(string normalizedLevelName, LinkedWallGeometryInfo wall, double toleranceFeet)
    {
        var footprint = GetFootprint(normalizedLevelName);
        if (footprint == null || wall?.HostCurve == null)
            return null;

        double halfWidth = Math.Max(0.0, wall.WidthFeet) / 2.0;
        var matched = new List<FootprintSegment>();
        double overlap = 0;
        foreach (var segment in footprint.Segments)
        {
            double shared = new[] { 0.0, halfWidth, -halfWidth }
                .Max(offset => LinkedWallIndex.SharedLength(LinkedWallIndex.OffsetCurveInXY(wall.HostCurve, offset), segment.Curve, toleranceFeet));
            // As in LinkedWallIndex, less than 0.05 ft is a wall end touching the outline.
            if (shared < 0.05)
                continue;
            segment.MarkMatched(wall.GlobalKey, shared);
            matched.Add(segment);
            overlap += shared;
        }

        if (matched.Count == 0)
            return null;
        string ids = string.Join(",", matched.Select(s => s.Id));
        return new FootprintWallMatch
        {
            LinkedWallKey = wall.GlobalKey,
            LinkName = wall.Link?.Name,
            LinkedWallUniqueId = wall.LinkedWallUniqueId,
            LinkedWallTypeName = wall.LinkedWallTypeName,
            NormalizedLevelName = normalizedLevelName,
            OverlapLengthFeet = Math.Min(overlap, wall.HostCurve.Length),
            MatchedFootprintSegmentIds = ids,
            DetectionReason = $"Стена идёт по контуру здания «{normalizedLevelName}» на {RevitUnitService.ToMeters(overlap):0.00} м (сегменты контура {ids})"
        };
    }

    /// <summary>The outline segments that no matched wall covers along their length: there the contour stays open.</summary>
    public IEnumerable<string> CreateClosureDiagnostics()
    {
        return _footprints.Values.SelectMany(footprint => footprint.Segments
            .Where(segment => segment.LengthFeet - segment.MatchedLengthFeet > _toleranceFeet)
            .Select(segment => $"Контур здания «{footprint.LevelName}»: сегмент {segment.Id} длиной {RevitUnitService.ToMeters(segment.LengthFeet):0.00} м " +
                               $"покрыт наружными стенами на {RevitUnitService.ToMeters(segment.MatchedLengthFeet):0.00} м — контур не замкнут"));
    }

    /// <summary>The edges of the slab's sketch (all its loops) in host coordinates; none for a floor without a sketch.</summary>
    private static List<Line> HostEdges(LinkedFloorGeometryInfo floor)
    {
        var sketch = floor.LinkDocument?.GetElement(floor.Floor.SketchId) as Sketch;
        var edges = new List<Line>();
        foreach (CurveArray loop in sketch?.Profile ?? new CurveArrArray())
            foreach (Curve curve in loop)
                edges.AddRange(LinkedWallIndex.ToLines(curve.CreateTransformed(floor.ToHost ?? Transform.Identity)));
        return edges;
    }

    private static bool IsOutlineEdge(Line edge, IEnumerable<List<Line>> slabs)
    {
        var middle = edge.Evaluate(0.5, true);
        var side = new XYZ(-edge.Direction.Y, edge.Direction.X, 0).Normalize() * ProbeFeet;
        return slabs.Any(s => Contains(s, middle + side)) != slabs.Any(s => Contains(s, middle - side));
    }

    /// <summary>Even-odd in plan, so the inner loops of a sketch are holes.</summary>
    private static bool Contains(List<Line> edges, XYZ point)
    {
        bool inside = false;
        foreach (var edge in edges)
        {
            XYZ a = edge.GetEndPoint(0), b = edge.GetEndPoint(1);
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                inside = !inside;
        }
        return inside;
    }
}
