/*
 * Finds, for each calculation room of a Revit model, the exterior envelope items a heat-loss
 * calculation needs: exterior wall strips, windows, exterior doors, and the outer walls and
 * glazing of loggias that belong to the room; a separate call builds floor, slab and roof entries
 * by level. Analyze resets the instance's caches, gathers the boundary segments of all rooms once,
 * and indexes them by room, by source element and by wall key; the exterior tests, the
 * loggia-to-room matching and the opening search all read those indexes. Segments on the same wall
 * are merged per room into width-by-height items, and openings hosted in those walls, or lying
 * near them without a host, are attached to the same room. Each accepted item becomes an
 * EnvelopeItemDto filed under its room, and every decision is logged to a diagnostics list that is
 * turned into text lines at the end. The public lookup methods read the state Analyze sets, so
 * Analyze must run first on the same instance.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// Keeps per-run state in its fields, so one instance serves one analysis at a time; each Analyze
/// call clears and rebuilds that state.
/// </summary>
public class EnvelopeDetectionService
{
    /// <summary>
    /// Decision records gathered during one run; Analyze turns each into a single text line after
    /// all rooms are processed.
    /// </summary>
    private readonly List<DiagnosticRecord> _diagnostics = new List<DiagnosticRecord>();
    /// <summary>
    /// Keys of openings already emitted, made of the opening's unique id, the room id and the wall
    /// key, compared without case; the set is not cleared between rooms, so the same opening
    /// reached again for the same room and wall is skipped.
    /// </summary>
    private readonly HashSet<string> _openingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Integer room id to room, filled from AllRooms; turns a boundary segment's RoomId back into a
    /// Room for neighbour and loggia checks.
    /// </summary>
    private readonly Dictionary<int, Room> _allRoomsByIntId = new Dictionary<int, Room>();
    /// <summary>
    /// Boundary segments grouped by the owning room's integer id; BoundariesFor reads from here.
    /// </summary>
    private readonly Dictionary<int, List<BoundaryInfo>> _boundariesByRoom = new Dictionary<int, List<BoundaryInfo>>();
    /// <summary>
    /// Segments grouped by the integer id of their source element; only segments with a valid
    /// source id are filed, and HasRoomOnOppositeSide uses this when a wall has no entry by key.
    /// </summary>
    private readonly Dictionary<int, List<BoundaryInfo>> _boundariesByElement = new Dictionary<int, List<BoundaryInfo>>();
    /// <summary>
    /// Segments grouped by wall key, either "host:" plus the id for a host wall or a linked wall's
    /// global key; the same wall seen from two rooms lands in one list, which is how the room on
    /// its other side is found.
    /// </summary>
    private readonly Dictionary<string, List<BoundaryInfo>> _boundariesByWallKey = new Dictionary<string, List<BoundaryInfo>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Host document of the current run; wall lookups, source resolution and candidate scans read
    /// it.
    /// </summary>
    private Document _document;
    /// <summary>
    /// Rooms, exclusions, loggias and settings of the current run; methods called without their own
    /// context fall back to this one.
    /// </summary>
    private EnvelopeDetectionContext _context;
    /// <summary>
    /// Index of walls in linked models, rebuilt per run; it resolves linked wall keys, supplies
    /// link transforms and lists the links scanned for hostless windows.
    /// </summary>
    private LinkedWallIndex _linkedWallIndex;
    /// <summary>
    /// Geometry index of linked walls, rebuilt per run; it matches boundary curves to linked walls
    /// and feeds the footprint service.
    /// </summary>
    private LinkedGeometryIndex _linkedGeometryIndex;
    /// <summary>
    /// Gives building footprints per normalized level for the linked-wall exterior test; its own
    /// diagnostics are appended after all room records.
    /// </summary>
    private BuildingFootprintService _footprintService;

    /// <summary>
    /// Entry point for one run. Null room lists and a null exclusion set become empty, caches are
    /// cleared, all rooms' segments are indexed, and then each calculation room's envelope is
    /// converted and filed. Items whose room has no entry in calculationRoomDtos are dropped by
    /// AddInfo, so loggia items survive only through their target room.
    /// </summary>
    public EnvelopeAnalysisResult Analyze(
        Document document,
        IReadOnlyList<Room> calculationRooms,
        IReadOnlyList<Room> allRooms,
        IReadOnlyDictionary<ElementId, RoomDto> calculationRoomDtos,
        HashSet<ElementId> excludedRoomIds,
        CalculationSettingsDto settings,
        IReadOnlyDictionary<ElementId, string> thermalClassByRoomId = null)
    {
        _document = document;
        // ThermalClassByRoomId is rekeyed by integer id so IsExteriorBufferRoom can look rooms up
        // through RevitElementId.Int; MinWallSegmentLength is in metres because KeepWall compares
        // it with widths already converted and rounded to metres.
        _context = new EnvelopeDetectionContext
        {
            MainDocument = document,
            AllRooms = (allRooms ?? new List<Room>()).ToList(),
            CalculationRooms = (calculationRooms ?? new List<Room>()).ToList(),
            ExcludedRoomIds = excludedRoomIds ?? new HashSet<ElementId>(),
            Settings = settings,
            // Минимальная длина наружного сегмента стены после объединения
            // смежных элементов.
            MinWallSegmentLength = 0.30,
            ThermalClassByRoomId = ToIntDictionary(thermalClassByRoomId)
        };
        // Excluded rooms are taken from AllRooms only, so an excluded id with no room in that list
        // adds nothing here.
        _context.ExcludedRooms = _context.AllRooms
            .Where(r => _context.ExcludedRoomIds.Contains(r.Id))
            .ToList();
        // Loggias are picked from all rooms by room type, not from the calculation rooms, so they
        // can later be matched to a calculation room by shared boundary.
        _context.LoggiaRooms = _context.AllRooms
            .Where(IsLoggia)
            .ToList();

        // Clearing must come before indexing: opening keys left from a previous run would suppress
        // openings, and old segments would be mixed into the new indexes.
        _diagnostics.Clear();
        _openingKeys.Clear();
        _allRoomsByIntId.Clear();
        _boundariesByRoom.Clear();
        _boundariesByElement.Clear();
        _boundariesByWallKey.Clear();
        // The link indexes and the footprint service are created before the segments are
        // collected, because ResolveBoundarySource uses them while each segment is indexed.
        _linkedWallIndex = new LinkedWallIndex(document, settings?.ExteriorWallTypeSettings);
        _linkedGeometryIndex = new LinkedGeometryIndex(document, settings?.ExteriorWallTypeSettings);
        _footprintService = new BuildingFootprintService(_linkedGeometryIndex, settings?.ExteriorWallTypeSettings);

        // Rooms with the same integer id overwrite each other, so the last one in AllRooms wins.
        foreach (var room in _context.AllRooms)
            _allRoomsByIntId[RevitElementId.Int(room.Id)] = room;

        // Each segment is filed in up to three indexes: always by room, by source element when its
        // id is valid, and by wall key when it has one.
        foreach (var boundary in CollectBoundarySegments(_context.AllRooms))
        {
            List<BoundaryInfo> list;
            if (!_boundariesByRoom.TryGetValue(RevitElementId.Int(boundary.RoomId), out list))
            {
                list = new List<BoundaryInfo>();
                _boundariesByRoom[RevitElementId.Int(boundary.RoomId)] = list;
            }
            list.Add(boundary);

            if (boundary.SourceElementId != ElementId.InvalidElementId)
            {
                List<BoundaryInfo> byElement;
                if (!_boundariesByElement.TryGetValue(RevitElementId.Int(boundary.SourceElementId), out byElement))
                {
                    byElement = new List<BoundaryInfo>();
                    _boundariesByElement[RevitElementId.Int(boundary.SourceElementId)] = byElement;
                }
                byElement.Add(boundary);
            }

            if (!string.IsNullOrWhiteSpace(boundary.WallKey))
            {
                List<BoundaryInfo> byWallKey;
                if (!_boundariesByWallKey.TryGetValue(boundary.WallKey, out byWallKey))
                {
                    byWallKey = new List<BoundaryInfo>();
                    _boundariesByWallKey[boundary.WallKey] = byWallKey;
                }
                byWallKey.Add(boundary);
            }
        }

        // The first diagnostic line names the loaded plugin DLL and its file time, ahead of all
        // room decisions.
        var result = new EnvelopeAnalysisResult();
        result.Diagnostics.Add(BuildLoadedAssemblyDiagnostic());

        // Rooms are processed in order, and _openingKeys keeps its entries across rooms, so an
        // opening is taken once per room and wall, by the room it stands along.
        foreach (var room in _context.CalculationRooms)
        {
            // Walls, windows, doors and loggia items of one room, in that order; each is filed
            // under its own RoomId, which for loggia items is this calculation room.
            var envelope = GetEnvelopeForCalculationRoom(room, _context);
            foreach (var info in envelope)
                AddInfo(result, info, calculationRoomDtos, settings);
        }

        // Runs after every room so it sees the final item list; it adds candidate records to
        // _diagnostics before they are turned into text below.
        AddMissingOpeningDiagnostics(result);
        // Each record becomes level, number and name, then decision, category, id and reason; null
        // fields join as empty text.
        foreach (var d in _diagnostics)
            result.Diagnostics.Add(
                d.LevelName + " " + d.RoomNumber + " " + d.RoomName + ": " + d.Decision + " " +
                d.ElementCategory + " " + d.ElementId + " — " + d.Reason);
        // Footprint service messages, including its closure checks, go last, after the room-level
        // records.
        foreach (var diagnostic in _footprintService.Diagnostics.Concat(_footprintService.CreateClosureDiagnostics()))
            result.Diagnostics.Add(diagnostic);

        return result;
    }

    /// <summary>
    /// Walls whose type name contains "(витражи)" are output as window items by ToWallElementInfo;
    /// they are removed before the window and door search, so inserts in such walls are not looked
    /// up. Windows are searched before doors and loggia glazing, so the shared opening keys favour
    /// that order.
    /// </summary>
    public List<EnvelopeElementInfo> GetEnvelopeForCalculationRoom(Room room, EnvelopeDetectionContext context)
    {
        var items = new List<EnvelopeElementInfo>();
        var walls = GetExteriorWalls(room, context);
        items.AddRange(walls.Select(ToWallElementInfo));

        var windowWalls = walls
            .Where(w => !w.IsStainedGlassWall)
            .ToList();
        items.AddRange(GetExteriorWindows(room, windowWalls, context));
        items.AddRange(GetExteriorDoors(room, windowWalls, context));
        items.AddRange(GetExteriorLoggiaEnvelope(room, context));
        return items;
    }

    /// <summary>
    /// Uses the context of the last Analyze call rather than building one from its arguments.
    /// </summary>
    public List<EnvelopeElementInfo> GetExteriorEnvelopeForRoom(
        Room room,
        List<Room> allRooms,
        HashSet<ElementId> excludedRoomIds)
    {
        return GetEnvelopeForCalculationRoom(room, _context);
    }

    /// <summary>
    /// Builds the loggia's envelope with targetRoom as owner, using the context of the last Analyze
    /// call.
    /// </summary>
    public List<EnvelopeElementInfo> GetExteriorEnvelopeForLoggia(Room loggiaRoom, Room targetRoom, List<Room> allRooms)
    {
        return GetExteriorLoggiaEnvelopeForTarget(targetRoom, loggiaRoom, _context);
    }

    /// <summary>
    /// Walks the room's boundary segments, keeps those whose wall passes type exclusion, the
    /// linked-type filter and the exterior test, and merges segments of one wall into a group whose
    /// length is their sum. Example: segments of 2.0 ft and 3.5 ft on the same wall key make one
    /// group of 5.5 ft, about 1.68 m wide. Groups narrower than MinWallSegmentLength are then
    /// dropped by KeepWall.
    /// </summary>
    public List<ExteriorWallInfo> GetExteriorWalls(Room room, EnvelopeDetectionContext context)
    {
        var groups = new Dictionary<string, WallGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in BoundariesFor(room))
        {
            var wall = GetWall(i);
            if (wall == null)
            {
                // A segment whose source resolves to no wall in the host document or a link index
                // is skipped with a diagnostic.
                AddDiagnostic(room, null, "Стена", "Исключено", "BoundarySegment не связан с Wall");
                continue;
            }
            if (IsElementTypeExcluded(wall, room, "Wall"))
                continue;
            // Depends only on the room, so it has the same value for every segment of one room.
            var isBasementPui = IsBasementPuiRoom(room);
            var isSelectedExteriorWallType = IsSelectedExteriorWallType(wall, context);
            // When selected wall type names are set, a linked wall must be one of those types;
            // host walls are not filtered here.
            if (IsLinkedWall(i) && HasSelectedExteriorWallTypeFilter(context) && !isSelectedExteriorWallType)
            {
                // Such linked walls are dropped before the exterior test runs, so no footprint
                // overlap is computed for them.
                AddDiagnostic(room, wall, "Wall", "\u0418\u0441\u043a\u043b\u044e\u0447\u0435\u043d\u043e",
                    "\u041b\u0438\u043d\u043a-\u0441\u0442\u0435\u043d\u0430 \u043d\u0435 \u0432\u0445\u043e\u0434\u0438\u0442 \u0432 \u0432\u044b\u0431\u0440\u0430\u043d\u043d\u044b\u0435 \u0442\u0438\u043f\u043e\u0440\u0430\u0437\u043c\u0435\u0440\u044b \u043d\u0430\u0440\u0443\u0436\u043d\u043e\u0433\u043e \u043a\u043e\u043d\u0442\u0443\u0440\u0430");
                continue;
            }
            // The exterior test for a linked wall may also store the footprint overlap on this
            // segment, which the length step below reads; this call has to stay before that step.
            var isExterior = IsWallExteriorForRoom(wall, room, context, i);
            if (!isBasementPui && !isExterior)
            {
                AddDiagnostic(room, wall, "Wall", "Исключено", "Host wall имеет помещение с противоположной стороны");
                continue;
            }

            // The key is room id, wall key and a false loggia flag, so all segments of one wall
            // merge for this room, while the same wall reached through a loggia keeps a separate
            // group.
            var key = WallGroupKey(room.Id, i.WallKey, false);
            if (!groups.TryGetValue(key, out var group))
            {
                // The first segment of a wall fixes the group's wall, orientation, link data and
                // reason; later segments only add length. The reason picks the basement rule
                // first, then the selected-type rule, then the plain exterior text.
                group = new WallGroup
                {
                    Wall = wall,
                    WallKey = i.WallKey,
                    LinkName = i.LinkName,
                    LinkedWallUniqueId = i.LinkedWallUniqueId,
                    TargetRoom = room,
                    SourceRoom = room,
                    Orientation = i.Orientation,
                    IsFromLoggia = false,
                    IsPuiBasementSpecialRule = isBasementPui,
                    IsFromLinkedExteriorWallTypeRule = isSelectedExteriorWallType,
                    Reason = isBasementPui
                        ? "\u0421\u0442\u0435\u043d\u0430 \u0432\u043a\u043b\u044e\u0447\u0435\u043d\u0430 \u043a\u0430\u043a \u041d\u0421\u0031 \u043f\u043e \u0441\u043f\u0435\u0446\u0438\u0430\u043b\u044c\u043d\u043e\u043c\u0443 \u043f\u0440\u0430\u0432\u0438\u043b\u0443: \u041f\u0423\u0418 \u0432 \u043f\u043e\u0434\u0432\u0430\u043b\u0435"
                        : isSelectedExteriorWallType
                            ? "\u0421\u0442\u0435\u043d\u0430 \u0432\u043a\u043b\u044e\u0447\u0435\u043d\u0430 \u043a\u0430\u043a \u041d\u0421\u0031 \u0438\u0437-\u0437\u0430 \u043f\u0440\u0438\u043c\u044b\u043a\u0430\u043d\u0438\u044f \u043a \u0432\u044b\u0431\u0440\u0430\u043d\u043d\u043e\u043c\u0443 \u0442\u0438\u043f\u043e\u0440\u0430\u0437\u043c\u0435\u0440\u0443 \u0441\u0442\u0435\u043d\u044b \u0441\u0432\u044f\u0437\u0430\u043d\u043d\u043e\u0433\u043e \u0410\u0420"
                            : "Наружная стена расчётного помещения"
                };
                groups[key] = group;
                // Rule diagnostics are logged once per group, when it is created, not once per
                // segment.
                if (isBasementPui)
                    AddDiagnostic(room, wall, "Wall", "\u041d\u0421\u0031", "\u0421\u0442\u0435\u043d\u0430 \u0432\u043a\u043b\u044e\u0447\u0435\u043d\u0430 \u043a\u0430\u043a \u041d\u0421\u0031 \u043f\u043e \u0441\u043f\u0435\u0446\u0438\u0430\u043b\u044c\u043d\u043e\u043c\u0443 \u043f\u0440\u0430\u0432\u0438\u043b\u0443: \u041f\u0423\u0418 \u0432 \u043f\u043e\u0434\u0432\u0430\u043b\u0435");
                if (isSelectedExteriorWallType)
                    AddDiagnostic(room, wall, "Wall", "\u041d\u0421\u0031", "\u0421\u0442\u0435\u043d\u0430 \u0432\u043a\u043b\u044e\u0447\u0435\u043d\u0430 \u043a\u0430\u043a \u041d\u0421\u0031 \u0438\u0437-\u0437\u0430 \u043f\u0440\u0438\u043c\u044b\u043a\u0430\u043d\u0438\u044f \u043a \u0432\u044b\u0431\u0440\u0430\u043d\u043d\u043e\u043c\u0443 \u0442\u0438\u043f\u043e\u0440\u0430\u0437\u043c\u0435\u0440\u0443 \u0441\u0442\u0435\u043d\u044b \u0441\u0432\u044f\u0437\u0430\u043d\u043d\u043e\u0433\u043e \u0410\u0420");
                // Stained-glass walls are logged at creation; ToWallElementInfo later outputs them
                // as window items instead of walls.
                if (IsStainedGlassWall(wall))
                    AddDiagnostic(room, wall, "\u041e\u041a", "\u041e\u041a", "\u0421\u0442\u0435\u043d\u0430 \u043a\u043b\u0430\u0441\u0441\u0438\u0444\u0438\u0446\u0438\u0440\u043e\u0432\u0430\u043d\u0430 \u043a\u0430\u043a \u041e\u041a, \u043f\u043e\u0442\u043e\u043c\u0443 \u0447\u0442\u043e \u0442\u0438\u043f\u043e\u0440\u0430\u0437\u043c\u0435\u0440 \u0441\u043e\u0434\u0435\u0440\u0436\u0438\u0442 '(\u0432\u0438\u0442\u0440\u0430\u0436\u0438)'");
            }
            // Length priority: the footprint overlap set by IsExteriorByFootprint, then the
            // overlap from link matching, then the raw segment length. For a host wall the overlap
            // equals the curve length, so it adds the segment length.
            group.LengthFeet += i.FootprintOverlapLengthFeet > 0 ? i.FootprintOverlapLengthFeet : i.OverlapLengthFeet > 0 ? i.OverlapLengthFeet : i.LengthFeet;
        }

        // Conversion to metres and the minimum-width filter run after merging, so a wall made of
        // several short segments can still pass.
        return groups.Values.Select(ToExteriorWallInfo).Where(w => KeepWall(w, context)).ToList();
    }

    /// <summary>
    /// Hosted windows come first, then hostless window-like elements matched by distance; both
    /// passes write the same opening keys, so one found hosted for a room and wall key is not added
    /// again by the geometry pass.
    /// </summary>
    public List<EnvelopeElementInfo> GetExteriorWindows(Room room, List<ExteriorWallInfo> exteriorWalls, EnvelopeDetectionContext context)
    {
        var windows = GetExteriorOpenings(room, exteriorWalls, EnvelopeClassifier.WindowCode, "Окно", EnvelopeConstructionType.Window);
        windows.AddRange(GetFallbackWindowsByGeometry(room, exteriorWalls));
        // The warning is logged only when the room has walls to search, stained-glass walls
        // excluded, and neither pass found a window.
        if (windows.Count == 0 && exteriorWalls.Count > 0)
            AddDiagnostic(room, null, "ОК", "Предупреждение", "У помещения есть наружные стены, но не найдено наружных окон ОК");
        return windows;
    }

    public List<EnvelopeElementInfo> GetExteriorDoors(Room room, List<ExteriorWallInfo> exteriorWalls, EnvelopeDetectionContext context)
    {
        // Rooms whose type DefaultSettingsFactory.IsPui accepts get no exterior doors; the same
        // rule is checked again per opening in GetOpeningsFromWall.
        if (DefaultSettingsFactory.IsPui(RoomTypeNameService.GetRoomType(room)))
            return new List<EnvelopeElementInfo>();
        return GetExteriorOpenings(room, exteriorWalls, EnvelopeClassifier.ExteriorDoorCode, "Наружная дверь", EnvelopeConstructionType.ExteriorDoor);
    }

    /// <summary>
    /// Each loggia whose best-matching calculation room is targetRoom adds its walls and glazing;
    /// since a loggia gets one best room, its envelope is assigned to at most one room.
    /// </summary>
    public List<EnvelopeElementInfo> GetExteriorLoggiaEnvelope(Room targetRoom, EnvelopeDetectionContext context)
    {
        var items = new List<EnvelopeElementInfo>();
        foreach (var loggia in GetLoggiasConnectedToRoom(targetRoom))
            items.AddRange(GetExteriorLoggiaEnvelopeForTarget(targetRoom, loggia, context));
        return items;
    }

    /// <summary>
    /// Finds the room's first segment on this wall, by host wall key or by source element id, and
    /// runs the full test with it. With no segment found the boundary is null, and a wall outside
    /// the basement rule falls to the neighbour-room check.
    /// </summary>
    public bool IsWallExteriorForRoom(Wall wall, Room room, EnvelopeDetectionContext context)
    {
        if (wall == null || room == null)
            return false;
        string hostKey = HostWallKey(wall.Id);
        var boundary = BoundariesFor(room)
            .FirstOrDefault(b => string.Equals(b.WallKey, hostKey, StringComparison.OrdinalIgnoreCase) ||
                (b.SourceElementId != ElementId.InvalidElementId && RevitElementId.Int(b.SourceElementId) == RevitElementId.Int(wall.Id)));
        return IsWallExteriorForRoom(wall, room, context, boundary);
    }

    /// <summary>
    /// Checks in order: type exclusion, the basement rule, then for linked walls the footprint test
    /// when the room's level has a footprint with segments, else the probe-point test; host walls
    /// use the neighbour-room check.
    /// </summary>
    private bool IsWallExteriorForRoom(Wall wall, Room room, EnvelopeDetectionContext context, BoundaryInfo boundary)
    {
        if (wall == null || room == null)
            return false;
        // Элемент с исключением по типоразмеру не считаем наружным —
        // иначе он снова окажется учтён через сторону помещения.
        if (IsElementTypeExcluded(wall, room, "Wall"))
            return false;
        if (IsBasementPuiRoom(room))
            return true;
        if (boundary != null && !string.IsNullOrWhiteSpace(boundary.LinkedWallKey))
        {
            Footprint footprint = GetFootprintForRoom(room);
            if (footprint != null && footprint.Segments.Count > 0)
                return IsExteriorByFootprint(boundary, wall, room, footprint);
            return IsExteriorByProbePoints(boundary, wall, room, context);
        }
        // host wall: основной случай, проверка через соседние помещения
        return !HasRoomOnOppositeSide(wall, room, context?.AllRooms ?? _context.AllRooms);
    }

    /// <summary>
    /// The room's level name is normalized and compared, ignoring case, with "План -1 этажа", and
    /// the IsPui check on the room type must hold as well. A new LevelNormalizationService is
    /// created on each call.
    /// </summary>
    private bool IsBasementPuiRoom(Room room)
    {
        if (room == null)
            return false;
        var levelNormalizer = new LevelNormalizationService();
        string level = levelNormalizer.NormalizeLevelName(room.Level?.Name);
        return string.Equals(level, "План -1 этажа", StringComparison.OrdinalIgnoreCase) &&
               DefaultSettingsFactory.IsPui(RoomTypeNameService.GetRoomType(room));
    }

    /// <summary>
    /// Asks LinkedExteriorWallTypeService whether the wall's type is among the types selected in
    /// the exterior wall type settings.
    /// </summary>
    private bool IsSelectedExteriorWallType(Wall wall, EnvelopeDetectionContext context)
    {
        return new LinkedExteriorWallTypeService().IsWallTypeSelected(wall, context?.Settings?.ExteriorWallTypeSettings);
    }

    /// <summary>
    /// True only when a non-empty list of selected wall type names exists; an empty or missing list
    /// turns the linked-wall filter off.
    /// </summary>
    private static bool HasSelectedExteriorWallTypeFilter(EnvelopeDetectionContext context)
    {
        return context?.Settings?.ExteriorWallTypeSettings?.SelectedWallTypeNames != null
               && context.Settings.ExteriorWallTypeSettings.SelectedWallTypeNames.Count > 0;
    }

    /// <summary>
    /// A segment counts as linked when source resolution gave it a linked wall key.
    /// </summary>
    private static bool IsLinkedWall(BoundaryInfo boundary)
    {
        return boundary != null && !string.IsNullOrWhiteSpace(boundary.LinkedWallKey);
    }

    /// <summary>
    /// Case-insensitive search for "(витражи)" in the wall type name; a wall without a type gives
    /// false.
    /// </summary>
    private static bool IsStainedGlassWall(Wall wall)
    {
        return (wall?.WallType?.Name ?? string.Empty).IndexOf("(витражи)", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds one search text from the element's names and tests each non-blank keyword, trimmed,
    /// as a case-insensitive substring; the first hit logs a diagnostic and returns true. Example:
    /// keyword " abc " becomes "abc" and matches a type named "Wall abc 20".
    /// </summary>
    private bool IsElementTypeExcluded(Element element, Room room, string category)
    {
        if (element == null)
            return false;
        // Fallback для вызывающих контекстов без настроек расчёта:
        // тогда берём только известные служебные типы.
        var keywords = _context?.Settings?.ExcludedElementTypeKeywords;
        // An empty configured list also falls back to the default keywords, so emptying the list
        // does not turn exclusion off.
        if (keywords == null || keywords.Count == 0)
            keywords = ElementTypeExclusionSettingsService.DefaultKeywords.ToList();
        string haystack = ElementTypeSearchText(element);
        foreach (var keyword in keywords.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            if (haystack.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AddDiagnostic(room, element, category ?? element.Category?.Name ?? "Element", "Исключено",
                    "типоразмер исключён: имя содержит \"" + keyword.Trim() + "\" (" + ElementDisplayName(element) + ")");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Joins the display name, category, wall type or family symbol names and the element type's
    /// names with " | ". A keyword can match across two joined names only if it contains that
    /// separator.
    /// </summary>
    private string ElementTypeSearchText(Element element)
    {
        var parts = new List<string>();
        AddIfNotEmpty(parts, ElementDisplayName(element));
        AddIfNotEmpty(parts, element?.Category?.Name);

        if (element is Wall wall)
        {
            AddIfNotEmpty(parts, wall.WallType?.Name);
            AddIfNotEmpty(parts, wall.WallType?.FamilyName);
        }

        if (element is FamilyInstance instance)
        {
            AddIfNotEmpty(parts, instance.Symbol?.Name);
            AddIfNotEmpty(parts, instance.Symbol?.FamilyName);
            AddIfNotEmpty(parts, instance.Symbol?.Family?.Name);
        }

        // The type id is read for every element, so for walls and family instances the same names
        // may appear twice, which only lengthens the text.
        var typeId = element?.GetTypeId() ?? ElementId.InvalidElementId;
        if (typeId != ElementId.InvalidElementId)
        {
            // The type is looked up in the element's own document, which for an element of a
            // linked model is the link document.
            var type = element.Document.GetElement(typeId) as ElementType;
            AddIfNotEmpty(parts, type?.Name);
            AddIfNotEmpty(parts, type?.FamilyName);
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Reading Element.Name can throw for some elements; any failure gives an empty name so the run
    /// continues.
    /// </summary>
    private static string ElementDisplayName(Element element)
    {
        try
        {
            return element?.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void AddIfNotEmpty(List<string> parts, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            parts.Add(value.Trim());
    }

    /// <summary>
    /// Looks at each segment of this wall, found by host key or else by element id, that belongs to
    /// the room, and compares it with each segment of the same wall owned by another room. A
    /// neighbour counts when the two share more than 0.05 ft along a common line or their midpoints
    /// lie under 1.2 ft apart; the first such neighbour that is not a buffer room makes the answer
    /// true. Null input and a wall with no indexed segments count as having a neighbour, so the
    /// wall is treated as interior.
    /// </summary>
    public bool HasRoomOnOppositeSide(Wall wall, Room room, List<Room> allRooms)
    {
        if (wall == null || room == null)
            return true;

        string hostKey = HostWallKey(wall.Id);
        if (!_boundariesByWallKey.TryGetValue(hostKey, out var wallSegments))
            if (!_boundariesByElement.TryGetValue(RevitElementId.Int(wall.Id), out wallSegments))
                return true;

        foreach (var seg in wallSegments.Where(b => RevitElementId.Int(b.RoomId) == RevitElementId.Int(room.Id)))
        {
            foreach (var other in wallSegments)
            {
                if (RevitElementId.Int(other.RoomId) == RevitElementId.Int(room.Id))
                    continue;
                // Example: midpoints 0.9 ft apart across a wall pass the distance test even with
                // no overlap; 1.2 ft is about 0.37 m.
                if (!(SharedLength(seg, other) > 0.05 ||
                      seg.MidPoint.DistanceTo(other.MidPoint) < 1.2))
                    continue;

                // A room id not among AllRooms gives null, and IsExteriorBufferRoom treats null as
                // not a buffer, so such a neighbour makes the wall interior.
                Room otherRoom = _allRoomsByIntId.TryGetValue(RevitElementId.Int(other.RoomId), out var r) ? r : null;
                if (!IsExteriorBufferRoom(otherRoom))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Places two points on either side of the segment's midpoint and asks which one lies in the
    /// room. When exactly one does, the other side decides: exterior unless a heated room contains
    /// it. When both or neither lie in the room, the segment is exterior only if no heated room
    /// contains either point.
    /// </summary>
    private bool IsExteriorByProbePoints(BoundaryInfo boundary, Wall wall, Room room, EnvelopeDetectionContext context)
    {
        XYZ dir = boundary.End - boundary.Start;
        // A segment shorter than 0.001 ft has no usable direction and is treated as not exterior.
        if (dir.GetLength() < 0.001)
            return false;

        var normalized = dir.Normalize();
        // Left-hand perpendicular in plan; Z stays at the midpoint's height for both probes.
        var perp = new XYZ(-normalized.Y, normalized.X, 0);
        // Half the wall width, at least 0.05 ft, plus 0.1 m. Example: a 0.25 ft wall gives 0.125 +
        // 0.328, about 0.45 ft or 0.14 m from the midpoint.
        double probe = System.Math.Max(wall.Width / 2.0, 0.05) + RevitUnitService.FromMeters(0.1);

        XYZ mid = boundary.MidPoint;
        XYZ p1 = new XYZ(mid.X + perp.X * probe, mid.Y + perp.Y * probe, mid.Z);
        XYZ p2 = new XYZ(mid.X - perp.X * probe, mid.Y - perp.Y * probe, mid.Z);

        bool in1 = SafeIsPointInRoom(room, p1);
        bool in2 = SafeIsPointInRoom(room, p2);

        if (in1 && !in2)
            return !HasHeatedRoomAtPoint(p2, room, context);
        if (in2 && !in1)
            return !HasHeatedRoomAtPoint(p1, room, context);

        bool p1Heated = HasHeatedRoomAtPoint(p1, room, context);
        bool p2Heated = HasHeatedRoomAtPoint(p2, room, context);
        if (p1Heated || p2Heated)
            return false;

        return true;
    }

    /// <summary>
    /// Looks up the linked wall's geometry and asks the footprint service for a match on the room's
    /// normalized level within 0.3 m; no geometry or no match means not exterior. On a match it
    /// stores on the boundary the overlap, capped by the segment's own overlap or length, and a
    /// match record, then logs the decision. GetExteriorWalls reads that overlap right after, so
    /// this side effect sets the wall's length.
    /// </summary>
    private bool IsExteriorByFootprint(BoundaryInfo boundary, Wall wall, Room room, Footprint footprint)
    {
        LinkedWallGeometryInfo linked = _linkedGeometryIndex?.GetWall(boundary.LinkedWallKey);
        if (linked == null)
            return false;
        string level = new LevelNormalizationService().NormalizeLevelName(room?.Level?.Name);
        FootprintWallMatch result = _footprintService.MatchWall(level, linked, RevitUnitService.FromMeters(0.3));
        if (result == null)
            return false;
        // Example: a segment of 10 ft overlap against a footprint overlap of 6 ft stores 6 ft, so
        // only 6 ft counts toward the wall width.
        boundary.FootprintOverlapLengthFeet = System.Math.Min(boundary.OverlapLengthFeet > 0 ? boundary.OverlapLengthFeet : boundary.LengthFeet, result.OverlapLengthFeet);
        // The match record keeps link, type, room and level details with the overlap in metres for
        // reporting; its tolerance comes from settings, 100 mm when unset, while the match above
        // used 0.3 m.
        boundary.LinkedExteriorWallMatch = new LinkedExteriorWallMatch
        {
            LinkName = result.LinkName,
            LinkedWallUniqueId = result.LinkedWallUniqueId,
            LinkedWallTypeName = result.LinkedWallTypeName,
            TargetRoomId = room?.Id ?? ElementId.InvalidElementId,
            TargetRoomNumber = room?.Number,
            TargetRoomName = room == null ? null : RoomTypeNameService.GetRoomType(room),
            NormalizedLevelName = level,
            OverlapLength = RevitUnitService.ToMeters(boundary.FootprintOverlapLengthFeet),
            ToleranceMm = _context?.Settings?.ExteriorWallTypeSettings?.ToleranceMm ?? 100.0,
            DetectionReason = result.DetectionReason
        };
        AddDiagnostic(room, wall, "НС1", "Добавлено", result.DetectionReason);
        return true;
    }

    /// <summary>
    /// Null when there is no room or no footprint service yet, which sends linked walls to the
    /// probe-point test.
    /// </summary>
    private Footprint GetFootprintForRoom(Room room)
    {
        if (room == null || _footprintService == null)
            return null;
        var levelNormalizer = new LevelNormalizationService();
        string level = levelNormalizer.NormalizeLevelName(room.Level?.Name);
        return _footprintService.GetFootprint(level);
    }

    /// <summary>
    /// Проверка: находится ли в точке другое помещение, не являющееся
    /// неотапливаемой буферной зоной.
    /// </summary>
    private bool HasHeatedRoomAtPoint(XYZ point, Room currentRoom, EnvelopeDetectionContext context)
    {
        // The first other room that contains the point decides: a buffer room gives false and any
        // other room gives true, so later rooms at the same point are not checked. Null or no
        // containing room also gives false.
        var pool = context?.AllRooms ?? _context.AllRooms;
        foreach (var other in pool)
        {
            if (other == null)
                continue;
            if (RevitElementId.Int(other.Id) == RevitElementId.Int(currentRoom.Id))
                continue;
            if (!SafeIsPointInRoom(other, point))
                continue;
            if (IsExteriorBufferRoom(other))
                return false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// IsPointInRoom may throw; any error counts as outside.
    /// </summary>
    private static bool SafeIsPointInRoom(Room room, XYZ point)
    {
        try
        {
            return room != null && point != null && room.IsPointInRoom(point);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used for diagnostics: the host wall is exterior when any calculation room or loggia sees it
    /// as exterior. Instances not hosted by a wall give false.
    /// </summary>
    public bool IsHostWallExterior(FamilyInstance instance, EnvelopeDetectionContext context)
    {
        var wall = instance?.Host as Wall;
        if (wall == null)
            return false;
        return context.CalculationRooms.Any(r => IsWallExteriorForRoom(wall, r, context)) ||
               context.LoggiaRooms.Any(r => IsWallExteriorForRoom(wall, r, context));
    }

    /// <summary>
    /// Only straight walls get an orientation: the left-hand normal of the location line is passed
    /// to EnvelopeClassifier. Other curves give an empty string, and reversing the line's direction
    /// reverses the normal.
    /// </summary>
    public string GetOrientation(Wall wall)
    {
        var curve = (wall?.Location as LocationCurve)?.Curve as Line;
        if (curve == null)
            return string.Empty;
        var dir = (curve.GetEndPoint(1) - curve.GetEndPoint(0)).Normalize();
        var normal = new XYZ(-dir.Y, dir.X, 0);
        return EnvelopeClassifier.OrientationFromVector(normal.X, normal.Y);
    }

    /// <summary>
    /// Matches "Лоджия", "Лодж." or "Балкон" anywhere in the room type, ignoring case, so balconies
    /// count as loggias too.
    /// </summary>
    public bool IsLoggia(Room room)
    {
        var name = RoomTypeNameService.GetRoomType(room);
        return Contains(name, "Лоджия") ||
               Contains(name, "Лодж.") ||
               Contains(name, "Балкон");
    }

    /// <summary>
    /// Runs the target search for every loggia on each call and keeps those whose target is this
    /// room; loggias with no target are dropped.
    /// </summary>
    public List<Room> GetLoggiasConnectedToRoom(Room room)
    {
        var loggias = new List<Room>();
        foreach (var loggia in _context.LoggiaRooms)
        {
            var target = FindTargetRoomForLoggia(loggia, _context.CalculationRooms);
            if (target != null && RevitElementId.Int(target.Id) == RevitElementId.Int(room.Id))
                loggias.Add(loggia);
        }

        return loggias;
    }

    public Room FindTargetRoomForLoggia(Room loggiaRoom, List<Room> calculationRooms)
    {
        return FindConnectedCalculationRoomForLoggia(loggiaRoom, calculationRooms);
    }

    /// <summary>
    /// Лоджия → расчётное помещение с наибольшей общей границей.
    /// </summary>
    public Room FindConnectedCalculationRoomForLoggia(Room loggiaRoom, List<Room> calculationRooms)
    {
        if (loggiaRoom == null || calculationRooms == null)
            return null;

        var calcIds = new HashSet<int>(calculationRooms.Select(r => RevitElementId.Int(r.Id)));
        Room bestRoom = null;
        double best = 0;
        foreach (var loggiaBoundary in BoundariesFor(loggiaRoom))
        foreach (var bucket in _boundariesByRoom)
        foreach (var candidate in bucket.Value)
        {
            if (!calcIds.Contains(RevitElementId.Int(candidate.RoomId)))
                continue;
            double shared = SharedLength(loggiaBoundary, candidate);
            if (shared > best)
            {
                best = shared;
                bestRoom = _allRoomsByIntId.TryGetValue(RevitElementId.Int(candidate.RoomId), out var r) ? r : null;
            }
        }

        // A room is returned only when the best shared length exceeds 0.1 ft, about 3 cm.
        if (bestRoom == null || best < 0.1)
        {
            AddDiagnostic(loggiaRoom, null, "Лоджия", "Предупреждение",
                "Не удалось назначить лоджию расчётному помещению");
        }

        return best > 0.1 ? bestRoom : null;
    }

    /// <summary>
    /// Wraps the wall in a minimal ExteriorWallInfo and lists its openings of any code with no
    /// target room, so the along-the-room check is skipped. Keys still go into _openingKeys, so
    /// later searches in the same run can skip these openings.
    /// </summary>
    public List<EnvelopeElementInfo> GetExteriorWindowsAndDoors(Wall exteriorWall)
    {
        var wallInfo = new ExteriorWallInfo
        {
            WallId = exteriorWall.Id,
            WallUniqueId = exteriorWall.UniqueId,
            Orientation = GetOrientation(exteriorWall),
            Width = 1,
            Height = 1
        };
        return GetOpeningsFromWall(null, wallInfo, null, false).ToList();
    }

    /// <summary>
    /// Adds entries by floor index relative to levelContext: below the first floor a floor on
    /// ground, on the first floor a slab, on the floor equal to BuildingFloorsCount a roof. Each
    /// uses the room area in m² as width and area with height 1. Example: with FirstFloorIndex 1
    /// and BuildingFloorsCount 1, a first-floor room gets both slab and roof.
    /// </summary>
    public List<EnvelopeElementInfo> GetHorizontalEnvelopeForRoom(Room room, BuildingLevelContext levelContext)
    {
        var result = new List<EnvelopeElementInfo>();
        if (room == null || levelContext == null)
            return result;

        double area = Round2(RevitUnitService.ToSquareMeters(room.Area));
        string roomName = RoomTypeNameService.GetRoomType(room);
        int floorIndex = RoomCollectorService.FloorIndex(room.Level?.Name);
        if (floorIndex < levelContext.FirstFloorIndex)
            result.Add(CreateHorizontalInfo(room, roomName, EnvelopeClassifier.GroundFloorCode, "Пол по грунту", area, "Пол подвала — ПОЛ4"));
        if (floorIndex == levelContext.FirstFloorIndex)
            result.Add(CreateHorizontalInfo(room, roomName, EnvelopeClassifier.FloorCode, "Перекрытие", area, "Перекрытие первого этажа — ПЕР"));
        if (floorIndex == levelContext.BuildingFloorsCount)
            result.Add(CreateHorizontalInfo(room, roomName, EnvelopeClassifier.RoofCode, "Покрытие", area, "Покрытие последнего этажа — ПОКР"));
        return result;
    }

    /// <summary>
    /// Same merging as GetExteriorWalls, but over the loggia's own segments tested as exterior for
    /// the loggia, and grouped under the target room with the loggia flag set, so they never merge
    /// with the room's own wall groups. Only windows are searched, and they are output as loggia
    /// glazing owned by the target room.
    /// </summary>
    private List<EnvelopeElementInfo> GetExteriorLoggiaEnvelopeForTarget(Room targetRoom, Room loggia, EnvelopeDetectionContext context)
    {
        var groups = new Dictionary<string, WallGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var loggiaBoundary in BoundariesFor(loggia))
        {
            var wall = GetWall(loggiaBoundary);
            // Segments without a wall are skipped silently; excluded types are skipped with the
            // diagnostic IsElementTypeExcluded logs.
            if (wall == null || IsElementTypeExcluded(wall, loggia, "Wall"))
                continue;
            if (IsLinkedWall(loggiaBoundary) && HasSelectedExteriorWallTypeFilter(context) &&
                !IsSelectedExteriorWallType(wall, context))
                continue;
            if (!IsWallExteriorForRoom(wall, loggia, context, loggiaBoundary))
                continue;

            string key = WallGroupKey(targetRoom.Id, loggiaBoundary.WallKey, true);
            if (!groups.TryGetValue(key, out var group))
            {
                group = new WallGroup
                {
                    Wall = wall,
                    WallKey = loggiaBoundary.WallKey,
                    LinkName = loggiaBoundary.LinkName,
                    LinkedWallUniqueId = loggiaBoundary.LinkedWallUniqueId,
                    TargetRoom = targetRoom,
                    SourceRoom = loggia,
                    Orientation = loggiaBoundary.Orientation,
                    IsFromLoggia = true,
                    Reason = "Наружная конструкция лоджии назначена связанному расчётному помещению"
                };
                groups[key] = group;
            }
            // Same length priority as for the room's own walls: footprint overlap, then link
            // overlap, then segment length.
            group.LengthFeet += loggiaBoundary.FootprintOverlapLengthFeet > 0 ? loggiaBoundary.FootprintOverlapLengthFeet : loggiaBoundary.OverlapLengthFeet > 0 ? loggiaBoundary.OverlapLengthFeet : loggiaBoundary.LengthFeet;
        }

        var items = new List<EnvelopeElementInfo>();
        var walls = groups.Values.Select(ToExteriorWallInfo).Where(w => KeepWall(w, context)).ToList();
        items.AddRange(walls.Select(ToWallElementInfo));
        // These walls carry the loggia flag, so openings on them are checked against all loggia
        // rooms rather than the target room.
        items.AddRange(GetExteriorOpenings(targetRoom, walls.Where(w => !w.IsStainedGlassWall).ToList(), EnvelopeClassifier.WindowCode, "Остекление лоджии", EnvelopeConstructionType.LoggiaWindow));
        return items;
    }

    /// <summary>
    /// Collects openings of one code from each wall, passing on the wall's loggia flag.
    /// </summary>
    private List<EnvelopeElementInfo> GetExteriorOpenings(Room targetRoom, List<ExteriorWallInfo> exteriorWalls, string code, string name, EnvelopeConstructionType type)
    {
        var result = new List<EnvelopeElementInfo>();
        foreach (var wallInfo in exteriorWalls)
            result.AddRange(GetOpeningsFromWall(targetRoom, wallInfo, code, wallInfo.IsFromLoggia, type));
        return result;
    }

    /// <summary>
    /// Lazily filters the wall's candidate instances: a known code matching the required one,
    /// hosted by this very wall, standing along the target room or a loggia, not type-excluded, not
    /// a door for an IsPui room, not yet seen for this room and wall, and large enough. Because it
    /// yields, _openingKeys only changes as the caller enumerates.
    /// </summary>
    private IEnumerable<EnvelopeElementInfo> GetOpeningsFromWall(Room targetRoom, ExteriorWallInfo wallInfo, string requiredCode, bool fromLoggia, EnvelopeConstructionType? type = null)
    {
        var wall = GetWall(wallInfo);
        if (wall == null)
            yield break;

        foreach (var instance in GetOpeningCandidatesFromWall(wall, requiredCode))
        {
            if (instance == null)
                continue;
            string code = CodeForOpening(instance);
            if (code == null)
                continue;
            if (requiredCode != null && !string.Equals(code, requiredCode, StringComparison.OrdinalIgnoreCase))
                continue;
            // Inserts from FindInserts are not checked by host, so the host is compared here; ids
            // are compared as integers within the wall's own document.
            if (instance.Host == null || !(instance.Host is Wall) ||
                RevitElementId.Int(instance.Host.Id) != RevitElementId.Int(wall.Id))
            {
                AddDiagnostic(targetRoom, instance, instance.Category?.Name ?? "Opening", "Исключено", "Проём без корректной host-стены");
                continue;
            }
            // A wall can run past several rooms: the opening goes to the room (or loggia) whose
            // boundary runs along the wall where it stands.
            if (targetRoom != null && !StandsAlongRooms(instance, wallInfo.WallUniqueId, fromLoggia ? _context.LoggiaRooms : new List<Room> { targetRoom }))
                continue;
            if (IsElementTypeExcluded(instance, targetRoom, instance.Category?.Name ?? "Opening") ||
                IsElementTypeExcluded(instance.Host, targetRoom, "HostWall"))
                continue;
            // Наружные двери для помещений ПУИ не учитываются.
            if (code == EnvelopeClassifier.ExteriorDoorCode && targetRoom != null &&
                DefaultSettingsFactory.IsPui(RoomTypeNameService.GetRoomType(targetRoom)))
                continue;

            // Example key: "a1b2|1234|host:567". The room id comes from the wall info, which for
            // loggia walls is the target room, so one opening reached through the same wall and
            // room is kept once.
            string key = instance.UniqueId + "|" + RevitElementId.Int(wallInfo.RoomId) + "|" + (wallInfo.WallUniqueId ?? RevitElementId.Int(wall.Id).ToString());
            if (!_openingKeys.Add(key))
                continue;

            // Sizes are rounded to centimetres before the checks; 0.01 m or less on either side is
            // dropped without a diagnostic.
            var size = OpeningSizeM(instance);
            double width = Round2(size[0]);
            double height = Round2(size[1]);
            if (width <= 0.01 || height <= 0.01)
                continue;
            if (IsTooSmallOpening(width, height, code, targetRoom, instance))
                continue;

            // CodeForOpening gives only the window or door code here, so anything not a window is
            // output as an exterior door.
            var isWindow = code == EnvelopeClassifier.WindowCode;
            yield return new EnvelopeElementInfo
            {
                ElementId = instance.Id,
                UniqueId = instance.UniqueId,
                HostElementId = wall.Id,
                HostUniqueId = wallInfo.WallUniqueId ?? wall.UniqueId,
                RoomId = wallInfo.RoomId,
                RoomNumber = wallInfo.RoomNumber,
                RoomName = wallInfo.RoomName,
                LevelName = wallInfo.LevelName,
                ConstructionCode = code,
                ConstructionName = isWindow ? fromLoggia ? "Остекление лоджии" : "Окно" : "Наружная дверь",
                ConstructionType = type ?? (isWindow ? EnvelopeConstructionType.Window : EnvelopeConstructionType.ExteriorDoor),
                Width = width,
                Height = height,
                Area = Round2(width * height),
                Orientation = wallInfo.Orientation,
                IsExterior = true,
                IsFromLoggia = fromLoggia,
                SourceRoomNumber = wallInfo.SourceRoomNumber,
                SourceRoomName = wallInfo.SourceRoomName,
                DetectionReason = fromLoggia ? "Наружный проём лоджии назначен связанному расчётному помещению" : "Проём в наружной host-стене"
            };
        }
    }

    /// <summary>
    /// Handles window-like instances from the host and each loaded link that have no wall host or
    /// whose wall host is type-excluded. Each one's centre, in host coordinates, is matched to the
    /// nearest of the room's exterior walls and kept within 0.5 m. Every call scans all such
    /// instances of those documents again.
    /// </summary>
    private IEnumerable<EnvelopeElementInfo> GetFallbackWindowsByGeometry(Room targetRoom, List<ExteriorWallInfo> exteriorWalls)
    {
        if (targetRoom == null || exteriorWalls == null || exteriorWalls.Count == 0)
            yield break;

        foreach (var candidate in GetAllWindowLikeCandidates())
        {
            var instance = candidate.Instance;
            if (instance == null)
                continue;
            // Instances hosted by a wall whose type isn't excluded are left to
            // GetOpeningsFromWall; an excluded host is logged by this check.
            if (instance.Host is Wall hostWall && !IsElementTypeExcluded(hostWall, targetRoom, "HostWall"))
                continue;
            if (IsElementTypeExcluded(instance, targetRoom, instance.Category?.Name ?? "ОК"))
                continue;
            // The candidate's transform moves a linked centre into host coordinates, where wall
            // curves are also measured.
            var center = GetElementCenter(instance, candidate.ToHost);
            if (center == null)
            {
                AddDiagnostic(targetRoom, instance, instance.Category?.Name ?? "ОК", "Исключено", "Окно без HostWall: не удалось определить центр элемента");
                continue;
            }

            ExteriorWallInfo best = null;
            double bestDistance = double.MaxValue;
            // Nearest wall by plan distance; a wall whose segment doesn't come within 0.5 m
            // lengthwise of the point is skipped.
            foreach (var wallInfo in exteriorWalls)
            {
                if (!TryDistanceToWallSegment(center, wallInfo, out double distance))
                    continue;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = wallInfo;
                }
            }

            // Example: 1.5 ft from the nearest wall is 0.46 m and passes; 1.7 ft is 0.52 m and is
            // rejected.
            if (best == null || RevitUnitService.ToMeters(bestDistance) > 0.5)
            {
                AddDiagnostic(targetRoom, instance, instance.Category?.Name ?? "ОК", "Исключено", "Окно без HostWall: ближайшая наружная стена помещения не найдена в пределах 0.50 м");
                continue;
            }

            string key = instance.UniqueId + "|" + RevitElementId.Int(best.RoomId) + "|" + (best.WallUniqueId ?? RevitElementId.Int(best.WallId).ToString());
            if (!_openingKeys.Add(key))
                continue;

            var size = OpeningSizeM(instance);
            double width = Round2(size[0]);
            double height = Round2(size[1]);
            if (width <= 0.01 || height <= 0.01)
                continue;
            if (IsTooSmallOpening(width, height, EnvelopeClassifier.WindowCode, targetRoom, instance))
                continue;

            // A kept window takes the matched wall's room, level, orientation and host id.
            AddDiagnostic(targetRoom, instance, instance.Category?.Name ?? "ОК", "Добавлено", "Окно без HostWall сопоставлено с ближайшей наружной стеной геометрически");
            yield return new EnvelopeElementInfo
            {
                ElementId = instance.Id,
                UniqueId = instance.UniqueId,
                HostElementId = best.WallId,
                HostUniqueId = best.WallUniqueId,
                RoomId = best.RoomId,
                RoomNumber = best.RoomNumber,
                RoomName = best.RoomName,
                LevelName = best.LevelName,
                ConstructionCode = EnvelopeClassifier.WindowCode,
                ConstructionName = "Окно",
                ConstructionType = EnvelopeConstructionType.Window,
                Width = width,
                Height = height,
                Area = Round2(width * height),
                Orientation = best.Orientation,
                IsExterior = true,
                IsFromLoggia = best.IsFromLoggia,
                SourceRoomNumber = best.SourceRoomNumber,
                SourceRoomName = best.SourceRoomName,
                DetectionReason = "Окно без HostWall сопоставлено с ближайшей наружной стеной"
            };
        }
    }

    /// <summary>
    /// Only window and door codes are checked. An opening passes when both sides are at least 0.30
    /// m and the rounded area is at least 0.20 m²; otherwise it is logged and dropped. Example:
    /// 0.40 × 0.45 m gives 0.18 m² and is dropped; 0.45 × 0.45 m gives 0.20 m² and passes.
    /// </summary>
    private bool IsTooSmallOpening(double width, double height, string code, Room room, Element element)
    {
        bool isOpening = string.Equals(code, EnvelopeClassifier.WindowCode, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(code, EnvelopeClassifier.ExteriorDoorCode, StringComparison.OrdinalIgnoreCase);
        if (!isOpening)
            return false;

        double area = Round2(width * height);
        if (width >= 0.30 && height >= 0.30 && area >= 0.20)
            return false;

        string category = string.Equals(code, EnvelopeClassifier.WindowCode, StringComparison.OrdinalIgnoreCase) ? "ОК" : "НД";
        AddDiagnostic(room, element, category, "Исключено",
            $"{category} исключено: слишком маленький размер {width:0.00} x {height:0.00} м, площадь {area:0.00} м², вероятно фрагмент/подэлемент");
        return true;
    }

    /// <summary>
    /// Reads boundaries at the finish face, keeping free boundary faces, and turns each segment at
    /// least 0.05 ft long, about 1.5 cm, into a BoundaryInfo with its resolved source, end points,
    /// midpoint, length and orientation. Rooms whose loops are null are skipped.
    /// </summary>
    private List<BoundaryInfo> CollectBoundarySegments(IReadOnlyList<Room> rooms)
    {
        var opts = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish,
            StoreFreeBoundaryFaces = true
        };

        var result = new List<BoundaryInfo>();
        foreach (var room in rooms)
        {
            var loops = room.GetBoundarySegments(opts);
            if (loops == null)
                continue;
            foreach (var loop in loops)
            {
                foreach (var segment in loop)
                {
                    var curve = segment.GetCurve();
                    if (curve == null || curve.Length < 0.05)
                        continue;

                    XYZ start = curve.GetEndPoint(0);
                    XYZ end = curve.GetEndPoint(1);
                    XYZ dir = (end - start).Normalize();
                    // Revit winds a room's outer loop counter-clockwise and its inner loops clockwise,
                    // so the room lies left of each segment: the right-hand normal faces out of it.
                    XYZ normal = new XYZ(dir.Y, -dir.X, 0);
                    // The source is resolved per segment: a host wall directly, then the link
                    // geometry index, then the link wall index, then the segment's own ids.
                    var source = ResolveBoundarySource(segment, curve, room);

                    result.Add(new BoundaryInfo
                    {
                        RoomId = room.Id,
                        SourceElementId = source.SourceElementId,
                        WallKey = source.WallKey,
                        LinkedWallKey = source.LinkedWallKey,
                        LinkedWall = source.LinkedWall,
                        LinkName = source.LinkName,
                        LinkedWallUniqueId = source.LinkedWallUniqueId,
                        LinkedWallTypeName = source.LinkedWallTypeName,
                        Start = start,
                        End = end,
                        MidPoint = EvaluateMidpoint(curve),
                        LengthFeet = curve.Length,
                        OverlapLengthFeet = source.OverlapLengthFeet > 0 ? source.OverlapLengthFeet : curve.Length,
                        Orientation = EnvelopeClassifier.OrientationFromVector(normal.X, normal.Y)
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Rooms without indexed segments give an empty sequence.
    /// </summary>
    private IEnumerable<BoundaryInfo> BoundariesFor(Room room)
    {
        if (room == null)
            return Enumerable.Empty<BoundaryInfo>();
        return _boundariesByRoom.TryGetValue(RevitElementId.Int(room.Id), out var list) ? list : Enumerable.Empty<BoundaryInfo>();
    }

    /// <summary>
    /// Looks only in the host document; null, the invalid id, no document or a non-wall element
    /// give null.
    /// </summary>
    private Wall GetWall(ElementId id)
    {
        if (id == null || id == ElementId.InvalidElementId || _document == null)
            return null;
        return _document.GetElement(id) as Wall;
    }

    /// <summary>
    /// Order: the wall object kept during resolution, then a lookup by linked key, then the host
    /// document by source id.
    /// </summary>
    private Wall GetWall(BoundaryInfo boundary)
    {
        if (boundary == null)
            return null;
        if (boundary.LinkedWall != null)
            return boundary.LinkedWall;
        if (!string.IsNullOrWhiteSpace(boundary.LinkedWallKey))
            return _linkedWallIndex?.GetWall(boundary.LinkedWallKey);
        return GetWall(boundary.SourceElementId);
    }

    /// <summary>
    /// WallUniqueId holds either the wall's unique id or the wall key set by ToExteriorWallInfo, so
    /// the key decides where the wall is looked up.
    /// </summary>
    private Wall GetWall(ExteriorWallInfo wallInfo)
    {
        if (wallInfo == null)
            return null;
        // A linked-wall key is looked up in the link index instead of the host document.
        if (IsLinkedWallKey(wallInfo.WallUniqueId))
            return _linkedWallIndex?.GetWall(wallInfo.WallUniqueId);
        return GetWall(wallInfo.WallId);
    }

    /// <summary>
    /// A segment bound directly to a host wall is keyed "host:" plus its id with overlap equal to
    /// its length. Otherwise, including segments bound to a RevitLinkInstance, the geometry index
    /// and then the wall index try to match the curve to a linked wall, whose global key becomes
    /// both wall key and linked key. Without a match the id comes from ResolveSourceElementId and
    /// is keyed like a host wall.
    /// </summary>
    private BoundarySource ResolveBoundarySource(BoundarySegment segment, Curve curve, Room room)
    {
        ElementId elementId = segment.ElementId ?? ElementId.InvalidElementId;
        var element = elementId != ElementId.InvalidElementId ? _document.GetElement(elementId) : null;

        if (element is Wall wall)
            return new BoundarySource { SourceElementId = wall.Id, WallKey = HostWallKey(wall.Id), OverlapLengthFeet = curve.Length };

        var linkInstance = element as RevitLinkInstance;
        var linkedMatch = _linkedGeometryIndex?.FindWallByBoundary(curve, room, linkInstance);
        if (linkedMatch != null)
        {
            var linked = linkedMatch.Wall;
            return new BoundarySource
            {
                SourceElementId = linked.Wall.Id,
                WallKey = linked.GlobalKey,
                LinkedWallKey = linked.GlobalKey,
                LinkedWall = linked.Wall,
                LinkName = linked.Link?.Name,
                LinkedWallUniqueId = linked.LinkedWallUniqueId,
                LinkedWallTypeName = linked.LinkedWallTypeName,
                OverlapLengthFeet = linkedMatch.OverlapLengthFeet
            };
        }

        var linkedLegacyMatch = _linkedWallIndex?.FindByBoundary(curve, room, linkInstance);
        if (linkedLegacyMatch != null)
        {
            return new BoundarySource
            {
                SourceElementId = linkedLegacyMatch.Wall.Id,
                WallKey = linkedLegacyMatch.Key,
                LinkedWallKey = linkedLegacyMatch.Key,
                LinkedWall = linkedLegacyMatch.Wall,
                LinkName = linkedLegacyMatch.LinkName,
                LinkedWallUniqueId = linkedLegacyMatch.LinkedWallUniqueId,
                LinkedWallTypeName = linkedLegacyMatch.LinkedWallTypeName,
                OverlapLengthFeet = linkedLegacyMatch.OverlapLengthFeet
            };
        }

        ElementId sourceElementId = ResolveSourceElementId(segment);
        return new BoundarySource
        {
            SourceElementId = sourceElementId,
            WallKey = sourceElementId != ElementId.InvalidElementId ? HostWallKey(sourceElementId) : null,
            OverlapLengthFeet = curve.Length
        };
    }

    /// <summary>
    /// Example: wall id 567 gives "host:567".
    /// </summary>
    private static string HostWallKey(ElementId wallId)
    {
        return "host:" + RevitElementId.Int(wallId);
    }

    /// <summary>A unique id containing ":", other than a host wall's "host:" key, is a linked-wall key.</summary>
    private static bool IsLinkedWallKey(string key) =>
        !string.IsNullOrWhiteSpace(key) && key.Contains(":") && !key.StartsWith("host:");

    /// <summary>
    /// Example: room 1234, key "host:567", not from a loggia, gives "1234|host:567|False".
    /// </summary>
    private static string WallGroupKey(ElementId roomId, string wallKey, bool fromLoggia)
    {
        return RevitElementId.Int(roomId) + "|" + wallKey + "|" + fromLoggia;
    }

    /// <summary>
    /// Width is the merged length in metres; height is the target room's estimate, or the wall's
    /// own height for stained-glass walls. Area uses the unrounded values and is rounded after.
    /// Example: 16.4 ft is 4.999 m, shown 5.00; a room of 30 m³ over 10 m² gives 3.00 m and area
    /// 15.00 m². A wall key, when present, becomes WallUniqueId so linked walls can be found again.
    /// </summary>
    private ExteriorWallInfo ToExteriorWallInfo(WallGroup group)
    {
        string target = RoomTypeNameService.GetRoomType(group.TargetRoom);
        string source = RoomTypeNameService.GetRoomType(group.SourceRoom);
        bool stainedGlassWall = IsStainedGlassWall(group.Wall);
        double height = stainedGlassWall
            ? EstimateWallHeight(group.Wall, group.TargetRoom)
            : EstimateHeight(group.TargetRoom);
        double lengthMeters = RevitUnitService.ToMeters(group.LengthFeet);
        return new ExteriorWallInfo
        {
            WallId = group.Wall.Id,
            WallUniqueId = string.IsNullOrWhiteSpace(group.WallKey) ? group.Wall.UniqueId : group.WallKey,
            RoomId = group.TargetRoom.Id,
            RoomNumber = group.TargetRoom.Number ?? string.Empty,
            RoomName = target,
            LevelName = group.TargetRoom.Level?.Name ?? string.Empty,
            Width = Round2(lengthMeters),
            Height = Round2(height),
            Area = Round2(lengthMeters * height),
            Orientation = group.Orientation,
            IsFromLoggia = group.IsFromLoggia,
            IsFromLinkedExteriorWallTypeRule = group.IsFromLinkedExteriorWallTypeRule,
            LinkedWallTypeName = group.Wall.WallType?.Name,
            IsPuiBasementSpecialRule = group.IsPuiBasementSpecialRule,
            IsStainedGlassWall = stainedGlassWall,
            SourceRoomNumber = group.SourceRoom.Number ?? string.Empty,
            SourceRoomName = source,
            DetectionReason = group.Reason
        };
    }

    /// <summary>
    /// Tries the unconnected height parameter when above 0.01 m, then the bounding-box height, then
    /// the room-based estimate.
    /// </summary>
    private static double EstimateWallHeight(Wall wall, Room fallbackRoom)
    {
        if (wall != null)
        {
            var unconnected = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            if (unconnected != null && unconnected.StorageType == StorageType.Double && unconnected.AsDouble() > RevitUnitService.FromMeters(0.01))
                return Round2(RevitUnitService.ToMeters(unconnected.AsDouble()));

            var bbox = wall.get_BoundingBox(null);
            if (bbox != null && bbox.Max.Z > bbox.Min.Z)
                return Round2(RevitUnitService.ToMeters(bbox.Max.Z - bbox.Min.Z));
        }

        return EstimateHeight(fallbackRoom);
    }

    /// <summary>
    /// Width is rounded metres. Example: a merged 0.9 ft strip is 0.27 m and is dropped with a
    /// diagnostic; 1.0 ft is 0.30 m and is kept.
    /// </summary>
    private bool KeepWall(ExteriorWallInfo wall, EnvelopeDetectionContext context)
    {
        if (wall.Width >= context.MinWallSegmentLength)
            return true;

        _diagnostics.Add(new DiagnosticRecord
        {
            LevelName = wall.LevelName,
            RoomNumber = wall.RoomNumber,
            RoomName = wall.RoomName,
            ElementCategory = "Wall",
            ElementId = RevitElementId.Int(wall.WallId).ToString(),
            Decision = "Исключено",
            Reason = $"Короткий наружный сегмент {wall.Width:0.00} м меньше {context.MinWallSegmentLength:0.00} м после объединения"
        });
        return false;
    }

    /// <summary>
    /// Stained-glass walls become window-coded items with a fixed reason; other walls become
    /// exterior walls or loggia exterior walls. LinkedWallUniqueId gets the wall key for every
    /// wall, host walls included.
    /// </summary>
    private static EnvelopeElementInfo ToWallElementInfo(ExteriorWallInfo wall)
    {
        return new EnvelopeElementInfo
        {
            ElementId = wall.WallId,
            UniqueId = wall.WallUniqueId,
            RoomId = wall.RoomId,
            RoomNumber = wall.RoomNumber,
            RoomName = wall.RoomName,
            LevelName = wall.LevelName,
            ConstructionCode = wall.IsStainedGlassWall ? EnvelopeClassifier.WindowCode : EnvelopeClassifier.OuterWallCode,
            ConstructionName = wall.IsStainedGlassWall
                ? "Окно / витраж"
                : wall.IsFromLoggia ? "Наружная стена лоджии" : "Наружная стена",
            ConstructionType = wall.IsStainedGlassWall
                ? EnvelopeConstructionType.Window
                : wall.IsFromLoggia ? EnvelopeConstructionType.LoggiaExteriorWall : EnvelopeConstructionType.ExteriorWall,
            Width = wall.Width,
            Height = wall.Height,
            Area = wall.Area,
            Orientation = wall.Orientation,
            IsExterior = true,
            IsFromLoggia = wall.IsFromLoggia,
            IsFromLinkedExteriorWallTypeRule = wall.IsFromLinkedExteriorWallTypeRule,
            LinkedWallTypeName = wall.LinkedWallTypeName,
            LinkedWallUniqueId = wall.WallUniqueId,
            IsPuiBasementSpecialRule = wall.IsPuiBasementSpecialRule,
            IsStainedGlassWall = wall.IsStainedGlassWall,
            SourceRoomNumber = wall.SourceRoomNumber,
            SourceRoomName = wall.SourceRoomName,
            DetectionReason = wall.IsStainedGlassWall ? "Стена классифицирована как ОК, потому что типоразмер содержит '(витражи)'" : wall.DetectionReason
        };
    }

    /// <summary>
    /// No source element: the id is invalid, and the area doubles as width with height 1, so width
    /// times height stays equal to area.
    /// </summary>
    private static EnvelopeElementInfo CreateHorizontalInfo(Room room, string roomName, string code, string constructionName, double area, string reason)
    {
        return new EnvelopeElementInfo
        {
            ElementId = ElementId.InvalidElementId,
            RoomId = room.Id,
            RoomNumber = room.Number ?? string.Empty,
            RoomName = roomName,
            LevelName = room.Level?.Name ?? string.Empty,
            ConstructionCode = code,
            ConstructionName = constructionName,
            Width = area,
            Height = 1,
            Area = area,
            IsExterior = true,
            DetectionReason = reason
        };
    }

    /// <summary>
    /// K comes from the settings for the construction code, ΔT is inside minus outdoor temperature
    /// rounded to one decimal, and every addition starts at zero with total coefficient 1. Example:
    /// 20 °C inside and −26 °C outside give ΔT 46.0. Only outer-wall-coded items also go into
    /// ExteriorWallSegments, so stained-glass walls, which carry the window code, are not listed
    /// there.
    /// </summary>
    internal static void AddInfo(EnvelopeAnalysisResult result, EnvelopeElementInfo info, IReadOnlyDictionary<ElementId, RoomDto> rooms, CalculationSettingsDto settings)
    {
        if (info == null || !rooms.TryGetValue(info.RoomId, out var roomDto))
            return;

        var item = new EnvelopeItemDto
        {
            SourceElementId = info.ElementId,
            SourceUniqueId = info.UniqueId,
            HostElementId = info.HostElementId,
            HostUniqueId = info.HostUniqueId,
            ConstructionCode = info.ConstructionCode,
            ConstructionName = info.ConstructionName,
            Orientation = info.Orientation,
            WidthM = info.Width,
            HeightM = info.Height,
            AreaM2 = info.Area,
            K = EnvelopeClassifier.K(settings, info.ConstructionCode),
            DeltaT = Round1(roomDto.TemperatureInside - settings.OutdoorTemperature),
            AddByOrientation = 0,
            AddByHeight = 0,
            AddByWind = 0,
            AddByTwoExternalWalls = 0,
            AddTotalCoefficient = 1,
            IsFromLoggia = info.IsFromLoggia,
            SourceRoomNumber = info.SourceRoomNumber,
            SourceRoomName = info.SourceRoomName,
            DetectionReason = info.DetectionReason
        };

        if (!result.ItemsByRoom.TryGetValue(info.RoomId, out var list))
        {
            list = new List<EnvelopeItemDto>();
            result.ItemsByRoom[info.RoomId] = list;
        }
        list.Add(item);

        if (info.ConstructionCode == EnvelopeClassifier.OuterWallCode)
        {
            result.ExteriorWallSegments.Add(new ExteriorWallSegmentDto
            {
                RoomId = info.RoomId,
                SourceWallId = info.ElementId,
                WidthM = info.Width,
                HeightM = info.Height,
                Orientation = info.Orientation
            });
        }
    }

    /// <summary>
    /// Doors give the door code and windows the window code; curtain panels and generic models give
    /// the window code only when their names look like glazing. Any other category gives null, and
    /// the instance is ignored.
    /// </summary>
    private static string CodeForOpening(FamilyInstance instance)
    {
        if (instance?.Category == null)
            return null;
        int id = RevitElementId.Int(instance.Category.Id);
        if (id == (int)BuiltInCategory.OST_Doors)
            return EnvelopeClassifier.ExteriorDoorCode;
        if (id == (int)BuiltInCategory.OST_Windows)
            return EnvelopeClassifier.WindowCode;
        if (id == (int)BuiltInCategory.OST_CurtainWallPanels ||
            id == (int)BuiltInCategory.OST_GenericModel)
        {
            if (!IsWindowLikeElement(instance) && !IsGlazingElement(instance))
                return null;
            return EnvelopeClassifier.WindowCode;
        }
        return null;
    }

    /// <summary>
    /// Inserts are enumerated first, then every instance hosted by the wall in the preferred
    /// categories, both in the wall's own model (a linked wall's are in its link); the id set
    /// keeps an instance found both ways from being returned twice.
    /// </summary>
    private IEnumerable<FamilyInstance> GetOpeningCandidatesFromWall(Wall wall, string requiredCode)
    {
        var ids = new HashSet<int>();
        // With only the first flag set, rectangular openings are included and shadows, embedded
        // walls and shared embedded inserts are left out; non-FamilyInstance inserts are skipped
        // next.
        foreach (var insertId in wall.FindInserts(true, false, false, false))
        {
            if (insertId == null || insertId == ElementId.InvalidElementId)
                continue;
            if (wall.Document.GetElement(insertId) is not FamilyInstance instance)
                continue;
            if (!ids.Add(RevitElementId.Int(instance.Id)))
                continue;
            yield return instance;
        }

        // Door searches scan only the door category; all other searches scan windows, curtain
        // panels and generic models.
        var preferred = requiredCode == EnvelopeClassifier.ExteriorDoorCode
            ? new[] { BuiltInCategory.OST_Doors }
            : new[] { BuiltInCategory.OST_Windows, BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_GenericModel };

        foreach (var category in preferred)
        {
            var collector = new FilteredElementCollector(wall.Document)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            // Every instance of the category in the wall's document is scanned for each wall,
            // keeping those hosted by it.
            foreach (FamilyInstance instance in collector.OfType<FamilyInstance>())
            {
                if (instance.Host == null || RevitElementId.Int(instance.Host.Id) != RevitElementId.Int(wall.Id))
                    continue;
                if (!ids.Add(RevitElementId.Int(instance.Id)))
                    continue;
                yield return instance;
            }
        }
    }

    /// <summary>
    /// Host instances carry the identity transform and each loaded link's instances carry that
    /// link's total transform, so their centres can be moved into host coordinates; links whose
    /// document isn't loaded are skipped.
    /// </summary>
    private IEnumerable<OpeningCandidate> GetAllWindowLikeCandidates()
    {
        foreach (var instance in GetAllWindowLikeCandidates(_document))
            yield return new OpeningCandidate { Instance = instance, ToHost = Transform.Identity };

        foreach (var link in _linkedWallIndex?.Links ?? Enumerable.Empty<RevitLinkInstance>())
        {
            Document linkDocument = link.GetLinkDocument();
            if (linkDocument == null)
                continue;
            Transform toHost = link.GetTotalTransform() ?? Transform.Identity;
            foreach (var instance in GetAllWindowLikeCandidates(linkDocument))
                yield return new OpeningCandidate { Instance = instance, ToHost = toHost };
        }
    }

    private static IEnumerable<FamilyInstance> GetAllWindowLikeCandidates(Document document)
    {
        var categories = new[]
        {
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_GenericModel
        };

        foreach (var category in categories)
        {
            var collector = new FilteredElementCollector(document)
                .OfCategory(category)
                .WhereElementIsNotElementType();
            foreach (FamilyInstance instance in collector.OfType<FamilyInstance>())
                yield return instance;
        }
    }

    private static XYZ GetElementCenter(Element element)
    {
        return GetElementCenter(element, Transform.Identity);
    }

    /// <summary>
    /// A point location is used when present, otherwise the bounding-box centre; either is mapped
    /// through toHost, and no box gives null.
    /// </summary>
    private static XYZ GetElementCenter(Element element, Transform toHost)
    {
        if (element == null)
            return null;
        if (element.Location is LocationPoint point)
            return toHost.OfPoint(point.Point);
        var bbox = element.get_BoundingBox(null);
        return bbox == null ? null : toHost.OfPoint((bbox.Min + bbox.Max) * 0.5);
    }

    /// <summary>
    /// The opening's centre, in host coordinates, projects onto a boundary segment that one of the rooms has on
    /// the wall; with no centre or no segments on record, nothing says otherwise.
    /// </summary>
    private bool StandsAlongRooms(FamilyInstance opening, string wallKey, List<Room> rooms)
    {
        // The link transform for the wall key, when the index gives one, maps the opening into
        // host space where boundary segments lie; with no index the identity is used.
        var center = GetElementCenter(opening, _linkedWallIndex?.GetToHost(wallKey) ?? Transform.Identity);
        if (center == null || string.IsNullOrWhiteSpace(wallKey) || !_boundariesByWallKey.TryGetValue(wallKey, out var segments))
            return true;
        return segments
            .Where(b => rooms.Any(r => RevitElementId.Int(r.Id) == RevitElementId.Int(b.RoomId)))
            .Any(b =>
            {
                // Signed distance of the centre along the segment; it must fall between the ends.
                // Example: on a 10 ft segment an opening at 4 ft is accepted and one at −0.5 ft is
                // not.
                double along = (center - b.Start).DotProduct((b.End - b.Start).Normalize());
                return along >= 0 && along <= b.LengthFeet;
            });
    }

    private static bool TryDistanceToWallSegment(XYZ point, Wall wall, out double distanceFeet)
    {
        distanceFeet = double.MaxValue;
        var curve = (wall?.Location as LocationCurve)?.Curve as Line;
        if (point == null || curve == null)
            return false;

        XYZ origin = curve.GetEndPoint(0);
        XYZ direction = curve.GetEndPoint(1) - origin;
        double length = direction.GetLength();
        if (length <= 0.001)
            return false;
        XYZ unit = direction.Normalize();
        double along = (point - origin).DotProduct(unit);
        double tolerance = RevitUnitService.FromMeters(0.5);
        if (along < -tolerance || along > length + tolerance)
            return false;

        XYZ projected = origin + unit * System.Math.Max(0, System.Math.Min(length, along));
        distanceFeet = new XYZ(point.X - projected.X, point.Y - projected.Y, 0).GetLength();
        return true;
    }

    /// <summary>
    /// A linked wall's location curve is in link coordinates, so it is transformed into host
    /// coordinates before measuring.
    /// </summary>
    private bool TryDistanceToWallSegment(XYZ hostPoint, ExteriorWallInfo wallInfo, out double distanceFeet)
    {
        distanceFeet = double.MaxValue;
        var wall = GetWall(wallInfo);
        var curve = (wall?.Location as LocationCurve)?.Curve;
        if (hostPoint == null || curve == null)
            return false;

        if (IsLinkedWallKey(wallInfo?.WallUniqueId))
            curve = curve.CreateTransformed(_linkedWallIndex.GetToHost(wallInfo.WallUniqueId));

        return TryDistanceToCurveSegment(hostPoint, curve, out distanceFeet);
    }

    /// <summary>
    /// Lines count as one piece and other curves are split by tessellation. A piece counts when the
    /// point's projection lies no more than 0.5 m beyond either end; the point is clamped onto it
    /// and the plan distance, ignoring Z, is kept as the minimum over pieces. False when no piece
    /// is in range.
    /// </summary>
    private static bool TryDistanceToCurveSegment(XYZ point, Curve curve, out double distanceFeet)
    {
        distanceFeet = double.MaxValue;
        if (point == null || curve == null)
            return false;

        IList<XYZ> tessellated = curve is Line
            ? new List<XYZ> { curve.GetEndPoint(0), curve.GetEndPoint(1) }
            : curve.Tessellate();
        if (tessellated == null || tessellated.Count < 2)
            return false;

        double tolerance = RevitUnitService.FromMeters(0.5);
        bool found = false;
        for (int i = 1; i < tessellated.Count; i++)
        {
            XYZ a = tessellated[i - 1];
            XYZ b = tessellated[i];
            XYZ direction = b - a;
            double length = direction.GetLength();
            if (length <= 0.001)
                continue;
            XYZ unit = direction.Normalize();
            double along = (point - a).DotProduct(unit);
            if (along < -tolerance || along > length + tolerance)
                continue;
            XYZ projected = a + unit * System.Math.Max(0, System.Math.Min(length, along));
            distanceFeet = System.Math.Min(distanceFeet, new XYZ(point.X - projected.X, point.Y - projected.Y, 0).GetLength());
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Lower-cases instance, type and family names and looks for any of the listed words.
    /// </summary>
    public static bool IsWindowLikeElement(FamilyInstance instance)
    {
        if (instance == null)
            return false;
        var symbol = instance.Symbol;
        string haystack = ((instance.Name ?? string.Empty) + " " + (symbol?.Name ?? string.Empty) + " " + (symbol?.FamilyName ?? string.Empty)).ToLowerInvariant();
        return haystack.Contains("окн") || haystack.Contains("window") ||
               haystack.Contains("витраж") || haystack.Contains("остекл") ||
               haystack.Contains("glazing") || haystack.Contains("glass");
    }

    /// <summary>
    /// Проверка, что элемент является остеклением/витражной конструкцией
    /// по ключевым словам в имени элемента и его категории.
    /// </summary>
    public static bool IsGlazingElement(Element element)
    {
        if (element == null)
            return false;
        string name = element.Name ?? string.Empty;
        string category = element.Category?.Name ?? string.Empty;
        // Unlike IsWindowLikeElement, this reads the category name and also accepts "curtain", but
        // does not read the family name.
        string haystack = (name + " " + category).ToLowerInvariant();
        return haystack.Contains("витраж") || haystack.Contains("остекл") ||
               haystack.Contains("glazing") || haystack.Contains("glass") ||
               haystack.Contains("curtain");
    }

    /// <summary>
    /// Width and height come from the first positive length parameter found by name on the instance
    /// or its type; when that is 0.01 m or less or over 8 m, the bounding box supplies it, with
    /// width the larger of its X and Y spans. Example: no width parameter and a box 1.2 m by 0.25 m
    /// in plan gives width 1.2 m. With no box, the parameter values stay as read.
    /// </summary>
    private static double[] OpeningSizeM(FamilyInstance instance)
    {
        double width = ReadLength(instance, "Ширина", "Width", "ширина", "WIDTH");
        double height = ReadLength(instance, "Высота", "Height", "высота", "HEIGHT");

        var bbox = instance.get_BoundingBox(null);
        if (bbox != null)
        {
            double bboxWidth = RevitUnitService.ToMeters(System.Math.Abs(bbox.Max.X - bbox.Min.X));
            double bboxLength = RevitUnitService.ToMeters(System.Math.Abs(bbox.Max.Y - bbox.Min.Y));
            double bboxHeight = RevitUnitService.ToMeters(System.Math.Abs(bbox.Max.Z - bbox.Min.Z));
            if (width <= 0.01 || width > 8)
                width = System.Math.Max(bboxWidth, bboxLength);
            if (height <= 0.01 || height > 8)
                height = bboxHeight;
        }

        return new[] { width, height };
    }

    /// <summary>
    /// Names are tried in order, each on the instance and then on its type; the first double above
    /// zero wins, converted to metres, else 0.
    /// </summary>
    private static double ReadLength(FamilyInstance instance, params string[] names)
    {
        foreach (var name in names)
        {
            var p = instance.LookupParameter(name) ?? instance.Symbol?.LookupParameter(name);
            if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
                return RevitUnitService.ToMeters(p.AsDouble());
        }

        return 0;
    }

    /// <summary>
    /// Reads a LinkElementId property by reflection when the segment's type has one and returns it
    /// when valid; otherwise, or when reflection fails, returns the segment's ElementId or the
    /// invalid id.
    /// </summary>
    private static ElementId ResolveSourceElementId(BoundarySegment segment)
    {
        ElementId id = segment.ElementId;
        try
        {
            var prop = segment.GetType().GetProperty("LinkElementId");
            if (prop != null)
            {
                object value = prop.GetValue(segment, null);
                if (value is ElementId linkElementId && linkElementId != ElementId.InvalidElementId)
                    return linkElementId;
            }
        }
        catch
        {
        }

        return id ?? ElementId.InvalidElementId;
    }

    /// <summary>
    /// Two segments share length only when nearly parallel, with the absolute cosine at least 0.96
    /// (within about 16°), and b's midpoint is within 0.8 ft of a's line. b is then projected onto
    /// a's direction and the overlap of the two intervals is returned in feet. Example: a from 0 to
    /// 10 ft and b from 12 back to 6 ft project to [6, 12], sharing 4 ft.
    /// </summary>
    private static double SharedLength(BoundaryInfo a, BoundaryInfo b)
    {
        XYZ aDir = (a.End - a.Start);
        XYZ bDir = (b.End - b.Start);
        double aLen = aDir.GetLength();
        double bLen = bDir.GetLength();
        if (aLen < 0.01 || bLen < 0.01)
            return 0;
        XYZ an = aDir.Normalize();
        XYZ bn = bDir.Normalize();
        if (System.Math.Abs(an.DotProduct(bn)) < 0.96)
            return 0;
        double lateral = DistancePointToLine2D(b.MidPoint, a.Start, an);
        if (lateral > 0.8)
            return 0;
        XYZ ao = a.Start;
        XYZ bs = b.Start;
        XYZ be = b.End;
        double aS = 0;
        double aE = aLen;
        double bS = (bs - ao).DotProduct(an);
        double bE = (be - ao).DotProduct(an);
        double s = System.Math.Min(bS, bE);
        double e = System.Math.Max(bS, bE);
        return System.Math.Max(0, System.Math.Min(aE, e) - System.Math.Max(aS, s));
    }

    /// <summary>
    /// Plan distance from p to the infinite line through origin along the unit direction dir;
    /// height differences are ignored.
    /// </summary>
    private static double DistancePointToLine2D(XYZ p, XYZ origin, XYZ dir)
    {
        double t = (p - origin).DotProduct(dir);
        XYZ proj = origin + dir * t;
        double dx = p.X - proj.X;
        double dy = p.Y - proj.Y;
        return new XYZ(dx, dy, 0).GetLength();
    }

    /// <summary>
    /// Normalized parameter 0.5 is the curve's midpoint; if evaluation throws, the middle
    /// tessellation point is used, or null when there are none.
    /// </summary>
    private static XYZ EvaluateMidpoint(Curve curve)
    {
        try
        {
            return curve.Evaluate(0.5, true);
        }
        catch
        {
            var pts = curve.Tessellate();
            return pts == null || pts.Count == 0 ? null : pts[pts.Count / 2];
        }
    }

    /// <summary>
    /// Volume over area when both are positive, else the room's height parameter, else 3 m.
    /// Example: 45 m³ over 15 m² gives 3.0 m.
    /// </summary>
    private static double EstimateHeight(Room room)
    {
        double area = room.Area > 0 ? RevitUnitService.ToSquareMeters(room.Area) : 0;
        double volumeM3 = room.Volume > 0 ? RevitUnitService.ToCubicMeters(room.Volume) : 0;
        if (area > 0.0001 && volumeM3 > 0)
            return volumeM3 / area;

        var p = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT);
        if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0)
            return RevitUnitService.ToMeters(p.AsDouble());
        return 3;
    }

    /// <summary>
    /// Room fields stay null when no room is given; the room name is its type from
    /// RoomTypeNameService.
    /// </summary>
    private void AddDiagnostic(Room room, Element element, string category, string decision, string reason)
    {
        _diagnostics.Add(new DiagnosticRecord
        {
            LevelName = room?.Level?.Name,
            RoomNumber = room?.Number,
            RoomName = room == null ? null : RoomTypeNameService.GetRoomType(room),
            ElementCategory = category,
            ElementId = RevitElementId.Int(element != null ? element.Id : null).ToString(),
            ElementName = element?.Name,
            Decision = decision,
            Reason = reason
        });
    }

    /// <summary>
    /// Falls back to the configured plugin path when the assembly location is empty and reports
    /// "unknown" when the file is missing; any error gives a fixed message instead.
    /// </summary>
    private static string BuildLoadedAssemblyDiagnostic()
    {
        try
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrWhiteSpace(path))
                path = PluginPaths.PluginDllPath;

            string built = File.Exists(path)
                ? File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss")
                : "unknown";
            return "RALTEVIO загруженная DLL: " + path + "; время файла: " + built;
        }
        catch
        {
            return "RALTEVIO загруженная DLL: не удалось определить путь";
        }
    }

    /// <summary>
    /// Runs only when the whole result lacks doors or lacks windows, listing candidate elements of
    /// the matching categories with a guess at why each was not used.
    /// </summary>
    private void AddMissingOpeningDiagnostics(EnvelopeAnalysisResult result)
    {
        bool hasDoors = result.ItemsByRoom.Values.SelectMany(x => x).Any(i => string.Equals(i.ConstructionCode, EnvelopeClassifier.ExteriorDoorCode, StringComparison.OrdinalIgnoreCase));
        bool hasWindows = result.ItemsByRoom.Values.SelectMany(x => x).Any(i => string.Equals(i.ConstructionCode, EnvelopeClassifier.WindowCode, StringComparison.OrdinalIgnoreCase));

        if (!hasDoors)
            AddOpeningCandidatesDiagnostics(BuiltInCategory.OST_Doors, "Кандидат НД", "НД не найдена в расчёте");
        if (!hasWindows)
        {
            AddOpeningCandidatesDiagnostics(BuiltInCategory.OST_Windows, "Кандидат ОК", "ОК не найдены в расчёте");
            AddOpeningCandidatesDiagnostics(BuiltInCategory.OST_CurtainWallPanels, "Кандидат ОК", "Проверка витражей/curtain panels");
            AddOpeningCandidatesDiagnostics(BuiltInCategory.OST_GenericModel, "Кандидат ОК", "Проверка generic model остекления");
        }
    }

    private void AddOpeningCandidatesDiagnostics(BuiltInCategory category, string diagnosticCategory, string prefix)
    {
        int added = 0;
        var collector = new FilteredElementCollector(_document)
            .OfCategory(category)
            .WhereElementIsNotElementType();
        // Each candidate's host is re-tested against all calculation rooms and loggias, which can
        // add further diagnostics from the exclusion and buffer checks.
        foreach (FamilyInstance instance in collector.OfType<FamilyInstance>())
        {
            // At most 40 records per category.
            if (added >= 40)
                return;
            string hostReason = instance.Host is Wall
                ? IsHostWallExterior(instance, _context)
                    ? prefix + ": host wall выглядит наружной, но элемент не назначился помещению/был отфильтрован дублем"
                    : prefix + ": host wall не определена как наружная по соседству помещений"
                : prefix + ": элемент без host wall";
            _diagnostics.Add(new DiagnosticRecord
            {
                LevelName = instance.LevelId != ElementId.InvalidElementId ? _document.GetElement(instance.LevelId)?.Name : null,
                ElementCategory = diagnosticCategory,
                ElementId = RevitElementId.Int(instance.Id).ToString(),
                ElementName = instance.Symbol?.FamilyName + " : " + instance.Symbol?.Name,
                Decision = "Кандидат",
                Reason = hostReason
            });
            added++;
        }
    }

    private static bool Contains(string source, string token)
    {
        return (source ?? string.Empty).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// An explicit thermal class wins: "Heated" is not a buffer, "Cold" and "Ignore" are, each with
    /// a logged diagnostic. With no class, or any other class, the room type decides: loggias,
    /// balconies and types containing "Холод" count as buffers.
    /// </summary>
    private bool IsExteriorBufferRoom(Room room)
    {
        if (room == null)
            return false;
        if (_context?.ThermalClassByRoomId != null && _context.ThermalClassByRoomId.TryGetValue(RevitElementId.Int(room.Id), out var thermalClass))
        {
            if (string.Equals(thermalClass, "Heated", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(thermalClass, "Cold", StringComparison.OrdinalIgnoreCase))
            {
                AddDiagnostic(room, null, "Wall", "НС1", "Соседнее помещение классифицировано как Cold; стена считается наружной для Heated");
                return true;
            }
            if (string.Equals(thermalClass, "Ignore", StringComparison.OrdinalIgnoreCase))
            {
                AddDiagnostic(room, null, "Wall", "НС1", "Соседнее помещение классифицировано как Ignore; стена считается неотапливаемой зоной");
                return true;
            }
        }

        var type = RoomTypeNameService.GetRoomType(room);
        return IsLoggia(room) ||
               Contains(type, "Балкон") ||
               Contains(type, "Холод") ||
               Contains(type, "Холодные помещения");
    }

    /// <summary>
    /// Ids mapping to the same integer overwrite earlier ones; null input gives an empty map.
    /// </summary>
    private static Dictionary<int, string> ToIntDictionary(IReadOnlyDictionary<ElementId, string> source)
    {
        var result = new Dictionary<int, string>();
        if (source == null)
            return result;
        foreach (var kv in source)
            result[RevitElementId.Int(kv.Key)] = kv.Value;
        return result;
    }

    /// <summary>
    /// Halves round away from zero, so 0.25 becomes 0.3.
    /// </summary>
    private static double Round1(double value)
    {
        return System.Math.Round(value, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Halves round away from zero, so 0.125 becomes 0.13.
    /// </summary>
    private static double Round2(double value)
    {
        return System.Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// One room boundary segment with its resolved wall source; points are in host coordinates and
    /// lengths in feet. FootprintOverlapLengthFeet and LinkedExteriorWallMatch start empty and are
    /// set only by IsExteriorByFootprint.
    /// </summary>
    private class BoundaryInfo
    {
        public ElementId RoomId;
        public ElementId SourceElementId;
        public string WallKey;
        public string LinkedWallKey;
        public Wall LinkedWall;
        public string LinkName;
        public string LinkedWallUniqueId;
        public string LinkedWallTypeName;
        public XYZ Start;
        public XYZ End;
        public XYZ MidPoint;
        public double LengthFeet;
        public double OverlapLengthFeet;
        public double FootprintOverlapLengthFeet;
        public string Orientation;
        public LinkedExteriorWallMatch LinkedExteriorWallMatch;
    }

    /// <summary>
    /// Collects the segments of one wall for one target room and origin; LengthFeet is the running
    /// sum and the other fields come from the first segment.
    /// </summary>
    private class WallGroup
    {
        public Wall Wall;
        public string WallKey;
        public string LinkName;
        public string LinkedWallUniqueId;
        public Room TargetRoom;
        public Room SourceRoom;
        public string Orientation;
        public bool IsFromLoggia;
        public bool IsFromLinkedExteriorWallTypeRule;
        public bool IsPuiBasementSpecialRule;
        public string Reason;
        public double LengthFeet;
    }

    /// <summary>
    /// Result of ResolveBoundarySource; SourceElementId starts as the invalid id, so an unresolved
    /// segment is not filed by element.
    /// </summary>
    private class BoundarySource
    {
        public ElementId SourceElementId = ElementId.InvalidElementId;
        public string WallKey;
        public string LinkedWallKey;
        public Wall LinkedWall;
        public string LinkName;
        public string LinkedWallUniqueId;
        public string LinkedWallTypeName;
        public double OverlapLengthFeet;
    }

    /// <summary>
    /// A window-like instance paired with the transform from its document into host coordinates.
    /// </summary>
    private class OpeningCandidate
    {
        public FamilyInstance Instance;
        public Transform ToHost;
    }
}
