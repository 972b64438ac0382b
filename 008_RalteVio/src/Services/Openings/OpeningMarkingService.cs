/*
 * Places leader tags and linear dimensions on generic-model opening instances in the chosen Revit
 * views. Run handles each view in its own transaction. It deletes the tags and dimensions that
 * OpeningsStorage marked for that view, collects the openings whose type the profile allows, tags
 * each one at a spot clear of earlier tags, and then dimensions each opening to the nearest grids
 * or to the floor top below. Profile mappings are resolved by unique id, and when a fallback
 * lookup finds the symbol, its id is written back into the mapping object. All counts and warnings
 * go into one report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model.Openings;

namespace RalteVio.Services.Openings;

internal sealed class OpeningMarkingService
{
    /// <summary>
    /// Four unit diagonals in the model XY plane, tried in this order: 0 is +X+Y, 1 is −X+Y, 2 is
    /// +X−Y, 3 is −X−Y. GetLeaderOrigin picks the bounding-box corner from the same index, so the
    /// order must stay matched.
    /// </summary>
    private static readonly XYZ[] LeaderDirs =
    [
        new XYZ(1, 1, 0).Normalize(),
        new XYZ(-1, 1, 0).Normalize(),
        new XYZ(1, -1, 0).Normalize(),
        new XYZ(-1, -1, 0).Normalize()
    ];

    private readonly Document _doc;
    /// <summary>
    /// Every read of the profile is guarded with ?. or a prior null check, so a null profile means
    /// no mappings, no type filter and the fallback dimension type.
    /// </summary>
    private readonly OpeningsProfile _profile;

    public OpeningMarkingService(Document doc, OpeningsProfile profile)
    {
        _doc = doc;
        _profile = profile;
    }

    /// <summary>
    /// Null or empty selectedUniqueIds means every collected opening is processed. The
    /// allowed-symbol set and tag map are built once per call, so mapping id write-backs happen
    /// once per run, not once per view.
    /// </summary>
    public OpeningMarkingReport Run(IList<View> views, OpeningDimensionMode dimMode, bool mergeChains, HashSet<string> selectedUniqueIds = null)
    {
        var report = new OpeningMarkingReport();
        if (views == null || views.Count == 0)
        {
            report.Warnings.Add("Не выбраны виды.");
            return report;
        }

        var allowedSymbols = GetAllowedOpeningSymbolIds();
        var tagMap = BuildTagMap();

        foreach (var view in views)
        {
            // Null entries and templates are skipped and not counted in ViewsProcessed.
            if (view == null || view.IsTemplate) continue;
            report.ViewsProcessed++;
            var viewKey = view.UniqueId;

            // With one transaction per view, a failure rolls back only that view: both the
            // deletion of its old marks and any new tags or dimensions.
            using var tx = new Transaction(_doc, "ZALLAVEL — маркировка отверстий: " + view.Name);
            try
            {
                tx.Start();

                // Removes what an earlier run marked for this view's unique id, so a rerun
                // replaces annotations instead of stacking duplicates. Distinct keeps an element
                // found under both kinds from being deleted twice.
                var oldMarks = OpeningsStorage.FindMarked(_doc, "Tag", null, viewKey).ToList();
                var oldDims = OpeningsStorage.FindMarked(_doc, "Dimension", null, viewKey).ToList();
                var old = oldMarks.Concat(oldDims).Distinct().ToList();
                if (old.Count > 0)
                    _doc.Delete(old);

                var openings = CollectOpenings(view, allowedSymbols);
                // The selection filter narrows the list after the allowed-symbol filter has
                // already applied, so a selected opening of an unmapped type is still excluded.
                if (selectedUniqueIds != null && selectedUniqueIds.Count > 0)
                    openings = openings.Where(o => selectedUniqueIds.Contains(o.UniqueId)).ToList();
                report.OpeningsFound += openings.Count;

                // Holds the view bounding boxes of tags placed so far in this view only.
                // TryPlaceTag rejects any new tag that touches one of them.
                var tagOccupied = new List<BoundingBoxXYZ>();
                foreach (var opening in openings)
                {
                    try
                    {
                        var tagType = ResolveTagType(opening, tagMap);
                        if (tagType == null)
                        {
                            report.TagFailed++;
                            continue;
                        }
                        // A family symbol must be active before instances of it can be used, so an
                        // inactive tag type is activated inside the open transaction.
                        if (!tagType.IsActive) tagType.Activate();

                        if (!TryPlaceTag(view, opening, tagType, tagOccupied, out var tag))
                        {
                            report.TagFailed++;
                            continue;
                        }

                        // Marked with the "Tag" kind and this view's unique id, which is what the
                        // cleanup query at the start of the next run looks for.
                        OpeningsStorage.Mark(tag, "Tag", null, null, viewKey);
                        report.TagsCreated++;
                    }
                    catch
                    {
                        // Any exception for one opening counts as a single tag failure, and the
                        // loop moves on to the next opening.
                        report.TagFailed++;
                    }
                }

                var beforeDims = report.DimensionsCreated;
                CreateDimensions(view, openings, dimMode, mergeChains, report);
                report.ChainsMerged += (report.DimensionsCreated - beforeDims) > 0 && mergeChains ? 0 : 0;

                tx.Commit();
            }
            catch (Exception ex)
            {
                // Rolling back also restores the old marks deleted earlier, so a failed view keeps
                // its previous annotations. The warning carries the view name and the exception
                // message.
                if (tx.HasStarted()) tx.RollBack();
                report.Warnings.Add($"Вид «{view.Name}»: {ex.Message}");
            }
        }

        return report;
    }

    /// <summary>
    /// Maps the unique id of each resolved opening symbol to its tag symbol, matched
    /// case-insensitively. Opening symbols are looked up in the generic-model category, while tag
    /// symbols use no category. A mapping is dropped when either side fails to resolve. When two
    /// mappings resolve to the same opening symbol, the later one wins.
    /// </summary>
    private Dictionary<string, FamilySymbol> BuildTagMap()
    {
        var map = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
        if (_profile?.TagMappings == null) return map;

        foreach (var m in _profile.TagMappings)
        {
            var opening = OpeningMappingResolver.ResolveSymbol(
                _doc,
                m.OpeningSymbolUniqueId,
                m.OpeningFamilyName,
                m.OpeningTypeName,
                BuiltInCategory.OST_GenericModel,
                false,
                out var openingFallback);

            var tag = OpeningMappingResolver.ResolveSymbol(
                _doc,
                m.TagSymbolUniqueId,
                m.TagFamilyName,
                m.TagTypeName,
                null,
                false,
                out var tagFallback);

            if (opening == null || tag == null) continue;

            // When the resolver reports a fallback hit, the mapping's stored id is replaced by the
            // found symbol's unique id. Later lookups in this run and any later save of the
            // profile then use it.
            if (openingFallback)
                m.OpeningSymbolUniqueId = opening.UniqueId;
            if (tagFallback)
                m.TagSymbolUniqueId = tag.UniqueId;

            map[opening.UniqueId] = tag;
        }

        return map;
    }

    /// <summary>
    /// Gathers opening type ids from both the tag mappings and the insertion mappings. A mapping
    /// that fails to resolve but has a non-blank stored id still contributes that raw id. An empty
    /// result disables type filtering in CollectOpenings.
    /// </summary>
    private HashSet<string> GetAllowedOpeningSymbolIds()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_profile?.TagMappings != null)
        {
            foreach (var m in _profile.TagMappings)
            {
                var sym = OpeningMappingResolver.ResolveSymbol(_doc, m.OpeningSymbolUniqueId,
                    m.OpeningFamilyName,
                    m.OpeningTypeName,
                    BuiltInCategory.OST_GenericModel,
                    false,
                    out var usedFallback);
                if (sym != null)
                {
                    if (usedFallback)
                        m.OpeningSymbolUniqueId = sym.UniqueId;
                    set.Add(sym.UniqueId);
                }
                else if (!string.IsNullOrWhiteSpace(m.OpeningSymbolUniqueId))
                {
                    set.Add(m.OpeningSymbolUniqueId);
                }
            }
        }

        if (_profile?.InsertionMappings != null)
        {
            foreach (var m in _profile.InsertionMappings)
            {
                var sym = OpeningMappingResolver.ResolveSymbol(_doc, m.TargetSymbolUniqueId,
                    m.TargetFamilyName,
                    m.TargetTypeName,
                    BuiltInCategory.OST_GenericModel,
                    false,
                    out var usedFallback);
                if (sym != null)
                {
                    if (usedFallback)
                        m.TargetSymbolUniqueId = sym.UniqueId;
                    set.Add(sym.UniqueId);
                }
                else if (!string.IsNullOrWhiteSpace(m.TargetSymbolUniqueId))
                {
                    set.Add(m.TargetSymbolUniqueId);
                }
            }
        }

        return set;
    }
    /// <summary>
    /// The collector is scoped to the view, and only generic-model family instances are considered.
    /// An instance without a symbol is skipped.
    /// </summary>
    private List<FamilyInstance> CollectOpenings(View view, HashSet<string> allowed)
    {
        var list = new List<FamilyInstance>();
        foreach (var fi in new FilteredElementCollector(_doc, view.Id)
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            if (fi.Symbol == null) continue;
            // An empty allowed set accepts every generic-model instance.
            if (allowed.Count > 0 && !allowed.Contains(fi.Symbol.UniqueId)) continue;
            // If IsHidden throws for this view, the opening is kept rather than dropped.
            try { if (fi.IsHidden(view)) continue; } catch { /* ignore */ }
            list.Add(fi);
        }
        return list;
    }

    /// <summary>
    /// A null result means the opening's type has no tag mapping, and Run counts it as a tag
    /// failure.
    /// </summary>
    private FamilySymbol ResolveTagType(FamilyInstance opening, Dictionary<string, FamilySymbol> map)
    {
        if (opening?.Symbol == null) return null;
        return map.TryGetValue(opening.Symbol.UniqueId, out var tag) ? tag : null;
    }
    /// <summary>
    /// Tries up to 24 head positions: each of the four diagonals at six distances. It creates a
    /// real tag at each position and deletes it again if its box overlaps an earlier tag. The first
    /// tag that does not overlap is kept, and its box is added to the occupied list.
    /// </summary>
    private bool TryPlaceTag(View view, FamilyInstance opening, FamilySymbol tagType, List<BoundingBoxXYZ> occupied, out IndependentTag tag)
    {
        tag = null;
        var center = OpeningGeometryHelper.GetInstancePoint(opening);
        if (center == null) return false;

        // The box in this view is preferred, with the model box as fallback. A null box makes
        // GetLeaderOrigin use the centre.
        var box = opening.get_BoundingBox(view) ?? opening.get_BoundingBox(null);
        // Round is true only when TryGetSizeKey succeeds and reports the symbol as round. Round
        // openings anchor the leader at the centre.
        var round = OpeningGeometryHelper.TryGetSizeKey(opening.Symbol, out _, out var roundFlag) && roundFlag;
        // 250 mm converted to internal feet is about 0.820.
        var step = UnitUtils.ConvertToInternalUnits(250, UnitTypeId.Millimeters);

        for (int i = 0; i < LeaderDirs.Length; i++)
        {
            // Drops the Z part and normalizes, so the head moves along model X/Y diagonals rather
            // than along the view's right and up axes.
            var dir = AlignToView(view, LeaderDirs[i]);
            var leaderOrigin = GetLeaderOrigin(box, center, i, round);
            for (int k = 0; k < 6; k++)
            {
                // Distances grow by 35% of the step per try: k=0 gives 250 mm, k=1 gives 337.5 mm
                // and k=5 gives 687.5 mm.
                var dist = step * (1 + k * 0.35);
                var head = leaderOrigin + dir * dist;

                try
                {
                    var reference = new Reference(opening);
                    try
                    {
                        // Creation by category is tried first, and multi-category tagging is the
                        // fallback if that throws. If both throw, the outer catch ends this
                        // attempt.
                        tag = IndependentTag.Create(
                            _doc,
                            view.Id,
                            reference,
                            addLeader: true,
                            TagMode.TM_ADDBY_CATEGORY,
                            TagOrientation.Horizontal,
                            head);
                    }
                    catch
                    {
                        tag = IndependentTag.Create(
                            _doc,
                            view.Id,
                            reference,
                            addLeader: true,
                            TagMode.TM_ADDBY_MULTICATEGORY,
                            TagOrientation.Horizontal,
                            head);
                    }
                    // A null tag only skips to the next distance in the same direction.
                    if (tag == null) continue;

                    try
                    {
                        // Switches to the mapped tag type only if Revit accepts it for this tag.
                        // Otherwise the tag keeps the type chosen at creation.
                        if (tag.IsValidType(tagType.Id)) tag.ChangeTypeId(tagType.Id);
                    }
                    catch { /* ignore */ }
                    try
                    {
                        // Pins the leader end to the chosen anchor and then resets the head, so
                        // both ends are fixed. If any of these setters throw, the tag is still
                        // kept as created.
                        tag.HasLeader = true;
                        tag.LeaderEndCondition = LeaderEndCondition.Free;
                        tag.SetLeaderEnd(reference, leaderOrigin);
                        tag.TagHeadPosition = head;
                    }
                    catch { /* ignore */ }

                    var tagBox = tag.get_BoundingBox(view);
                    // The overlap test is inclusive, so touching boxes count as a collision. A tag
                    // with no view box is accepted without being recorded.
                    if (tagBox != null && occupied.Any(o => BoxesOverlap(o, tagBox)))
                    {
                        // The rejected tag is deleted inside the view's transaction, and the
                        // search moves on to the next distance.
                        _doc.Delete(tag.Id);
                        tag = null;
                        continue;
                    }
                    if (tagBox != null) occupied.Add(tagBox);
                    return true;
                }
                catch
                {
                    tag = null;
                }
            }
        }

        return false;
    }

    private void CreateDimensions(View view, List<FamilyInstance> openings, OpeningDimensionMode mode, bool mergeChains, OpeningMarkingReport report)
    {
        // Plan-like views get a second dimension to the nearest grid across the view's up axis.
        // Section-like views instead get a vertical dimension to the floor top below. Any other
        // view type gets only the first, horizontal dimension.
        bool planLike = view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.EngineeringPlan;
        bool sectionLike = view.ViewType == ViewType.Section
            || view.ViewType == ViewType.Elevation
            || view is ViewSection;

        // The dimension type is resolved once per view. When none is found, this view gets a
        // warning and no dimensions, but its tags are still committed.
        var dimType = ResolveDimensionType();
        if (dimType == null)
        {
            report.Warnings.Add("Не найден тип линейного размера.");
            return;
        }

        // Only grids the view collector returns are candidates, so dimension targets depend on
        // what the view shows.
        var grids = new FilteredElementCollector(_doc, view.Id).OfClass(typeof(Grid)).Cast<Grid>().ToList();

        foreach (var opening in openings)
        {
            try
            {
                var center = OpeningGeometryHelper.GetInstancePoint(opening);
                if (center == null) continue;
                var box = opening.get_BoundingBox(view) ?? opening.get_BoundingBox(null);
                // The round flag and mode steer the horizontal dimension's second reference.
                var round = OpeningGeometryHelper.TryGetSizeKey(opening.Symbol, out _, out var roundFlag) && roundFlag;

                // horizontal to nearest vertical grid in current axis
                var gridH = NearestVerticalGrid(view, grids, center);
                if (gridH == null)
                {
                    // NoAxis is counted per missing grid, so one opening in a plan can add 2.
                    report.NoAxis++;
                }
                else if (TryCreatePlanOrSectionHorizontalDim(view, opening, box, center, gridH, round, mode, dimType, out var dh))
                {
                    OpeningsStorage.Mark(dh, "Dimension", null, null, view.UniqueId);
                    report.DimensionsCreated++;
                }
                else
                {
                    report.DimFailed++;
                }

                if (planLike)
                {
                    var gridV = NearestHorizontalGrid(view, grids, center);
                    if (gridV == null)
                    {
                        report.NoAxis++;
                    }
                    else if (TryCreatePlanVerticalDim(view, opening, box, center, gridV, round, mode, dimType, out var dv))
                    {
                        OpeningsStorage.Mark(dv, "Dimension", null, null, view.UniqueId);
                        report.DimensionsCreated++;
                    }
                    else
                    {
                        report.DimFailed++;
                    }
                }
                else if (sectionLike)
                {
                    // The floor search covers the whole document, not just this view.
                    if (!TryFindFloorBelow(center, out var floor, out var topPoint, out var floorTopRef))
                    {
                        report.NoFloor++;
                    }
                    else if (TryCreateElevationVerticalDim(view, opening, box, center, floor, topPoint, floorTopRef, round, dimType, out var dv))
                    {
                        OpeningsStorage.Mark(dv, "Dimension", null, null, view.UniqueId);
                        report.DimensionsCreated++;
                    }
                    else
                    {
                        report.DimFailed++;
                    }
                }
            }
            catch
            {
                // An exception here counts one DimFailed for the opening. A dimension created
                // earlier in the same iteration stays in place and stays marked.
                report.DimFailed++;
            }
        }
    }

    /// <summary>
    /// Tries three sources in order: the profile's unique id (accepted only if linear), then a
    /// linear type whose name matches case-insensitively, then the first linear type in the
    /// document. The result is null only when the document has no linear dimension type.
    /// </summary>
    private DimensionType ResolveDimensionType()
    {
        if (!string.IsNullOrWhiteSpace(_profile?.DimensionTypeUniqueId))
        {
            if (_doc.GetElement(_profile.DimensionTypeUniqueId) is DimensionType dt && dt.StyleType == DimensionStyleType.Linear)
                return dt;
        }
        if (!string.IsNullOrWhiteSpace(_profile?.DimensionTypeName))
        {
            var t = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(x => x.StyleType == DimensionStyleType.Linear
                    && string.Equals(x.Name, _profile.DimensionTypeName, StringComparison.OrdinalIgnoreCase));
            if (t != null) return t;
        }
        return new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .FirstOrDefault(x => x.StyleType == DimensionStyleType.Linear);
    }

    /// <summary>
    /// Dimensions from the grid to the opening along the view's right direction. The grid reference
    /// always comes first. The second reference comes from FindNearestVerticalEdgeReference for
    /// round openings or MonolithicFace mode, with the whole instance used if that returns null,
    /// and is the whole instance otherwise.
    /// </summary>
    private bool TryCreatePlanOrSectionHorizontalDim(View view, FamilyInstance opening, BoundingBoxXYZ box, XYZ center, Grid grid, bool isRound, OpeningDimensionMode mode, DimensionType dimType, out Dimension dim)
    {
        dim = null;
        try
        {
            var gridRef = new Reference(grid);
            var refs = new ReferenceArray();
            refs.Append(gridRef);

            if (isRound || mode == OpeningDimensionMode.MonolithicFace)
            {
                var target = FindNearestVerticalEdgeReference(opening, view, center, grid);
                if (target == null) target = new Reference(opening);
                refs.Append(target);
            }
            else
            {
                refs.Append(new Reference(opening));
            }

            var dir = view.RightDirection;
            var offset = UnitUtils.ConvertToInternalUnits(500, UnitTypeId.Millimeters);
            // This first line only supplies endpoints for the shifted line below. With the centre
            // at the origin, right (1,0,0) and up (0,1,0), the final line runs from (0, 0.656, 0)
            // to (1.640, 0.656, 0) in feet.
            var line = Line.CreateBound(center, center + dir * offset);
            var up = view.UpDirection * UnitUtils.ConvertToInternalUnits(200, UnitTypeId.Millimeters);
            line = Line.CreateBound(line.GetEndPoint(0) + up, line.GetEndPoint(1) + up);

            dim = _doc.Create.NewDimension(view, line, refs, dimType);
            return dim != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Dimensions from a grid to the whole opening along the view's up direction, on a 500 mm line
    /// placed 200 mm to the right of the centre. The line built first is replaced straight away.
    /// Any exception returns false.
    /// </summary>
    private bool TryCreatePlanVerticalDim(View view, FamilyInstance opening, BoundingBoxXYZ box, XYZ center, Grid grid, bool isRound, OpeningDimensionMode mode, DimensionType dimType, out Dimension dim)
    {
        dim = null;
        try
        {
            var gridRef = new Reference(grid);
            var refs = new ReferenceArray();
            refs.Append(gridRef);
            refs.Append(new Reference(opening));

            var up = view.UpDirection;
            var line = Line.CreateBound(center, center + up);
            var right = view.RightDirection * UnitUtils.ConvertToInternalUnits(200, UnitTypeId.Millimeters);
            line = Line.CreateBound(center + right, center + right + up * UnitUtils.ConvertToInternalUnits(500, UnitTypeId.Millimeters));

            dim = _doc.Create.NewDimension(view, line, refs, dimType);
            return dim != null;
        }
        catch
        {
            return false;
        }
    }

    private bool TryCreateElevationVerticalDim(View view, FamilyInstance opening, BoundingBoxXYZ box, XYZ center, Element floor, XYZ topPoint, Reference floorTopRef, bool isRound, DimensionType dimType, out Dimension dim)
    {
        dim = null;
        try
        {
            var refs = new ReferenceArray();
            var floorRef = floorTopRef ?? new Reference(floor);
            refs.Append(floorRef);
            refs.Append(new Reference(opening));

            var right = view.RightDirection * UnitUtils.ConvertToInternalUnits(250, UnitTypeId.Millimeters);
            var p1 = new XYZ(center.X, center.Y, topPoint.Z) + right;
            var p2 = new XYZ(center.X, center.Y, center.Z) + right;
            var line = Line.CreateBound(p1, p2);

            dim = _doc.Create.NewDimension(view, line, refs, dimType);
            return dim != null;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Returns a reference to the whole opening instance, and null if building it throws.
    /// </summary>
    private Reference FindNearestVerticalEdgeReference(FamilyInstance opening, View view, XYZ center, Grid grid)
    {
        try
        {
            return new Reference(opening);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scans every floor and structural-foundation instance in the document. It keeps the one whose
    /// top point lies closest below the given point. Example: for a point at Z=10 with tops at 9
    /// and 7, the 9 wins with a gap of 1. Tops above the point by more than 1e-6 are ignored. On
    /// equal gaps the first candidate is kept.
    /// </summary>
    private bool TryFindFloorBelow(XYZ point, out Element floor, out XYZ top, out Reference topFaceRef)
    {
        floor = null; top = null; topFaceRef = null;
        var filter = new LogicalOrFilter(new ElementCategoryFilter(BuiltInCategory.OST_Floors), new ElementCategoryFilter(BuiltInCategory.OST_StructuralFoundation));
        var candidates = new FilteredElementCollector(_doc)
            .WherePasses(filter)
            .WhereElementIsNotElementType()
            .ToList();

        double best = double.MaxValue;
        foreach (var c in candidates)
        {
            if (TryGetTopFaceBelow(c, point, out var topPt, out var faceRef))
            {
                var d = point.Z - topPt.Z;
                if (d < -1e-6) continue;
                if (d < best)
                {
                    best = d;
                    floor = c;
                    top = topPt;
                    topFaceRef = faceRef;
                }
            }
        }
        return floor != null;
    }

    private static bool TryGetTopFaceBelow(Element element, XYZ point, out XYZ topPoint, out Reference faceRef)
    {
        topPoint = null;
        faceRef = null;

        // References are computed so the chosen face can anchor a dimension. Fine detail level is
        // requested.
        var opt = new Options
        {
            ComputeReferences = true,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Fine
        };

        var geom = element.get_Geometry(opt);
        if (geom == null)
        {
            return FallbackFloorBox(element, point, out topPoint, out faceRef);
        }

        // The highest qualifying face seen so far, across direct solids and instance solids alike.
        double bestZ = double.MinValue;
        Reference bestRef = null;
        XYZ bestPt = null;

        foreach (var geomObj in geom)
        {
            if (geomObj is Solid solid)
            {
                ConsiderSolid(solid, point, ref bestZ, ref bestRef, ref bestPt);
                continue;
            }
            if (geomObj is GeometryInstance gi)
            {
                // Instance geometry comes back in model coordinates, so its face heights compare
                // directly with the query point.
                var instGeom = gi.GetInstanceGeometry();
                if (instGeom == null) continue;
                foreach (var go in instGeom)
                {
                    if (go is Solid s) ConsiderSolid(s, point, ref bestZ, ref bestRef, ref bestPt);
                }
            }
        }

        if (bestRef == null || bestPt == null)
        {
            // When the element has no near-horizontal planar face at or below the point, its model
            // bounding box is used instead.
            return FallbackFloorBox(element, point, out topPoint, out faceRef);
        }

        topPoint = bestPt;
        faceRef = bestRef;
        return true;
    }

    /// <summary>
    /// Uses the top of the model bounding box as the floor top, placed directly under the query
    /// point. It fails when the box top is above the point by more than 1e-6. The reference covers
    /// the whole element.
    /// </summary>
    private static bool FallbackFloorBox(Element element, XYZ point, out XYZ topPoint, out Reference faceRef)
    {
        topPoint = null;
        faceRef = null;
        var box = element.get_BoundingBox(null);
        if (box == null) return false;
        if (box.Max.Z > point.Z + 1e-6)
            return false;

        topPoint = new XYZ(point.X, point.Y, box.Max.Z);
        faceRef = new Reference(element); // last resort
        return true;
    }

    /// <summary>
    /// Considers planar faces whose normal has Z ≥ 0.85, which means tilted at most about 31.8°
    /// from straight up. It uses Face.Project of the query point and skips results above the point.
    /// A face at an equal height replaces the earlier best, so the later face wins ties.
    /// </summary>
    private static void ConsiderSolid(Solid solid, XYZ point, ref double bestZ, ref Reference bestRef, ref XYZ bestPt)
    {
        if (solid == null || solid.Faces == null || solid.Faces.Size == 0) return;
        foreach (Face f in solid.Faces)
        {
            if (f is not PlanarFace pf) continue;
            var n = pf.FaceNormal;
            if (n == null || n.Z < 0.85) continue; // horizontal-ish
            var proj = pf.Project(point);
            if (proj?.XYZPoint == null) continue;
            var pt = proj.XYZPoint;
            if (pt.Z > point.Z + 1e-6) continue;
            if (pt.Z >= bestZ - 1e-9)
            {
                bestZ = pt.Z;
                bestRef = pf.Reference;
                bestPt = pt;
            }
        }
    }

    /// <summary>
    /// Skips grids running within about 45.6° of the view's right direction (|dot| &gt; 0.7) and
    /// measures distance only along that direction. Example: a grid along Y at X=5, a point at X=2
    /// and right (1,0,0) give a dot of 0 and a distance of 3. If projection gives nothing, the
    /// grid's start point is used.
    /// </summary>
    private static Grid NearestVerticalGrid(View view, List<Grid> grids, XYZ point)
    {
        Grid best = null;
        double bestD = double.MaxValue;
        var sectionRight = view.RightDirection;
        foreach (var g in grids)
        {
            var c = g.Curve;
            if (c == null) continue;
            var gridDir = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            if (Math.Abs(gridDir.DotProduct(sectionRight)) > 0.7) continue;
            var proj = c.Project(point)?.XYZPoint ?? c.GetEndPoint(0);
            var d = Math.Abs((proj - point).DotProduct(sectionRight));
            if (d < bestD) { bestD = d; best = g; }
        }
        return best;
    }

    /// <summary>
    /// Mirrors NearestVerticalGrid with the view's up direction. It skips grids within about 45.6°
    /// of up and measures the gap along up only.
    /// </summary>
    private static Grid NearestHorizontalGrid(View view, List<Grid> grids, XYZ point)
    {
        Grid best = null;
        double bestD = double.MaxValue;
        var up = view.UpDirection;
        foreach (var g in grids)
        {
            var c = g.Curve;
            if (c == null) continue;
            var gridDir = (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize();
            if (Math.Abs(gridDir.DotProduct(up)) > 0.7) continue;
            var proj = c.Project(point)?.XYZPoint ?? c.GetEndPoint(0);
            var d = Math.Abs((proj - point).DotProduct(up));
            if (d < bestD) { bestD = d; best = g; }
        }
        return best;
    }

    private static XYZ GetLeaderOrigin(BoundingBoxXYZ box, XYZ center, int dirIndex, bool round)
    {
        // Anchor the leader on the bbox corner matching the leader direction.
        if (round || box == null)
            return center;
        // Index 0 gives (MaxX, MaxY), 1 gives (MinX, MaxY), 2 gives (MaxX, MinY) and 3 gives
        // (MinX, MinY), each at mid-height, matching the signs in LeaderDirs.
        var x = dirIndex == 0 || dirIndex == 2 ? box.Max.X : box.Min.X;
        var y = dirIndex == 0 || dirIndex == 1 ? box.Max.Y : box.Min.Y;
        var z = (box.Min.Z + box.Max.Z) * 0.5;
        return new XYZ(x, y, z);
    }

    /// <summary>
    /// Flattens the direction onto model XY and normalizes it. Only a direction with no XY part
    /// falls back to right + up, which is not normalized: its length is √2 for perpendicular unit
    /// axes.
    /// </summary>
    private static XYZ AlignToView(View view, XYZ dir)
    {
        var d = new XYZ(dir.X, dir.Y, 0);
        if (d.GetLength() < 1e-9) return view.RightDirection + view.UpDirection;
        return d.Normalize();
    }

    /// <summary>
    /// Uses inclusive comparisons on all three axes, so shared faces count as overlap. A null box
    /// never overlaps.
    /// </summary>
    private static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
    {
        if (a == null || b == null) return false;
        return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X
            && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y
            && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
    }
}
