/*
 * Rebuilds each room's computed list of exterior walls, windows and exterior doors in
 * analysis.ItemsByRoom from dimension-derived GOST elements, and never receives the model itself.
 * Apply first decides whether facade wall bays line up better with the analysis wall segments as
 * given or through the inverse of sourceToHost. It then gives each facade bay the room of its best
 * parallel segment on the same floor and groups every element that has a room by room key. For
 * each room key it replaces or merges the original vertical items with items built from those
 * elements; staircase rooms keep their original walls. A text report goes to a log file, and the
 * summary and log path go to analysis.Diagnostics.
 */
using Autodesk.Revit.DB;
using RalteVio.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RalteVio.Services
{
    /// <summary>
    /// Сверка расчётных элементов НС / ОК / НД по размерным линиям ГОСТа.
    ///
    /// ТОЛЬКО ЧТЕНИЕ: модель в этот класс не передаётся — он не может ничего записать.
    /// Меняется только расчётный список элементов по помещениям (analysis.ItemsByRoom).
    /// </summary>
    public class GostEnvelopeReconciliationService
    {
        /// <summary>Максимальное расстояние по нормали между баем ГОСТа и сегментом стены, м.</summary>
        private const double MaxNormalDistanceM = 0.6;

        /// <summary>Высота по умолчанию, если ни в элементе, ни в оригиналах, ни у помещения её нет.</summary>
        private const double DefaultHeightM = 3.0;

        /// <summary>
        /// Fixed path under the roaming application data folder; every Apply run overwrites this
        /// one file.
        /// </summary>
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZALLAVEL BIM", "gost_debug.log");

        /// <summary>
        /// Kept as a local of Apply and captured by its local functions and loops, so every
        /// increment lands in the same variable that the final summary reads.
        /// </summary>
        private struct Stats
        {
            /// <summary>
            /// Counts items built from GOST elements and placed in a room list, across all rooms.
            /// </summary>
            public int Replaced;
        }

        /// <summary>
        /// Правка analysis.ItemsByRoom in-place. roomsById нужен для этажей, имён и высот помещений.
        /// </summary>
        public string Apply(
            EnvelopeAnalysisResult analysis,
            IReadOnlyList<GostEnvelopeElementDto> envelope,
            IReadOnlyDictionary<ElementId, RoomDto> roomsById,
            Autodesk.Revit.DB.Transform sourceToHost = null)
        {
            // The report is collected in memory and written once, at the early exit or at the end,
            // so the file holds only the latest run.
            var log = new StringBuilder();
            log.AppendLine("=== ZALLAVEL BIM · сверка «Размеры по ГОСТ» · "
                + DateTime.Now + " ===");

            // With no analysis or no GOST elements nothing in ItemsByRoom changes, but the log is
            // still written so the file reflects this run.
            if (analysis == null || envelope == null || envelope.Count == 0)
            {
                log.AppendLine("Envelope пуст — нечего сверять.");
                WriteLog(log);
                return "ГОСТ: элементов нет.";
            }

            log.AppendLine($"Элементов ГОСТ: {envelope.Count} (НС {envelope.Count(e => IsWall(e.Kind))}, " +
                $"ОК {envelope.Count(e => IsWindow(e.Kind))}, НД {envelope.Count(e => IsDoor(e.Kind))}).");
            log.AppendLine($"Сегментов анализа: {analysis.ExteriorWallSegments?.Count ?? 0}.");
            // Only reported. Elements with a room already set are grouped under it later, unless
            // they are facade bays that a segment below reassigns.
            int withRoom = envelope.Count(e => e.RoomId != null && e.RoomId != ElementId.InvalidElementId);
            log.AppendLine($"С заранее заданным помещением (ПУИ и т.п.): {withRoom}.");

            // Фасадные баи НС, которым назначаются помещения по сегментам анализа.
            var facadeBays = envelope
                .Where(e => IsWall(e.Kind) && e.Origin == "FACADE" && e.Start != null && e.End != null)
                .ToList();
            // The inverse of sourceToHost is only a candidate frame for the segments; a null or
            // identity transform leaves a single frame to try.
            Autodesk.Revit.DB.Transform frameTransform =
                sourceToHost != null && !sourceToHost.IsIdentity ? sourceToHost.Inverse : null;
            int overlapDirect = CountFrameOverlaps(facadeBays, analysis.ExteriorWallSegments, null);
            int overlapInverse = frameTransform != null
                ? CountFrameOverlaps(facadeBays, analysis.ExteriorWallSegments, frameTransform)
                : 0;
            // The frame is chosen by vote. With 3 matches as given and 12 through the inverse,
            // segments are mapped through the inverse for room assignment; on a tie, such as 5 and
            // 5, the coordinates are used as they are.
            var segmentTransform = overlapInverse > overlapDirect ? frameTransform : null;
            log.AppendLine($"Перекрытий бай↔сегмент: как есть = {overlapDirect}, через обратный трансформ = {overlapInverse}.");
            log.AppendLine("Выбрана система: " +
                (segmentTransform == null ? "координаты анализа" : "координаты хоста (обратный трансформ)"));
            // Floor per room key, with int.MinValue for an unknown room or floor; that value turns
            // off the floor filter during assignment.
            var floorByRoom = new Dictionary<int, int>();
            if (roomsById != null)
                foreach (var kv in roomsById)
                    floorByRoom[RevitElementId.Int(kv.Key)] = kv.Value?.FloorIndex ?? int.MinValue;
            // Writes bay.RoomId in place. It must run before the grouping below, so that newly
            // assigned bays fall into their rooms.
            AssignFacadeBaysToRooms(facadeBays, analysis.ExteriorWallSegments, segmentTransform, floorByRoom);

            // Индекс элементов ГОСТа по расчётному помещению.
            var byRoom = envelope
                .Where(e => e != null && e.RoomId != null
                    && e.RoomId != ElementId.InvalidElementId
                    && e.WidthM > 0.0001)
                .GroupBy(e => RevitElementId.Int(e.RoomId))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Ключ помещения: int → ElementId. Берём из ItemsByRoom и из элементов ГОСТа.
            var ridByKey = new Dictionary<int, ElementId>();
            // Ids already in ItemsByRoom are preferred so the result is written back under the
            // same key. Rooms known only from GOST elements take the RoomId of their first
            // element.
            foreach (var rid in analysis.ItemsByRoom.Keys)
                ridByKey[RevitElementId.Int(rid)] = rid;
            foreach (var kv in byRoom)
                if (!ridByKey.ContainsKey(kv.Key))
                    ridByKey[kv.Key] = kv.Value[0].RoomId;

            log.AppendLine($"Фасадных баёв: {facadeBays.Count}, предзадано элементов: {byRoom.Values.Sum(v => v.Count)}.");
            log.AppendLine("--- по помещениям расчёта ---");

            int rooms = 0;
            var stats = new Stats();
            // The union means rooms that have only original items, and rooms that have only GOST
            // elements, are both processed.
            var allKeys = new HashSet<int>(analysis.ItemsByRoom.Keys.Select(k => RevitElementId.Int(k)));
            allKeys.UnionWith(byRoom.Keys);
            foreach (int roomInt in allKeys)
            {
                // Falls back to an id rebuilt from the integer key when neither source supplied
                // one.
                var rid = ridByKey.TryGetValue(roomInt, out var r) ? r : new ElementId((long)roomInt);

                RoomDto room = null;
                roomsById?.TryGetValue(rid, out room);
                string name = room?.Name ?? roomInt.ToString();
                // Staircase rooms are recognised by name. They take the branch that keeps original
                // walls.
                bool flagged = room != null && DefaultSettingsFactory.IsStaircase(room.Name);

                int floor = room?.FloorIndex ?? int.MinValue;
                analysis.ItemsByRoom.TryGetValue(rid, out var originalList);
                // A copy, so the original list is only read while the new one is built; the new
                // list then replaces the dictionary entry.
                var original = originalList?.ToList() ?? new List<EnvelopeItemDto>();
                // Zero when the room is unknown or has no positive height, so ResolveHeight goes
                // on to the element, the originals or the default.
                var roomH = room?.HeightM > 0.0001 ? room.HeightM : 0.0;
                byRoom.TryGetValue(roomInt, out var list);
                list = list ?? new List<GostEnvelopeElementDto>();

                // Nothing to rebuild; the room's entry is left untouched and not counted.
                if (original.Count == 0 && list.Count == 0) continue;

                // Origin "FACADE" is matched exactly here, while LOGGIA and BASEMENT below are
                // compared ignoring case.
                var faNs = list.Where(e => IsWall(e.Kind) && e.Origin == "FACADE").ToList();
                var rawNs = list.Where(e => IsWall(e.Kind) && e.Origin != "FACADE").ToList();
                var openings = list.Where(e => IsWindow(e.Kind) || IsDoor(e.Kind)).ToList();

                var loggiaFacadeNs = rawNs.Where(e => string.Equals(
                    e.Origin, "LOGGIA", StringComparison.OrdinalIgnoreCase)).ToList();
                // Given two or more loggia walls, facade bays assigned through a chain across the
                // loggia collapse to their single widest one. Bays [2.1 chain, 3.4 chain, 5.0
                // other] become [5.0, 3.4].
                if (loggiaFacadeNs.Count >= 2)
                {
                    var facadeFromChain = faNs.Where(e => !string.Equals(
                        e.AssignmentMethod, "dimension-chain-through-loggia",
                        StringComparison.OrdinalIgnoreCase)).ToList();
                    var invertedLoggia = faNs.Where(e => string.Equals(
                        e.AssignmentMethod, "dimension-chain-through-loggia",
                        StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(e => e.WidthM).FirstOrDefault();
                    faNs = facadeFromChain;
                    if (invertedLoggia != null) faNs.Add(invertedLoggia);
                }

                // Для ПУИ основной выдачей остаётся габарит помещения;
                // фасадные размерные НС не должны её перетягивать.
                if (room != null && EnvelopeClassifier.IsPuiBasement(room))
                {
                    // Facade bays are dropped, and of the raw walls only the BASEMENT envelope
                    // survives; openings are not affected.
                    faNs.Clear();
                    rawNs = rawNs.Where(e => string.Equals(e.Origin, "BASEMENT", StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Advances only when a generated id is used, so the fallback ids within one room
                // run 0, 1, 2 and so on.
                int index = 0;

                // Turns one GOST element into a result item. Geometry comes from the element, and
                // host, construction name, orientation and source room come from the matched
                // original template.
                EnvelopeItemDto Build(GostEnvelopeElementDto g)
                {
                    // Walls take the room height first; openings take their own height first.
                    double heightM = ResolveHeight(g, original, roomH);
                    if (heightM <= 0.0001) return null;

                    // Width is rounded in two steps: 1.2345 becomes 1.235 and then 1.24, where a
                    // single round to 0.01 would give 1.23.
                    double widthM = RoundDimension2(g.WidthM);
                    var template = FindTemplate(g, original);

                    // A single source id wins over the template's. The area multiplies the rounded
                    // width by the unrounded height before rounding: 1.24 × 2.745 = 3.4038 gives
                    // 3.40. K is left at zero.
                    var item = new EnvelopeItemDto
                    {
                        SourceElementId = g.SourceElementIds.Count == 1
                            ? new ElementId((long)g.SourceElementIds[0])
                            : template?.SourceElementId ?? ElementId.InvalidElementId,
                        SourceUniqueId = string.IsNullOrWhiteSpace(g.StableId)
                            ? $"GOST-{roomInt}-{index++}-{g.Kind}-{g.Origin}"
                            : g.StableId,
                        HostElementId = template?.HostElementId ?? ElementId.InvalidElementId,
                        HostUniqueId = template?.HostUniqueId,
                        ConstructionCode = g.Kind,
                        ConstructionName = template?.ConstructionName,
                        Orientation = template?.Orientation ?? string.Empty,
                        Quantity = 1,
                        WidthM = widthM,
                        HeightM = Round2(heightM),
                        AreaM2 = Round2(widthM * heightM),
                        K = 0.0,
                        IsFromLoggia = g.Origin == "LOGGIA" || (template?.IsFromLoggia ?? false),
                        SourceRoomNumber = template?.SourceRoomNumber ?? room?.Number,
                        SourceRoomName = template?.SourceRoomName ?? room?.Name,
                        DetectionReason = "Размер из «" + (g.DimensionViewName ?? "Размеры_*") + "»; назначение=" +
                            (g.AssignmentMethod ?? "dimension") +
                            (g.Origin == "LOGGIA" ? " (НС от лоджии)"
                             : g.Origin == "BASEMENT" ? " (габарит ПУИ)" : string.Empty),
                    };
                    return item;
                }

                // Despite its name, this handles openings. It appends them to target after any
                // walls already there.
                void FinalizeWalls(List<EnvelopeItemDto> target)
                {
                    // When GOST openings exist they are built and added. Original openings survive
                    // only where no GOST opening of the same kind matches their size.
                    if (openings.Count > 0)
                    {
                        foreach (var g in openings)
                        {
                            var it = Build(g);
                            if (it != null) { target.Add(it); stats.Replaced++; }
                        }

                        // An original door is kept unless a GOST door lies within 0.15 m in width
                        // and 0.35 m in height. An original 0.90 × 2.10 door is dropped if a GOST
                        // door measures 1.00 × 2.30.
                        foreach (var originalDoor in original.Where(i => IsDoor(i.ConstructionCode)))
                        {
                            bool exactDimensionExists = openings.Any(g =>
                                IsDoor(g.Kind)
                                && Math.Abs(RoundDimension2(g.WidthM) - originalDoor.WidthM) <= 0.15
                                && Math.Abs(ResolveHeight(g, original, roomH) - originalDoor.HeightM) <= 0.35);

                            if (!exactDimensionExists)
                                target.Add(originalDoor);
                        }

                        // Only staircase rooms keep unmatched original windows. In other rooms
                        // GOST windows replace all original windows whenever any GOST opening
                        // exists.
                        if (flagged)
                        {
                            foreach (var originalWindow in original.Where(i => IsWindow(i.ConstructionCode)))
                            {
                                bool exactDimensionExists = openings.Any(g =>
                                    IsWindow(g.Kind)
                                    && Math.Abs(RoundDimension2(g.WidthM) - originalWindow.WidthM) <= 0.15
                                    && Math.Abs(ResolveHeight(g, original, roomH) - originalWindow.HeightM) <= 0.35);

                                if (!exactDimensionExists)
                                    target.Add(originalWindow);
                            }
                        }
                    }
                    else
                    {
                        // With no GOST openings at all, every original window and door stays as it
                        // was.
                        foreach (var kept in original.Where(i => IsWindow(i.ConstructionCode) || IsDoor(i.ConstructionCode)))
                            target.Add(kept);
                    }
                }

                List<EnvelopeItemDto> vertical;

                // Staircase rooms keep every original non-opening item, walls included, and ignore
                // GOST facade and raw walls, apart from loggia elements.
                if (flagged)
                {
                    var fixedList = original.Where(i =>
                        !IsWindow(i.ConstructionCode) && !IsDoor(i.ConstructionCode)).ToList();
                    FinalizeWalls(fixedList);

                    // Selects by exact Origin "LOGGIA" over the full room list, so loggia elements
                    // of any kind are added here.
                    foreach (var g in list.Where(e => e.Origin == "LOGGIA"))
                    {
                        var it = Build(g);
                        if (it != null) { fixedList.Add(it); stats.Replaced++; }
                    }
                    vertical = fixedList;
                }
                else
                {
                    // Original walls, windows and doors are all removed first. A room with
                    // original items but no GOST walls is left with no wall items.
                    vertical = original.Where(i => !IsVertical(i.ConstructionCode)).ToList();

                    if (faNs.Count > 0)
                    {
                        foreach (var g in faNs)
                        {
                            var it = Build(g);
                            if (it != null) { vertical.Add(it); stats.Replaced++; }
                        }
                    }

                    // Raw walls, such as loggia or basement ones, follow the facade bays, and the
                    // openings come last.
                    foreach (var g in rawNs)
                    {
                        var it = Build(g);
                        if (it != null) { vertical.Add(it); stats.Replaced++; }
                    }

                    // Walls are placed first, so openings follow them in the list.
                    FinalizeWalls(vertical);
                }

                // Drops walls 0.05 m wide or narrower, including originals kept in staircase
                // rooms; other items pass.
                vertical = vertical.Where(KeepFacadeNs).ToList();
                // Replaces the room's whole entry. An id that is not yet in ItemsByRoom gains a
                // new entry.
                analysis.ItemsByRoom[rid] = vertical;
                rooms++;
                // Each wall is logged with its reason in braces, so the log shows which dimension
                // and assignment produced it.
                var widthText = string.Join("/",
                    vertical.Where(i => IsWall(i.ConstructionCode))
                        .Select(i => i.WidthM.ToString("0.00") + "{" + (i.DetectionReason ?? string.Empty) + "}"));
                var windowText = string.Join("/", vertical.Where(i => IsWindow(i.ConstructionCode)).Select(i => i.WidthM.ToString("0.00")));
                var doorText = string.Join("/", vertical.Where(i => IsDoor(i.ConstructionCode)).Select(i => i.WidthM.ToString("0.00")));
                var roomArea = room != null ? room.AreaM2.ToString("0.0") : "—";
                log.AppendLine($"«{name}» (S={roomArea}, эт.{floor}): НС [{widthText}], ОК [{windowText}], НД [{doorText}] (м) — перестроено.");
            }

            // Counts rooms rebuilt and items built from GOST elements, not the original items
            // kept.
            string msg = $"Размеры из «Размеров по ГОСТ»: помещений перестроено {rooms}, элементов НС/ОК/НД {stats.Replaced}.";
            log.AppendLine("--- итог ---");
            log.AppendLine(msg);

            WriteLog(log);
            // Skipped when Diagnostics is null; the message is returned either way.
            analysis.Diagnostics?.Add(msg);
            analysis.Diagnostics?.Add("Подробности сверки: " + LogPath);
            return msg;
        }

        /// <summary>
        /// Назначает фасадным баям помещения по сегментам анализа: берётся параллельный
        /// сегмент рядом с баем с наибольшим перекрытием, при равном перекрытии — более узкий.
        /// </summary>
        private static void AssignFacadeBaysToRooms(
            IReadOnlyList<GostEnvelopeElementDto> facadeBays,
            IReadOnlyList<ExteriorWallSegmentDto> segments,
            Transform segmentTransform,
            IReadOnlyDictionary<int, int> floorByRoom)
        {
            // Without segments, bays keep whatever RoomId they already had.
            if (facadeBays == null || segments == null || segments.Count == 0) return;
            // Segments without a valid room or endpoints cannot name a room and are left out.
            // Their endpoints are mapped into the chosen frame once, here.
            var segInfo = segments.Where(s => s != null && s.RoomId != null && s.RoomId != ElementId.InvalidElementId
                    && s.Start != null && s.End != null)
                .Select(s => new
                {
                    s.RoomId,
                    Floor = floorByRoom != null && floorByRoom.TryGetValue(RevitElementId.Int(s.RoomId), out var f) ? f : int.MinValue,
                    Start = segmentTransform == null ? s.Start : segmentTransform.OfPoint(s.Start),
                    End = segmentTransform == null ? s.End : segmentTransform.OfPoint(s.End),
                    s.WidthM,
                })
                .ToList();
            if (segInfo.Count == 0) return;

            foreach (var bay in facadeBays)
            {
                // Plan direction only; Z is ignored everywhere in this matching.
                var d = new XYZ(bay.End.X - bay.Start.X, bay.End.Y - bay.Start.Y, 0.0);
                if (d.GetLength() < 1e-6) continue;
                var v = d.Normalize();
                // Signed distance of the bay's line from the origin along its left normal;
                // compared with the same value for each segment to get their separation.
                double at = bay.Start.X * -v.Y + bay.Start.Y * v.X;
                double ba0 = Project(bay.Start, v), ba1 = Project(bay.End, v);
                // The bay's extent along its own direction, widened by 0.1 m at each end to absorb
                // small gaps at junctions.
                double s0 = Math.Min(ba0, ba1) - RevitUnitService.FromMeters(0.1);
                double s1 = Math.Max(ba0, ba1) + RevitUnitService.FromMeters(0.1);
                // The bay's midpoint must fall inside the segment, within the 0.1 m tolerance held
                // in along, which rules out segments that only touch an end.
                double bm = (ba0 + ba1) / 2.0;
                double along = RevitUnitService.FromMeters(0.1);

                ElementId best = null;
                double bestOverlap = 0.0;
                double bestWidth = double.MaxValue;
                foreach (var s in segInfo)
                {
                    // Floors are compared only when both are known.
                    if (bay.FloorIndex != int.MinValue && s.Floor != int.MinValue
                        && s.Floor != bay.FloorIndex) continue;

                    var sd = new XYZ(s.End.X - s.Start.X, s.End.Y - s.Start.Y, 0.0);
                    if (sd.GetLength() < 1e-6) continue;
                    var vs = sd.Normalize();
                    // Requires the directions to be within about 25.8° of parallel (|cos| ≥ 0.9),
                    // either way round.
                    if (Math.Abs(v.DotProduct(vs)) < 0.9) continue;
                    // The segment's start must lie within MaxNormalDistanceM of the bay's line,
                    // measured along the bay's normal.
                    if (Math.Abs(s.Start.X * -v.Y + s.Start.Y * v.X - at) > RevitUnitService.FromMeters(MaxNormalDistanceM)) continue;

                    double s20 = Project(s.Start, v), s21 = Project(s.End, v);
                    double l0 = Math.Min(s20, s21), l1 = Math.Max(s20, s21);
                    if (bm < l0 - along || bm > l1 + along) continue;

                    // Overlap of the segment with the widened bay range; anything up to 0.05 m
                    // counts as no contact.
                    double overlap = Math.Min(l1, s1) - Math.Max(l0, s0);
                    if (overlap <= RevitUnitService.FromMeters(0.05)) continue;

                    double w = s.WidthM;
                    // A missing segment width is replaced by its projected length in metres.
                    if (w <= 0.0001) w = RevitUnitService.ToMeters(l1 - l0);
                    // More overlap by over 0.05 m wins. Within 0.05 m, a segment narrower by over
                    // 0.05 m wins: overlaps of 3.00 m on a 6 m segment and 2.98 m on a 3 m segment
                    // go to the 3 m one.
                    bool greater = overlap > bestOverlap + RevitUnitService.FromMeters(0.05);
                    bool equal = Math.Abs(overlap - bestOverlap) <= RevitUnitService.FromMeters(0.05);
                    bool narrower = w + 0.05 < bestWidth;
                    if (greater || (equal && narrower)
                        || (best == null && overlap > bestOverlap))
                    {
                        bestOverlap = overlap;
                        bestWidth = w;
                        best = s.RoomId;
                    }
                }
                // A bay with no qualifying segment keeps its previous RoomId.
                if (best != null) bay.RoomId = best;
            }
        }

        /// <summary>Число фасадных баёв, для которых найден перекрывающийся сегмент анализа (с учётом трансформа).</summary>
        private static int CountFrameOverlaps(
            IReadOnlyList<GostEnvelopeElementDto> facadeBays,
            IReadOnlyList<ExteriorWallSegmentDto> segments,
            Transform segmentTransform)
        {
            // Used only to vote between frames, so empty input simply scores zero.
            if (facadeBays == null || facadeBays.Count == 0 || segments == null || segments.Count == 0) return 0;
            var segInfo = segments
                .Where(s => s != null && s.Start != null && s.End != null)
                .Select(s => new[]
                {
                    segmentTransform == null ? s.Start : segmentTransform.OfPoint(s.Start),
                    segmentTransform == null ? s.End : segmentTransform.OfPoint(s.End),
                })
                .ToList();
            int matched = 0;
            foreach (var bay in facadeBays)
            {
                var d = new XYZ(bay.End.X - bay.Start.X, bay.End.Y - bay.Start.Y, 0.0);
                if (d.GetLength() < 1e-6) continue;
                var v = d.Normalize();
                double at = bay.Start.X * -v.Y + bay.Start.Y * v.X;
                // Same widened bay range as in assignment, but no midpoint or floor test is
                // applied here.
                double s0 = Math.Min(Project(bay.Start, v), Project(bay.End, v)) - RevitUnitService.FromMeters(0.1);
                double s1 = Math.Max(Project(bay.Start, v), Project(bay.End, v)) + RevitUnitService.FromMeters(0.1);
                foreach (var seg in segInfo)
                {
                    var sd = new XYZ(seg[1].X - seg[0].X, seg[1].Y - seg[0].Y, 0.0);
                    if (sd.GetLength() < 1e-6) continue;
                    var vs = sd.Normalize();
                    if (Math.Abs(v.DotProduct(vs)) < 0.9) continue;
                    if (Math.Abs(seg[0].X * -v.Y + seg[0].Y * v.X - at) > RevitUnitService.FromMeters(MaxNormalDistanceM)) continue;
                    double l0 = Project(seg[0], v), l1 = Project(seg[1], v);
                    // A stricter contact of 0.2 m makes the vote count clear matches only.
                    if (Math.Min(Math.Max(l0, l1), s1) - Math.Max(Math.Min(l0, l1), s0) > RevitUnitService.FromMeters(0.2))
                    {
                        // Each bay counts at most once, whatever the number of segments it
                        // touches.
                        matched++;
                        break;
                    }
                }
            }
            return matched;
        }

        /// <summary>Ширина НС из «Размеры по ГОСТ» (фасадный бай, перекрывающий этот сегмент). Без размера — 0.</summary>
        private static double MatchBayWidth(EnvelopeItemDto nsItem,
            IReadOnlyDictionary<int, XYZ[]> segByWall,
            IReadOnlyList<GostEnvelopeElementDto> facadeNs)
        {
            // Returns 0 for any missing input, and 0 means no width was found.
            if (nsItem == null || segByWall == null || facadeNs == null || facadeNs.Count == 0)
                return 0;

            XYZ[] s = null;
            // Finds the wall's segment by source element id first, then by host element id.
            if (nsItem.SourceElementId != null && nsItem.SourceElementId != ElementId.InvalidElementId)
                segByWall.TryGetValue(RevitElementId.Int(nsItem.SourceElementId), out s);
            if (s == null && nsItem.HostElementId != null && nsItem.HostElementId != ElementId.InvalidElementId)
                segByWall.TryGetValue(RevitElementId.Int(nsItem.HostElementId), out s);
            if (s == null) return 0;

            var d = new XYZ(s[1].X - s[0].X, s[1].Y - s[0].Y, 0.0);
            if (d.GetLength() < 1e-6) return 0;
            var v = d.Normalize();
            double at = s[0].X * -v.Y + s[0].Y * v.X;
            double sl0 = Project(s[0], v), sl1 = Project(s[1], v);
            double s0 = Math.Min(sl0, sl1) - RevitUnitService.FromMeters(0.1);
            double s1 = Math.Max(sl0, sl1) + RevitUnitService.FromMeters(0.1);

            double best = 0;
            // Starts at 0.1 m, so only a bay overlapping the segment by more than that can supply
            // a width.
            double bestOv = RevitUnitService.FromMeters(0.1);
            foreach (var g in facadeNs)
            {
                var gd = new XYZ(g.End.X - g.Start.X, g.End.Y - g.Start.Y, 0.0);
                if (gd.GetLength() < 1e-6) continue;
                var gv = gd.Normalize();
                if (Math.Abs(v.DotProduct(gv)) < 0.9) continue;
                if (Math.Abs(g.Start.X * -v.Y + g.Start.Y * v.X - at) > RevitUnitService.FromMeters(MaxNormalDistanceM)) continue;
                double g0 = Project(g.Start, v), g1 = Project(g.End, v);
                double ov = Math.Min(Math.Max(g0, g1), s1) - Math.Max(Math.Min(g0, g1), s0);
                // The bay with the largest overlap gives its width; the first one wins on equal
                // overlap.
                if (ov > bestOv)
                {
                    bestOv = ov;
                    best = g.WidthM;
                }
            }
            return best;
        }

        /// <summary>
        /// Order for walls: room height, then the tallest original of the same code, then the
        /// element's own height. Openings start with their own height. Both continue to the tallest
        /// original vertical item, the room height, and finally DefaultHeightM.
        /// </summary>
        private static double ResolveHeight(GostEnvelopeElementDto element, List<EnvelopeItemDto> original, double roomHeightM)
        {
            if (IsWall(element.Kind) && roomHeightM > 0.0001) return roomHeightM;
            if (!IsWall(element.Kind) && element.HeightM > 0.0001) return element.HeightM;

            // A window with no height in a room with original windows of 1.5 m and 1.8 m gets 1.8
            // m.
            var exact = original.Where(i => string.Equals(i.ConstructionCode, element.Kind, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.HeightM).FirstOrDefault();
            if (exact != null && exact.HeightM > 0.0001) return exact.HeightM;
            if (element.HeightM > 0.0001) return element.HeightM;

            var verticals = original.Where(i => IsVertical(i.ConstructionCode) && i.HeightM > 0.0001);
            var bestVertical = verticals.OrderByDescending(i => i.HeightM).FirstOrDefault();
            if (bestVertical != null) return bestVertical.HeightM;

            // For walls this line is reached only when the room height is zero, so the default
            // applies.
            return roomHeightM > 0.0001 ? roomHeightM : DefaultHeightM;
        }

        private static EnvelopeItemDto FindTemplate(GostEnvelopeElementDto element, List<EnvelopeItemDto> original)
        {
            // The template is the original item with the same single source id if there is one.
            // Otherwise it is the tallest original with the same code, of those that face the way
            // a facade element faces (its orientation and wall are the template's), or null.
            if (element.SourceElementIds.Count == 1)
            {
                int id = element.SourceElementIds[0];
                var exact = original.FirstOrDefault(i => i.SourceElementId != null && RevitElementId.Int(i.SourceElementId) == id);
                if (exact != null) return exact;
            }
            // Inward is negated to get the outward direction, which is ranked against the
            // originals' Orientation.
            string facing = element.Inward == null ? null : EnvelopeClassifier.OrientationFromVector(-element.Inward.X, -element.Inward.Y);
            return original.Where(i => string.Equals(i.ConstructionCode, element.Kind, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => facing != null && i.Orientation == facing)
                .ThenByDescending(i => i.HeightM)
                .FirstOrDefault();
        }

        /// <summary>
        /// Overwrites the log as UTF-8 text; any I/O error is swallowed so logging never interrupts
        /// Apply.
        /// </summary>
        private static void WriteLog(StringBuilder log)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.WriteAllText(LogPath, log.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Filter for result lists: null items and non-walls pass, and walls pass only when wider
        /// than 0.05 m.
        /// </summary>
        private static bool KeepFacadeNs(EnvelopeItemDto item)
        {
            if (item == null || !IsWall(item.ConstructionCode)) return true;

            return item.WidthM > 0.05;
        }

        /// <summary>
        /// The three codes that reconciliation replaces; every other original item passes through
        /// unchanged.
        /// </summary>
        private static bool IsVertical(string code) =>
            IsWall(code) || IsWindow(code) || IsDoor(code);

        /// <summary>
        /// Compared ignoring case against the classifier's codes, so a null code matches none of
        /// them.
        /// </summary>
        private static bool IsWall(string code) => string.Equals(code, EnvelopeClassifier.OuterWallCode, StringComparison.OrdinalIgnoreCase);
        private static bool IsWindow(string code) => string.Equals(code, EnvelopeClassifier.WindowCode, StringComparison.OrdinalIgnoreCase);
        private static bool IsDoor(string code) => string.Equals(code, EnvelopeClassifier.ExteriorDoorCode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Dot product in plan. With a unit direction it gives the position along that direction.
        /// </summary>
        private static double Project(XYZ point, XYZ unit)
            => point.X * unit.X + point.Y * unit.Y;

        /// <summary>
        /// Midpoints go away from zero instead of to the even digit.
        /// </summary>
        private static double Round2(double value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Округление размера: сначала до 0,001 м, затем до 0,01 м.
        /// </summary>
        private static double RoundDimension2(double value)
            => (double)Math.Round(Math.Round((decimal)value, 3, MidpointRounding.AwayFromZero), 2,
                MidpointRounding.AwayFromZero);
    }
}
