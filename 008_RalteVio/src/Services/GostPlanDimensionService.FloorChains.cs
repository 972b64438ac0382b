/*
 * Builds the facade dimension chains for one floor in GOST style and links the envelope elements
 * those chains describe to rooms. BuildFloorChains groups exterior walls by facade side and finds
 * each side's extent and outer face. Perpendicular walls become the chain's breakpoints. For each
 * side it emits wall-span segments, and for the bottom and left sides also grid-axis and overall
 * segments. When asked, it also fills envelope DTOs for the wall spans and opening blocks, each
 * carrying a facade point and an inward direction. AssignEnvelopeRooms reads those two values and
 * probes inward in growing steps until the probe lands in a qualifying room.
 * FilterShadowedOpenings drops openings hidden behind a projecting parallel wall and can record
 * UnheatedZone entries, the same type BuildFloorChains reads to trim side-facade ends;
 * IsConstructiveGrid keeps only grid axes backed by a real wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

public partial class GostPlanDimensionService
{
    /// <summary>
    /// Третий проход конвейера ГОСТ: <c>RoomId</c> наружных стен и проёмов — той квартиры/помещения,
    /// в которое упираются пролёты размерной цепочки с фасада.
    /// </summary>
    private static void AssignEnvelopeRooms(
        Document sourceDocument,
        List<GostEnvelopeElementDto> elements,
        IReadOnlyCollection<ElementId> calculationRoomIds)
    {
        // Only rooms with positive area take part. Each keeps its floor index and loggia flag,
        // plus a test height: the location point's Z, or else the level elevation raised by
        // GridWallProximityM. IsPointInRoom works in 3D, so the probe must sit at a height inside
        // the room.
        var rooms = new FilteredElementCollector(sourceDocument)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .OfType<Room>()
            .Where(r => r.Area > 0)
            .Select(r => new
            {
                Room = r,
                FloorIndex = RoomCollectorService.FloorIndex(r.Level?.Name),
                IsLoggia = IsLoggiaName(r.Name),
                Z = r.Location is LocationPoint lp && lp.Point != null
                    ? lp.Point.Z
                    : (r.Level?.Elevation ?? 0) + RevitUnitService.FromMeters(GridWallProximityM)
            })
            .ToList();

        // 35 см — внешняя грань (штукатурка), 70 см — внутренняя грань бетона,
        // 1.1/1.6 м — несколько девятиметровых комнат подряд, 4–5 м — лоджия за наружной стеной.
        double[] steps = { EndExclusionM, 0.7, 1.1, 1.6, OverallRowOffsetM, 3.0, 4.0, 5.0 };

        // Every element's RoomId is written here only when a probe finds a room; otherwise any
        // existing RoomId is left as it is.
        foreach (var e in elements)
        {
            // Elements with no facade point or inward direction cannot be probed; the opening DTOs
            // built in BuildFloorChains always set both.
            if (e.FacadePoint == null || e.Inward == null)
            {
                continue;
            }

            // Set once any room is written to the element, so later steps are not tried.
            bool assigned = false;
            // Лоджия за наружной стеной: цепочка проходит через остекление в комнату за ним,
            // но только если это реальная жилая комната по разбивке TX_ROOMS (входит в
            // CalculationRoomIds), а не случайная стена в зоне лоджии.
            bool loggiaFacade = string.Equals(e.Kind, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Origin, "FACADE", StringComparison.OrdinalIgnoreCase);

            // Steps are tried from shallow to deep, and the first step that hits a qualifying room
            // wins. For example, a 0.7 m step puts the probe 0.7 m inside the outer face along
            // Inward.
            foreach (double step in steps)
            {
                var probe = e.FacadePoint + e.Inward * RevitUnitService.FromMeters(step);
                // Reset on every step, so the through-loggia label only applies when a loggia and
                // the chosen room both contain the same probe point.
                bool loggiaOnly = false;

                foreach (var c in rooms)
                {
                    // int.MinValue marks an unknown floor; such elements are tested against rooms
                    // on every floor.
                    if (e.FloorIndex != int.MinValue && c.FloorIndex != e.FloorIndex)
                    {
                        continue;
                    }

                    // The probe keeps its plan position but takes the candidate room's own test
                    // height.
                    var probe3 = new XYZ(probe.X, probe.Y, c.Z);
                    bool inside;
                    // A failing IsPointInRoom call counts as "not inside" instead of aborting the
                    // whole pass.
                    try
                    {
                        inside = c.Room.IsPointInRoom(probe3);
                    }
                    catch
                    {
                        inside = false;
                    }

                    if (!inside)
                    {
                        continue;
                    }

                    // On an outer FACADE wall, a loggia hit is noted and skipped so the search can
                    // reach the room behind the glazing.
                    if (c.IsLoggia && loggiaFacade)
                    {
                        loggiaOnly = true;
                        continue;
                    }

                    // When a non-empty calculation set is given, non-loggia rooms outside it are
                    // ignored; a null or empty set turns this filter off, and loggias are never
                    // filtered here.
                    if (!c.IsLoggia && calculationRoomIds is { Count: > 0 } && !calculationRoomIds.Contains(c.Room.Id))
                    {
                        continue;
                    }

                    e.RoomId = c.Room.Id;
                    // The label records whether a loggia was matched earlier in the room list at
                    // the same probe point.
                    e.AssignmentMethod = loggiaOnly ? "dimension-chain-through-loggia" : "dimension-chain";
                    assigned = true;
                    break;
                }

                // After an assignment no deeper step is tried for this element.
                if (assigned || (loggiaOnly && !loggiaFacade))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Returns this floor's segments and writes one header line, one line per facade side and an
    /// optional non-orthogonal count to summary. Wall spans sit at NsRowOffsetM beyond the outer
    /// face, grid spans at GridRowOffsetM and the overall size at OverallRowOffsetM. A null
    /// envelopeOut skips building DTOs.
    /// </summary>
    private List<ChainSegment> BuildFloorChains(
        IReadOnlyList<ExtWall> floorWalls,
        IReadOnlyList<ExtWall> allFloorWalls,
        IReadOnlyList<OpeningInfo> floorOpenings,
        IReadOnlyList<UnheatedZone> unheatedZones,
        IReadOnlyList<GridAxis> grids,
        StringBuilder summary,
        string levelName,
        List<GostEnvelopeElementDto> envelopeOut = null)
    {
        var segments = new List<ChainSegment>();
        summary.AppendLine($"Этаж «{levelName}»:");
        int nonOrthogonal = 0;

        // Walls without an outward vector are left out entirely and are not counted as
        // non-orthogonal. Side keys are compared later as "LEFT", "RIGHT" and "BOTTOM".
        foreach (var sideGroup in floorWalls.Where(w => w.Outward != null).GroupBy(w => FacadeSide(w.Outward)))
        {
            var u = SideUnit(sideGroup.Key);
            var n = SideNormal(sideGroup.Key);

            var sideWalls = new List<ExtWall>();
            foreach (var wall in sideGroup)
            {
                var dir = WallUnit(wall.Line);
                // A |dot| of at least 0.98 allows roughly 11.5° of deviation from the side
                // direction. Other walls in the group are only counted for the summary.
                if (dir != null && Math.Abs(dir.DotProduct(u)) >= 0.98)
                {
                    sideWalls.Add(wall);
                }
                else
                {
                    nonOrthogonal++;
                }
            }

            if (sideWalls.Count == 0)
            {
                continue;
            }

            // Отделочные слои в пределы цепочки не входят; если других стен нет — берутся все.
            var facadeWalls = sideWalls.Where(w => !w.IsFinishLayer).ToList();
            if (facadeWalls.Count == 0)
            {
                facadeWalls = sideWalls;
            }

            // Осевая координата фасада по нормали и пределы по параллели из ТОЛЬКО фасадных стен:
            // внутренние стены (перегородки, шахты лестниц) не должны растягивать цепочку.
            double sideMinT = double.MaxValue, sideMaxT = double.MinValue, outwardC = double.MinValue;
            // t is the projection on the side direction u, and c the projection on the normal n.
            // outwardC is the largest centreline c plus half thickness, i.e. the outermost face: a
            // centreline at c = 10 ft with a 1 ft width gives 10.5 ft.
            foreach (var wall in facadeWalls)
            {
                double a = wall.Line.GetEndPoint(0).X * u.X + wall.Line.GetEndPoint(0).Y * u.Y;
                double b = wall.Line.GetEndPoint(1).X * u.X + wall.Line.GetEndPoint(1).Y * u.Y;
                sideMinT = Math.Min(sideMinT, Math.Min(a, b));
                sideMaxT = Math.Max(sideMaxT, Math.Max(a, b));
                var mid = wall.Line.Evaluate(0.5, true);
                outwardC = Math.Max(outwardC, mid.X * n.X + mid.Y * n.Y + wall.WidthFeet / 2d);
            }

            // Opening hosts are matched against all side walls, finish layers included, so their
            // openings still form blocks.
            var faceIds = new HashSet<int>(sideWalls.Select(f => RevitElementId.Int(f.Id)));
            var blocks = BuildOpeningBlocks(
                floorOpenings.Where(o => faceIds.Contains(RevitElementId.Int(o.HostId))), u);

            // Поперечная стена, доходящая до фасадной плоскости и ближайшая (в пределах 0,8 м)
            // к краю фасада, задаёт край цепочки по своей наружной грани.
            bool sideByWall = sideGroup.Key == "LEFT" || sideGroup.Key == "RIGHT";
            // Ends start at the facade extent. A perpendicular wall whose centre lies within 0.8 m
            // of an end replaces that end, and because the distance limit shrinks on each match,
            // the closest wall wins.
            double endMin = sideMinT;
            double endMax = sideMaxT;
            double endMinDist = RevitUnitService.FromMeters(0.8);
            double endMaxDist = endMinDist;
            foreach (var tw in allFloorWalls)
            {
                if (tw.IsFinishLayer)
                {
                    continue;
                }

                var tdir = WallUnit(tw.Line);
                // A |dot| of at most 0.1 means the wall runs across the facade.
                if (tdir == null || Math.Abs(tdir.DotProduct(u)) > 0.1)
                {
                    continue;
                }

                var ta = tw.Line.GetEndPoint(0);
                var tb = tw.Line.GetEndPoint(1);
                double aA = ta.X * n.X + ta.Y * n.Y;
                double aB = tb.X * n.X + tb.Y * n.Y;
                // Walls that stop short of the outer face plane by more than TransverseReachM do
                // not set an edge.
                if (Math.Max(aA, aB) < outwardC - RevitUnitService.FromMeters(TransverseReachM))
                {
                    continue;
                }

                var tmid = tw.Line.Evaluate(0.5, true);
                var tc = tmid.X * u.X + tmid.Y * u.Y;
                double halfT = tw.WidthFeet / 2d;

                double distMin = Math.Abs(tc - sideMinT);
                if (distMin < endMinDist)
                {
                    endMinDist = distMin;
                    // The end moves to the wall's outer edge. Example: facade start at t = 0 and a
                    // wall centre at 0.3 m with 0.4 m thickness give distance 0.3 < 0.8, so endMin
                    // = 0.1 m.
                    endMin = tc - halfT;
                }

                double distMax = Math.Abs(tc - sideMaxT);
                if (distMax < endMaxDist)
                {
                    endMaxDist = distMax;
                    endMax = tc + halfT;
                }
            }

            // Боковые фасады: неотапливаемая зона за выступающей стеной ограничивает
            // край цепочки по своей оси.
            if (sideByWall)
            {
                foreach (var bay in unheatedZones)
                {
                    // Zones missing Unit or Outward are skipped, as are zones whose outward
                    // component along u is below the threshold.
                    if (bay?.Unit == null || bay.Outward == null ||
                        Math.Abs(bay.Outward.DotProduct(u)) < TransverseReachM)
                    {
                        continue;
                    }

                    double outC = outwardC * (n.X * bay.Unit.X + n.Y * bay.Unit.Y);
                    double halfW = RevitUnitService.FromMeters(2.0);
                    // The zone only applies when this facade position falls within the zone's
                    // extent widened by 2 m on each side.
                    if (outC < bay.TMin - halfW || outC > bay.TMax + halfW)
                    {
                        continue;
                    }

                    // The zone axis can only pull an end inward: Min narrows the upper end and Max
                    // narrows the lower end.
                    double dim = bay.AxisC * Math.Sign(bay.Outward.DotProduct(u));
                    if (bay.Outward.DotProduct(u) > 0)
                    {
                        endMax = Math.Min(endMax, dim);
                    }
                    else
                    {
                        endMin = Math.Max(endMin, dim);
                    }
                }
            }

            // Breakpoint walls within EndExclusionM of either end are ignored so they cannot
            // create stub segments next to the ends.
            double endExclusion = RevitUnitService.FromMeters(EndExclusionM);
            // Side facades use their own minimum wall thickness for breakpoints.
            double minWidth = sideByWall ? TransverseMinWidthSideM : TransverseMinWidthM;

            var xs = new List<double>();
            foreach (var tw in allFloorWalls)
            {
                var tdir = WallUnit(tw.Line);
                if (tdir == null || Math.Abs(tdir.DotProduct(u)) > 0.1)
                {
                    continue;
                }

                // Walls thinner than the minimum or shorter than 1 m do not break the chain.
                if (RevitUnitService.ToMeters(tw.WidthFeet) < minWidth)
                {
                    continue;
                }

                if (RevitUnitService.ToMeters(tw.Line.Length) < 1.0)
                {
                    continue;
                }

                var endA = tw.Line.GetEndPoint(0);
                var endB = tw.Line.GetEndPoint(1);
                double projectedA = endA.X * n.X + endA.Y * n.Y;
                double projectedB = endB.X * n.X + endB.Y * n.Y;
                if (Math.Max(projectedA, projectedB) < outwardC - RevitUnitService.FromMeters(TransverseReachM))
                {
                    continue;
                }

                var mid = tw.Line.Evaluate(0.5, true);
                double m = mid.X * u.X + mid.Y * u.Y;
                // Only walls strictly inside the trimmed ends, with the exclusion margin applied,
                // are kept.
                if (m <= endMin + endExclusion || m >= endMax - endExclusion)
                {
                    continue;
                }

                xs.Add(m);
            }

            // Interior breakpoints go through CollapseAverage with a 0.45 m tolerance before the
            // ends are added, so the ends are never mixed into that step. The final CollapseClose
            // pass uses 0.10 m.
            var averaged = CollapseAverage(xs, RevitUnitService.FromMeters(0.45));
            averaged.Insert(0, endMin);
            averaged.Add(endMax);
            averaged.Sort();
            averaged = CollapseClose(averaged, RevitUnitService.FromMeters(0.10));
            // Uses the same FloorIndex function as the room list in AssignEnvelopeRooms, so floor
            // comparisons there line up.
            int envelopeFloorIndex = RoomCollectorService.FloorIndex(levelName);

            double ns = outwardC + RevitUnitService.FromMeters(NsRowOffsetM);
            // N sorted points give N−1 segments. For example, ends at 0 and 10.8 m with walls at
            // 3.6 and 7.2 m give three 3.6 m spans.
            for (int i = 0; i + 1 < averaged.Count; i++)
            {
                var segment = NewSegment(averaged[i], averaged[i + 1], outwardC, u, n, 1);
                segment.DimCoordinate = ns;
                segments.Add(segment);
                if (envelopeOut != null)
                {
                    double mid = (averaged[i] + averaged[i + 1]) / 2d;
                    // Each span becomes an outer-wall DTO with no room yet. Its midpoint on the
                    // outer face and the inward normal are what AssignEnvelopeRooms later probes
                    // from.
                    envelopeOut.Add(new GostEnvelopeElementDto
                    {
                        LevelName = levelName,
                        FloorIndex = envelopeFloorIndex,
                        Kind = EnvelopeClassifier.OuterWallCode,
                        Start = At(u, averaged[i], n, outwardC, 0),
                        End = At(u, averaged[i + 1], n, outwardC, 0),
                        WidthM = RevitUnitService.ToMeters(averaged[i + 1] - averaged[i]),
                        FacadePoint = At(u, mid, n, outwardC, 0),
                        Inward = n.Negate()
                    });
                }
            }

            if (envelopeOut != null)
            {
                foreach (var block in blocks)
                {
                    var midT = (block.TStart + block.TEnd) / 2d;
                    // The block's height is the largest positive opening height, or 0 when none is
                    // positive.
                    var heightM = block.Openings.Select(o => RevitUnitService.ToMeters(o.HeightFeet))
                        .Where(h => h > 0.0001).DefaultIfEmpty(0d).Max();
                    // The room comes from the first opening with a valid RoomId, or
                    // InvalidElementId when none has one.
                    ElementId roomId = block.Openings.Select(o => o.RoomId)
                        .FirstOrDefault(id => id != null && id != ElementId.InvalidElementId)
                        ?? ElementId.InvalidElementId;
                    // A block with any window is typed as a window; otherwise it is typed as an
                    // exterior door.
                    var opening = new GostEnvelopeElementDto
                    {
                        LevelName = levelName,
                        FloorIndex = envelopeFloorIndex,
                        Kind = block.Openings.Any(o => o.Kind == EnvelopeClassifier.WindowCode)
                            ? EnvelopeClassifier.WindowCode
                            : EnvelopeClassifier.ExteriorDoorCode,
                        Start = At(u, block.TStart, n, outwardC, 0),
                        End = At(u, block.TEnd, n, outwardC, 0),
                        WidthM = RevitUnitService.ToMeters(block.TEnd - block.TStart),
                        HeightM = heightM,
                        RoomId = roomId,
                        FacadePoint = At(u, midT, n, outwardC, 0),
                        Inward = n.Negate()
                    };
                    // Several openings may share one block, so their ids are de-duplicated.
                    opening.SourceElementIds.AddRange(block.Openings
                        .Select(o => RevitElementId.Int(o.Id)).Distinct());
                    envelopeOut.Add(opening);
                }
            }

            // Нижний и левый фасады: строка координатных осей конструктива, выше неё — общий габарит.
            if (sideGroup.Key == "BOTTOM" || sideGroup.Key == "LEFT")
            {
                double axisIndent = outwardC + RevitUnitService.FromMeters(GridRowOffsetM);

                // Grid axes across the facade that a wall confirms are placed by their first
                // endpoint's t. Only those within 0.5 m of the facade extent are kept, sorted, and
                // then merged with a 2 cm tolerance.
                var px = grids
                    .Select(g => new { Grid = g, Unit = WallUnit(g.Line) })
                    .Where(x => x.Unit != null && Math.Abs(x.Unit.DotProduct(u)) <= 0.1)
                    .Where(x => IsConstructiveGrid(x.Grid, allFloorWalls))
                    .Select(x => x.Grid.Line.GetEndPoint(0).X * u.X + x.Grid.Line.GetEndPoint(0).Y * u.Y)
                    .Where(result => result >= sideMinT - RevitUnitService.FromMeters(0.5) &&
                                     result <= sideMaxT + RevitUnitService.FromMeters(0.5))
                    .OrderBy(result => result)
                    .ToList();
                px = CollapseClose(px, RevitUnitService.FromMeters(0.02));

                for (int i = 0; i + 1 < px.Count; i++)
                {
                    var gridSegment = NewSegment(px[i], px[i + 1], outwardC, u, n, 3);
                    gridSegment.DimCoordinate = axisIndent;
                    segments.Add(gridSegment);
                }

                double lineIndent = outwardC + RevitUnitService.FromMeters(OverallRowOffsetM);
                // The overall size runs between the outer grid axes when there are at least two,
                // otherwise across the facade walls' extent; it is emitted only if longer than
                // MinSegmentM.
                double lineMin = px.Count >= 2 ? px.First() : sideMinT;
                double lineMax = px.Count >= 2 ? px.Last() : sideMaxT;
                if (lineMax - lineMin > RevitUnitService.FromMeters(MinSegmentM))
                {
                    var overall = NewSegment(lineMin, lineMax, outwardC, u, n, 4);
                    overall.DimCoordinate = lineIndent;
                    segments.Add(overall);
                }
            }

            // The summary splits the facade length into solid wall and openings. For example, a
            // 12.00 m outline with 4.50 m of blocks reports НС 7.50.
            double spanM = RevitUnitService.ToMeters(sideMaxT - sideMinT);
            double holeM = blocks.Sum(b => RevitUnitService.ToMeters(b.TEnd - b.TStart));
            int windows = blocks.SelectMany(b => b.Openings).Count(o => o.Kind == EnvelopeClassifier.WindowCode);
            int doors = blocks.SelectMany(b => b.Openings).Count(o => o.Kind == EnvelopeClassifier.ExteriorDoorCode);
            summary.AppendLine($"  Фасад {RusSide(sideGroup.Key)}: контур {spanM:0.00} м = НС {spanM - holeM:0.00} + проёмы {holeM:0.00} (ОК {windows} шт., НД {doors} шт.)");
        }

        // Walls that failed the parallel check are only reported here and never join a chain.
        if (nonOrthogonal > 0)
        {
            summary.AppendLine($"  Неортогональных наружных стен: {nonOrthogonal} (в фасадные цепочки не входят).");
        }

        return segments;
    }

    /// <summary>
    /// Ось считается конструктивной, если вдоль неё (в пределах допуска) проходит
    /// параллельная стена длиной не менее 0,8 м.
    /// </summary>
    private static bool IsConstructiveGrid(GridAxis grid, IReadOnlyList<ExtWall> allFloorWalls)
    {
        // A zero-length axis is never treated as constructive.
        var unit = WallUnit(grid.Line);
        if (unit == null)
        {
            return false;
        }

        // Координата оси поперёк её направления.
        double axialCoordinate = grid.Line.GetEndPoint(0).X * -unit.Y + grid.Line.GetEndPoint(0).Y * unit.X;
        // Positions are measured along the axis normal (−uy, ux), so a wall counts when it is
        // parallel within |dot| ≥ 0.98 and its midpoint lies within GridWallProximityM of the axis
        // line. The first such wall of at least 0.8 m confirms the axis.
        foreach (var wall in allFloorWalls)
        {
            var wallDir = WallUnit(wall.Line);
            if (wallDir == null || Math.Abs(wallDir.DotProduct(unit)) < 0.98)
            {
                continue;
            }

            var mid = wall.Line.Evaluate(0.5, true);
            double wallAxisC = mid.X * -unit.Y + mid.Y * unit.X;
            if (Math.Abs(wallAxisC - axialCoordinate) > RevitUnitService.FromMeters(GridWallProximityM))
            {
                continue;
            }

            // Короткие стены (перегородки, шахты) ось не подтверждают.
            if (RevitUnitService.ToMeters(wall.Line.Length) < 0.8)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Убирает проёмы, закрытые с фасада параллельной наружной стеной, которая выступает
    /// наружу более чем на 0,15 м и перекрывает не меньше половины ширины проёма.
    /// <paramref name="unheatedZones"/> — куда записываются зоны за такими стенами.
    /// </summary>
    private static List<OpeningInfo> FilterShadowedOpenings(
        IEnumerable<OpeningInfo> openings,
        IReadOnlyList<ExtWall> exteriorWalls,
        List<UnheatedZone> unheatedZones = null)
    {
        // Openings whose host wall, host outward direction or host direction cannot be found are
        // kept unchanged.
        var result = new List<OpeningInfo>();
        foreach (var opening in openings)
        {
            var host = FindHostLine(exteriorWalls, opening);
            if (host?.Outward == null)
            {
                result.Add(opening);
                continue;
            }

            var unit = WallUnit(host.Line);
            if (unit == null)
            {
                result.Add(opening);
                continue;
            }

            // The host normal is flipped when needed so it points the same way as the host's
            // Outward.
            var normal = new XYZ(-unit.Y, unit.X, 0d);
            if (host.Outward.X * normal.X + host.Outward.Y * normal.Y < 0d)
            {
                normal = normal.Negate();
            }

            var mid = host.Line.Evaluate(0.5, true);
            // hostOuterC is the host's outer face position; the opening's extent along the host
            // comes from its centre ± half width.
            double hostOuterC = mid.X * normal.X + mid.Y * normal.Y + host.WidthFeet / 2d;
            double openingC = opening.Center.X * unit.X + opening.Center.Y * unit.Y;
            double openingMin = openingC - opening.WidthFeet / 2d;
            double openingMax = openingC + opening.WidthFeet / 2d;

            bool shadowed = false;
            double outerC = 0d;
            foreach (var other in exteriorWalls)
            {
                // The host itself is skipped whether it matches by reference or by id.
                if (ReferenceEquals(other, host) ||
                    RevitElementId.Int(other.Id) == RevitElementId.Int(host.Id) ||
                    other.Outward == null)
                {
                    continue;
                }

                var otherDir = WallUnit(other.Line);
                // A candidate must be close to parallel with the host and face the same way, with
                // an outward dot of at least 0.7.
                if (otherDir == null ||
                    Math.Abs(otherDir.DotProduct(unit)) < TransverseReachM ||
                    other.Outward.X * normal.X + other.Outward.Y * normal.Y < 0.7)
                {
                    continue;
                }

                var otherMid = other.Line.Evaluate(0.5, true);
                double otherOuterC = otherMid.X * normal.X + otherMid.Y * normal.Y + other.WidthFeet / 2d;
                // A candidate must stand more than 0.15 m proud of the host's outer face.
                if (otherOuterC <= hostOuterC + RevitUnitService.FromMeters(0.15))
                {
                    continue;
                }

                double otherMin = other.Line.GetEndPoint(0).X * unit.X + other.Line.GetEndPoint(0).Y * unit.Y;
                double otherMax = other.Line.GetEndPoint(1).X * unit.X + other.Line.GetEndPoint(1).Y * unit.Y;
                // Overlap along the host direction must cover at least half the opening. Example:
                // an opening spanning 2.0–3.5 m and a wall spanning 2.5–6.0 m overlap by 1.0 ≥
                // 0.75, so the opening is shadowed.
                double overlap = Math.Min(Math.Max(otherMin, otherMax), openingMax) -
                                 Math.Max(Math.Min(otherMin, otherMax), openingMin);
                if (overlap >= (openingMax - openingMin) * 0.5)
                {
                    shadowed = true;
                    outerC = otherOuterC;
                    break;
                }
            }

            // Shadowed openings are dropped. If a zone list was given, it records the host axis,
            // the shadowing wall's outer face and the opening's extent.
            if (shadowed)
            {
                if (unheatedZones != null)
                {
                    var hostMid = host.Line.Evaluate(0.5, true);
                    unheatedZones.Add(new UnheatedZone
                    {
                        Unit = unit,
                        Outward = normal,
                        AxisC = hostMid.X * normal.X + hostMid.Y * normal.Y,
                        OuterC = outerC,
                        TMin = openingMin,
                        TMax = openingMax
                    });
                }
            }
            else
            {
                result.Add(opening);
            }
        }

        return result;
    }
}
