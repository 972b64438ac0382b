/*
 * Turns one floor's wall lines, openings and room labels into plan dimension segments and loggia
 * zones, all in Revit internal feet, with thresholds given in meters and converted through
 * RevitUnitService. Openings are grouped by host wall and merged into blocks along the wall
 * direction. Each block becomes a dimension on a line offset half the wall width from the host
 * line, against Outward, and only the longest of overlapping parallel results are kept. Room
 * bounding boxes are read from a source document, moved into host coordinates and snapped to
 * nearby wall axes. Those snapped boxes feed the room extent dimensions and the loggia zones.
 * Loggia depth dimensions also compare the room with the floor bounds to pick the outward side and
 * the ends that get a dimension.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RalteVio.Services;

/// <summary>
/// Размеры плана по осям стен: блоки проёмов, габариты комнат, глубина лоджий.
/// </summary>
public partial class GostPlanDimensionService
{
    // ---------- проёмы ----------

    /// <summary>Группы проёмов вдоль одной стены: соседние проёмы сливаются в блок, если зазор
    /// между ними не больше 15 см, а общая ширина блока не больше MaxBlockWidthM.</summary>
    private static List<OpeningBlock> BuildOpeningBlocks(
        IEnumerable<OpeningInfo> openings, XYZ u)
    {
        List<Tuple<double, double, OpeningInfo>> intervals = [];
        HashSet<string> seenIvs = new(StringComparer.Ordinal);
        foreach (OpeningInfo o in openings)
        {
            // Projects the opening centre onto the wall direction u, so each opening becomes an
            // interval centred there; for example, a centre at 10 ft with a width of 3 ft gives
            // 8.5 to 11.5 ft.
            double cLen = o.Center.X * u.X + o.Center.Y * u.Y;
            double a = cLen - o.WidthFeet / 2.0;
            double b = cLen + o.WidthFeet / 2.0;
            if (b - a < RevitUnitService.FromMeters(MinSegmentM)) continue;
            // Both ends are rounded to 5 cm steps, so two openings whose ends match within that
            // rounding collapse into one entry, and the first one seen wins.
            string key = Math.Round(RevitUnitService.ToMeters(a) / 0.05).ToString(CultureInfo.InvariantCulture) + "|"
                       + Math.Round(RevitUnitService.ToMeters(b) / 0.05).ToString(CultureInfo.InvariantCulture);
            if (!seenIvs.Add(key)) continue;
            intervals.Add(Tuple.Create(a, b, o));
        }

        List<OpeningBlock> blocks = [];
        double mergeGap = RevitUnitService.FromMeters(0.15); // 15 см — зазор для слияния в один блок
        double maxBlock = RevitUnitService.FromMeters(MaxBlockWidthM);

        // Intervals are taken by start, so each one only has to be tested against the last block.
        // Overlapping intervals give a negative gap and count as a small gap. For example, a block
        // at 0–1.2 m and an opening at 1.3–2.0 m merge when MaxBlockWidthM is at least 2.0.
        foreach (Tuple<double, double, OpeningInfo> iv in intervals.OrderBy(x => x.Item1))
        {
            OpeningBlock? last = blocks.LastOrDefault();
            bool smallGap = last != null && iv.Item1 - last.TEnd <= mergeGap;
            bool fitsWidth = last != null && Math.Max(last.TEnd, iv.Item2) - last.TStart <= maxBlock;
            if (last != null && smallGap && fitsWidth)
            {
                // Max keeps the block end correct when the new interval lies fully inside the
                // block.
                last.TEnd = Math.Max(last.TEnd, iv.Item2);
                last.Openings.Add(iv.Item3);
            }
            else
            {
                OpeningBlock block = new() { TStart = iv.Item1, TEnd = iv.Item2 };
                block.Openings.Add(iv.Item3);
                blocks.Add(block);
            }
        }

        return blocks;
    }

    private static List<ChainSegment> BuildLocalOpeningDimensions(
        IReadOnlyList<ExtWall> floorWalls,
        IReadOnlyList<OpeningInfo> floorOpenings)
    {
        List<ChainSegment> localDims = [];
        HashSet<string> seenLocal = new(StringComparer.Ordinal);

        // Each group is keyed by the integer host id and is measured against the single line that
        // FindHostLine picks for the group's first opening, even when that wall is stored as
        // several lines.
        foreach (IGrouping<int, OpeningInfo> hostGroup in floorOpenings.GroupBy(o => RevitElementId.Int(o.HostId)))
        {
            ExtWall? host = FindHostLine(floorWalls, hostGroup.First());
            // Without a host line or an Outward direction there is no side to place the dimension
            // on, so the whole group is skipped.
            if (host?.Outward == null) continue;

            XYZ? u = WallUnit(host.Line);
            if (u == null) continue;

            // n is u turned 90° counter-clockwise, then flipped if needed so that it points to the
            // same side as Outward.
            XYZ n = new(-u.Y, u.X, 0);
            if (host.Outward.X * n.X + host.Outward.Y * n.Y < 0) n = n.Negate();

            // The projected wall ends clip every block, so a dimension never runs past the host
            // line.
            double sa = host.Line.GetEndPoint(0).X * u.X + host.Line.GetEndPoint(0).Y * u.Y,
                   sb = host.Line.GetEndPoint(1).X * u.X + host.Line.GetEndPoint(1).Y * u.Y;
            double aMin = Math.Min(sa, sb), aMax = Math.Max(sa, sb);

            XYZ mid = host.Line.Evaluate(0.5, true);
            // axisC is the coordinate along n of the line lying half the wall width from the host
            // line's midpoint, on the side opposite Outward.
            double axisC = mid.X * n.X + mid.Y * n.Y - host.WidthFeet / 2.0;

            // Один размер на каждый блок проёмов, в пределах стены
            foreach (OpeningBlock block in BuildOpeningBlocks(hostGroup, u))
            {
                double a = Math.Max(aMin, block.TStart);
                double b = Math.Min(aMax, block.TEnd);
                if (b - a < RevitUnitService.FromMeters(MinSegmentM)) continue;

                // The key rounds the midpoint to 0.1 m and the length to 0.01 m, so equal blocks
                // coming from different host groups are added only once.
                XYZ ptMid = At(u, (a + b) / 2.0, n, axisC, 0);
                string localKey = string.Format(
                    CultureInfo.InvariantCulture, "{0:0.0}|{1:0.0}|{2:0.00}",
                    RevitUnitService.ToMeters(ptMid.X), RevitUnitService.ToMeters(ptMid.Y),
                    RevitUnitService.ToMeters(b - a));
                if (!seenLocal.Add(localKey)) continue;

                ChainSegment seg = NewSegment(a, b, axisC, u, n);
                // The dimension line sits 0.45 m further against n than the face line.
                seg.DimCoordinate = axisC - RevitUnitService.FromMeters(0.45);
                localDims.Add(seg);
            }
        }

        return KeepLargestOverlappingDims(localDims);
    }

    /// <summary>Оставляет самые длинные размеры: размер отбрасывается, если параллелен уже принятому,
    /// лежит от него не дальше 1 м и перекрывается с ним хотя бы на половину своей длины.</summary>
    private static List<ChainSegment> KeepLargestOverlappingDims(List<ChainSegment> dims)
    {
        List<ChainSegment> kept = [];
        // Longest first, so a shorter dimension can only be dropped in favour of a longer or
        // equally long one already kept. OrderByDescending is stable, so ties keep their input
        // order.
        foreach (ChainSegment d in dims.OrderByDescending(d => d.TEnd - d.TStart))
        {
            bool dominated = false;
            XYZ p0 = At(d.Unit, d.TStart, d.Normal, d.FaceCoordinate, 0);
            XYZ p1 = At(d.Unit, d.TEnd, d.Normal, d.FaceCoordinate, 0);
            XYZ mid = (p0 + p1) * 0.5;
            foreach (ChainSegment k in kept)
            {
                // Kept dimensions whose direction cosine with d is below TransverseReachM are
                // treated as not competing.
                if (Math.Abs(k.Unit.DotProduct(d.Unit)) < TransverseReachM) continue;
                // The midpoint of d must lie within 1 m of the kept dimension's face line.
                if (Math.Abs(mid.X * k.Normal.X + mid.Y * k.Normal.Y - k.FaceCoordinate)
                    > RevitUnitService.FromMeters(1.0)) continue;
                double a0 = p0.X * k.Unit.X + p0.Y * k.Unit.Y;
                double a1 = p1.X * k.Unit.X + p1.Y * k.Unit.Y;
                // Both ends of d are projected onto the kept dimension's direction and intersected
                // with its TStart–TEnd range. For example, a 2 m dimension overlapping by 1.2 m is
                // dropped, because 1.2 ≥ 1.0.
                double overlap = Math.Min(Math.Max(a0, a1), k.TEnd) - Math.Max(Math.Min(a0, a1), k.TStart);
                if (overlap >= (d.TEnd - d.TStart) * 0.5) { dominated = true; break; }
            }
            if (!dominated) kept.Add(d);
        }
        return kept;
    }

    private static ExtWall? FindHostLine(IReadOnlyList<ExtWall> floorWalls, OpeningInfo opening)
    {
        ExtWall? best = null;
        double bestD = double.MaxValue;
        foreach (ExtWall w in floorWalls)
        {
            if (RevitElementId.Int(w.Id) != RevitElementId.Int(opening.HostId))
                continue;
            // A failed projection gives a distance of double.MaxValue, which never passes the
            // strict test below. Such a line is never returned, and null comes back when no line
            // with the host id projects.
            IntersectionResult? proj = w.Line.Project(opening.Center);
            XYZ? p = proj?.XYZPoint;
            double dist = p == null
                ? double.MaxValue
                : new XYZ(p.X - opening.Center.X, p.Y - opening.Center.Y, 0).GetLength();
            if (dist < bestD)
            {
                bestD = dist;
                best = w;
            }
        }

        return best;
    }

    // ---------- сбор комнат ----------

    private static List<PlanLabel> CollectRoomLabels(Document sourceDocument, Autodesk.Revit.DB.Transform sourceToHost)
    {
        List<PlanLabel> labels = [];
        foreach (Room room in new FilteredElementCollector(sourceDocument).OfCategory(BuiltInCategory.OST_Rooms)
                     .WhereElementIsNotElementType().OfType<Room>())
        {
            // Rooms with zero or negative area are skipped, as are rooms without a location point
            // on the next line.
            if (room.Area <= 0) continue;
            if (room.Location is not LocationPoint { Point: not null } lp) continue;
            double areaM2 = RevitUnitService.ToSquareMeters(room.Area);
            // Uses the ROOM_NAME parameter first, then Name, then an empty string, trimmed.
            string name = (room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? room.Name ?? string.Empty).Trim();
            double heightM = 0;
            // If UnboundedHeight throws, the height stays 0.
            try { heightM = RevitUnitService.ToMeters(room.UnboundedHeight); } catch { }
            PlanLabel pl = new()
            {
                SourceRoom = room,
                LevelName = room.Level?.Name,
                RoomId = room.Id,
                RoomName = name,
                AreaM2 = areaM2,
                HeightM = heightM,
                Point = sourceToHost.OfPoint(lp.Point),
                Text = string.IsNullOrWhiteSpace(name)
                    ? areaM2.ToString("0.00", CultureInfo.InvariantCulture)
                    : name + "\n" + areaM2.ToString("0.00", CultureInfo.InvariantCulture)
            };
            BoundingBoxXYZ? bb = room.get_BoundingBox(null);
            if (bb != null)
            {
                // Only the XY corners of the source box are transformed. Taking min and max of the
                // four transformed corners gives an axis-aligned box in host coordinates that
                // still encloses a rotated room, and Z is dropped.
                List<XYZ> hostBb = new[]
                {
                    new XYZ(bb.Min.X, bb.Min.Y, 0), new XYZ(bb.Min.X, bb.Max.Y, 0),
                    new XYZ(bb.Max.X, bb.Min.Y, 0), new XYZ(bb.Max.X, bb.Max.Y, 0)
                }.Select(sourceToHost.OfPoint).ToList();
                pl.BoxMin = new XYZ(hostBb.Min(p => p.X), hostBb.Min(p => p.Y), 0);
                pl.BoxMax = new XYZ(hostBb.Max(p => p.X), hostBb.Max(p => p.Y), 0);
            }
            labels.Add(pl);
        }

        return labels;
    }

    private static bool TryExpandRoomBoxToWallAxes(
        PlanLabel? room, IReadOnlyList<ExtWall> allFloorWalls, out XYZ min, out XYZ max)
    {
        // Returns false when either box corner is missing; otherwise every side is snapped on its
        // own.
        min = room?.BoxMin!; max = room?.BoxMax!;
        if (min == null || max == null) return false;

        // Each edge moves to the nearest qualifying wall axis, or stays on the box edge when none
        // is found. The half widths are discarded here.
        double left = FindBoundaryAxis(allFloorWalls, true, min.X, min.Y, max.Y, true, out _) ?? min.X;
        double right = FindBoundaryAxis(allFloorWalls, true, max.X, min.Y, max.Y, false, out _) ?? max.X;
        double bottom = FindBoundaryAxis(allFloorWalls, false, min.Y, min.X, max.X, true, out _) ?? min.Y;
        double top = FindBoundaryAxis(allFloorWalls, false, max.Y, min.X, max.X, false, out _) ?? max.Y;
        min = new XYZ(left, bottom, 0);
        max = new XYZ(right, top, 0);
        return true;
    }

    /// <summary>Ось ближайшей стены (не отделочного слоя) у грани bbox комнаты, в футах;
    /// null, если такой стены нет. halfWidthFeet — половина толщины найденной стены.</summary>
    private static double? FindBoundaryAxis(
        IReadOnlyList<ExtWall> allFloorWalls, bool verticalWalls,
        double edge, double rangeLow, double rangeHigh, bool outsideIsNegative, out double halfWidthFeet)
    {
        double maxGap = RevitUnitService.FromMeters(0.45);
        double minGap = RevitUnitService.FromMeters(0.1);
        double? nearest = null;
        double bestGap = double.MaxValue;
        halfWidthFeet = 0;
        foreach (ExtWall w in allFloorWalls ?? [])
        {
            if (w.IsFinishLayer) continue;
            XYZ? u = WallUnit(w.Line);
            // A wall counts as vertical when its direction has |Y| ≥ 0.98; only walls whose
            // orientation matches verticalWalls are considered.
            if (u == null || Math.Abs(u.Y) >= 0.98 != verticalWalls) continue;
            XYZ mp = w.Line.Evaluate(0.5, true);
            double along = verticalWalls ? mp.X : mp.Y;
            // gap is positive when the wall midpoint lies outside the box edge. The accepted range
            // is from −0.1 m to 0.45 m; for example, a left edge at x = 10 ft with a wall at x =
            // 9.5 ft gives a gap of about 0.15 m, which is accepted.
            double gap = outsideIsNegative ? edge - along : along - edge;
            if (gap < -minGap || gap > maxGap) continue;
            double across = verticalWalls ? w.Line.GetEndPoint(0).Y : w.Line.GetEndPoint(0).X;
            double endTr = verticalWalls ? w.Line.GetEndPoint(1).Y : w.Line.GetEndPoint(1).X;
            double overlap = Math.Min(Math.Max(across, endTr), rangeHigh) - Math.Max(Math.Min(across, endTr), rangeLow);
            // The wall must overlap the edge's span by at least the smaller of 0.8 m and half the
            // span.
            if (overlap < Math.Min(RevitUnitService.FromMeters(0.8), (rangeHigh - rangeLow) * 0.5)) continue;
            double ag = Math.Abs(gap);
            // The closest wall by absolute gap wins, and halfWidthFeet always belongs to that same
            // wall. It stays 0 when nothing is found.
            if (ag < bestGap) { bestGap = ag; nearest = along; halfWidthFeet = w.WidthFeet / 2.0; }
        }

        return nearest;
    }

    private static bool IsLoggiaRoom(PlanLabel? room)
        => IsLoggiaName(room?.RoomName);

    // ---------- лоджии ----------

    /// <summary>Размер глубины лоджии поперёк её длинной стороны; ставится у тех торцов лоджии,
    /// что отстоят от габарита этажа больше чем на 1.2 м.</summary>
    private static List<ChainSegment> BuildLoggiaDepthDimensions(
        IReadOnlyList<PlanLabel> levelLabels, IReadOnlyList<ExtWall>? allFloorWalls,
        double floorMinX, double floorMinY, double floorMaxX, double floorMaxY)
    {
        List<ChainSegment> dims = [];
        foreach (PlanLabel room in levelLabels ?? [])
        {
            if (!IsLoggiaRoom(room)) continue;

            // Оси примыкающих стен; без стены — грань bbox
            if (room.BoxMin == null || room.BoxMax == null) continue;
            // Same snapping as TryExpandRoomBoxToWallAxes, except that the half widths are kept
            // for the building-side face.
            double? minX = FindBoundaryAxis(allFloorWalls, true, room.BoxMin.X, room.BoxMin.Y, room.BoxMax.Y, true, out double leftHalfWidth);
            double? wallMaxX = FindBoundaryAxis(allFloorWalls, true, room.BoxMax.X, room.BoxMin.Y, room.BoxMax.Y, false, out double rightHalfWidth);
            double? minY = FindBoundaryAxis(allFloorWalls, false, room.BoxMin.Y, room.BoxMin.X, room.BoxMax.X, true, out double bottomHalfWidth);
            double? wallMaxY = FindBoundaryAxis(allFloorWalls, false, room.BoxMax.Y, room.BoxMin.X, room.BoxMax.X, false, out double topHalfWidth);
            double xMin = minX ?? room.BoxMin.X;
            double xMax = wallMaxX ?? room.BoxMax.X;
            double yMin = minY ?? room.BoxMin.Y;
            double yMax = wallMaxY ?? room.BoxMax.Y;

            double spanX = xMax - xMin, spanY = yMax - yMin;
            // Only loggias whose sides are all between 0.5 m and 8 m are dimensioned.
            if (Math.Min(RevitUnitService.ToMeters(spanX), RevitUnitService.ToMeters(spanY)) < 0.5) continue;
            if (Math.Max(RevitUnitService.ToMeters(spanX), RevitUnitService.ToMeters(spanY)) > 8.0) continue;

            // A square loggia counts as horizontal.
            bool horizontal = spanY <= spanX; // длинная сторона лоджии вдоль X
            XYZ depthUnit = horizontal ? XYZ.BasisY : XYZ.BasisX;
            XYZ lenUnit = horizontal ? XYZ.BasisX : XYZ.BasisY;
            double lenMin = horizontal ? xMin : yMin, lenMax = horizontal ? xMax : yMax;
            double lenFloorMin = horizontal ? floorMinX : floorMinY;
            double lenFloorMax = horizontal ? floorMaxX : floorMaxY;

            // Со стороны здания — до дальней грани примыкающей стены, наружу — по оси;
            // торцевые стены затем ограничивают наружный край своей внутренней гранью
            bool outwardIsMax = horizontal
                ? floorMaxY - yMax <= yMin - floorMinY
                : floorMaxX - xMax <= xMin - floorMinX;
            double depthFrom, depthTo;
            if (outwardIsMax)
            {
                // On the building side the range is extended by half the adjoining wall width,
                // which is 0 when no wall was found. The outward side stays on its axis.
                depthFrom = horizontal ? yMin - bottomHalfWidth : xMin - leftHalfWidth;
                depthTo = horizontal ? yMax : xMax;
            }
            else
            {
                depthFrom = horizontal ? yMin : xMin;
                depthTo = horizontal ? yMax + topHalfWidth : xMax + rightHalfWidth;
            }
            double? innerFace = null;
            double edgeExclusion = RevitUnitService.FromMeters(EndExclusionM);
            // Walls that qualify here run along the depth direction, have a midpoint within
            // EndExclusionM of either loggia end, and cover at least 30% of the depth range.
            foreach (ExtWall w in allFloorWalls ?? [])
            {
                if (w.IsFinishLayer) continue;
                XYZ? u = WallUnit(w.Line);
                if (u == null || Math.Abs(u.DotProduct(depthUnit)) < TransverseReachM) continue;
                XYZ mid = w.Line.Evaluate(0.5, true);
                double t = mid.X * lenUnit.X + mid.Y * lenUnit.Y;
                if (Math.Abs(t - lenMin) > edgeExclusion && Math.Abs(t - lenMax) > edgeExclusion) continue;
                double a = w.Line.GetEndPoint(0).X * depthUnit.X + w.Line.GetEndPoint(0).Y * depthUnit.Y;
                double b = w.Line.GetEndPoint(1).X * depthUnit.X + w.Line.GetEndPoint(1).Y * depthUnit.Y;
                if (Math.Min(Math.Max(a, b), depthTo) - Math.Max(Math.Min(a, b), depthFrom) < (depthTo - depthFrom) * 0.30) continue;
                // The wall's endpoint farthest toward the outward side is taken, and the largest
                // such value over all qualifying walls replaces the outer end of the depth range.
                double inner = outwardIsMax ? Math.Max(a, b) : Math.Min(a, b);
                innerFace = innerFace == null ? inner : (outwardIsMax ? Math.Max(innerFace.Value, inner) : Math.Min(innerFace.Value, inner));
            }

            if (innerFace != null)
            {
                if (outwardIsMax) depthTo = innerFace.Value; else depthFrom = innerFace.Value;
            }

            // Half the depth minus 0.55 m, negated when outward is the max side. For example, a
            // 1.5 m depth gives 0.2 m, or −0.2 m.
            double textShift = (depthTo - depthFrom) / 2.0 - RevitUnitService.FromMeters(0.55);
            textShift = outwardIsMax ? -textShift : textShift;
            double offset = RevitUnitService.FromMeters(0.45);
            // Размер ставится у торцов лоджии, отстоящих от габарита этажа
            double tol = RevitUnitService.FromMeters(1.2);
            List<double> perimeterOffsets = [];
            if (lenMin - lenFloorMin > tol) perimeterOffsets.Add(lenMin - offset);
            if (lenFloorMax - lenMax > tol) perimeterOffsets.Add(lenMax + offset);
            foreach (double axis in perimeterOffsets)
            {
                ChainSegment seg = NewSegment(depthFrom, depthTo, axis, depthUnit, lenUnit);
                seg.DimCoordinate = axis;
                seg.TextShiftT = textShift;
                dims.Add(seg);
            }
        }

        return dims;
    }

    /// <summary>Неотапливаемые зоны лоджий: от оси стены со стороны здания на глубину лоджии,
    /// вдоль — по осям примыкающих стен.</summary>
    private static List<UnheatedZone> BuildLoggiaRoomZones(
        IReadOnlyList<PlanLabel> levelLabels, IReadOnlyList<ExtWall> allFloorWalls,
        double floorMinX, double floorMinY, double floorMaxX, double floorMaxY)
    {
        List<UnheatedZone> zones = [];
        foreach (PlanLabel room in levelLabels ?? [])
        {
            if (!IsLoggiaRoom(room)) continue;
            // Uses the wall-snapped box, so the zone starts on wall axes rather than on the room
            // box.
            if (!TryExpandRoomBoxToWallAxes(room, allFloorWalls, out XYZ min, out XYZ max)) continue;
            double spanX = max.X - min.X, spanY = max.Y - min.Y;
            if (Math.Min(RevitUnitService.ToMeters(spanX), RevitUnitService.ToMeters(spanY)) < 0.5) continue;
            if (Math.Max(RevitUnitService.ToMeters(spanX), RevitUnitService.ToMeters(spanY)) > 8.0) continue;
            bool horizontal = spanY <= spanX;
            XYZ u = horizontal ? XYZ.BasisX : XYZ.BasisY;
            XYZ outward;
            double axisC;
            if (horizontal)
            {
                bool outIsTop = floorMaxY - max.Y <= min.Y - floorMinY;
                outward = outIsTop ? XYZ.BasisY : XYZ.BasisY.Negate();
                // axisC is the building-side edge measured along outward, hence the sign change
                // for negative directions. For example, a horizontal loggia spanning y 2 to 3.5 ft
                // that faces down gives axisC −3.5 and OuterC −2.0.
                axisC = outIsTop ? min.Y : -max.Y;
            }
            else
            {
                bool outIsRight = floorMaxX - max.X <= min.X - floorMinX;
                outward = outIsRight ? XYZ.BasisX : XYZ.BasisX.Negate();
                axisC = outIsRight ? min.X : -max.X;
            }

            zones.Add(new UnheatedZone
            {
                Unit = u,
                Outward = outward,
                AxisC = axisC,
                OuterC = axisC + Math.Min(spanX, spanY),
                TMin = horizontal ? min.X : min.Y,
                TMax = horizontal ? max.X : max.Y
            });
        }

        return zones;
    }

    /// <summary>Габариты комнат: четыре размера по осям примыкающих стен.</summary>
    private static List<ChainSegment> BuildRoomExtentDimensions(
        IReadOnlyList<PlanLabel> rooms, IReadOnlyList<ExtWall> allFloorWalls)
    {
        List<ChainSegment> dims = [];
        // Each dimension line is pushed outward from its side by EndExclusionM. Rooms that share a
        // wall each produce their own segment here, with no merging.
        double offset = RevitUnitService.FromMeters(EndExclusionM);
        foreach (PlanLabel r in rooms ?? [])
        {
            if (!TryExpandRoomBoxToWallAxes(r, allFloorWalls, out XYZ min, out XYZ max)) continue;

            // Four segments per room, one on each snapped side: top and bottom run along X, left
            // and right along Y.
            ChainSegment expandTop = NewSegment(min.X, max.X, max.Y, XYZ.BasisX, XYZ.BasisY);
            expandTop.DimCoordinate = max.Y + offset;
            dims.Add(expandTop);
            ChainSegment expandBot = NewSegment(min.X, max.X, min.Y, XYZ.BasisX, XYZ.BasisY);
            expandBot.DimCoordinate = min.Y - offset;
            dims.Add(expandBot);
            ChainSegment expandLeft = NewSegment(min.Y, max.Y, min.X, XYZ.BasisY, XYZ.BasisX);
            expandLeft.DimCoordinate = min.X - offset;
            dims.Add(expandLeft);
            ChainSegment expandRight = NewSegment(min.Y, max.Y, max.X, XYZ.BasisY, XYZ.BasisX);
            expandRight.DimCoordinate = max.X + offset;
            dims.Add(expandRight);
        }

        return dims;
    }

    private static bool SegmentNearRooms(ChainSegment? segment, IReadOnlyList<PlanLabel> rooms)
    {
        // A null segment, unit or normal counts as not near any room.
        if (segment?.Unit == null || segment.Normal == null) return false;
        XYZ mid = At(segment.Unit, (segment.TStart + segment.TEnd) / 2.0,
            segment.Normal, segment.FaceCoordinate, 0);
        // True when the segment midpoint on its face line falls inside any room box grown by 2.5 m
        // on every side; rooms without a box are ignored.
        double pad = RevitUnitService.FromMeters(2.50);
        return rooms.Any(r => r.BoxMin != null && r.BoxMax != null
            && mid.X >= r.BoxMin.X - pad && mid.X <= r.BoxMax.X + pad
            && mid.Y >= r.BoxMin.Y - pad && mid.Y <= r.BoxMax.Y + pad);
    }
}
