/*
 * Places opening family instances in the current Revit document for opening-request instances
 * taken from a linked model. Before placing, it removes the openings that were placed earlier for
 * the same link. Run deletes the marked openings in one transaction. In a second transaction it
 * finds a target symbol for each source instance, maps the source point into host coordinates,
 * picks a nearby wall or floor and places the instance through a chain of fallback methods. Each
 * placed instance is marked with the link and source ids, and then gets floor, structural mark and
 * discipline parameters. Counts and warnings go into the returned report, and profile mapping
 * entries can be updated in place when a symbol id is repaired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalteVio.Model.Openings;

namespace RalteVio.Services.Openings;

internal sealed partial class OpeningInsertionService
{
    private readonly Document _doc;
    /// <summary>
    /// The profile may be null; its InsertionMappings feed the explicit map and also limit which
    /// targets the size fallback may pick.
    /// </summary>
    private readonly OpeningsProfile _profile;

    public OpeningInsertionService(Document doc, OpeningsProfile profile)
    {
        _doc = doc;
        _profile = profile;
    }

    /// <summary>
    /// When selectedUniqueIds is null or empty, every source in the link is processed. Otherwise it
    /// limits both the deletion of old openings and the set of source instances, matching by
    /// UniqueId.
    /// </summary>
    public OpeningInsertionReport Run(RevitLinkInstance link, OpeningCoordinateMode coordinateMode, HashSet<string> selectedUniqueIds = null)
    {
        var report = new OpeningInsertionReport { LinkName = link?.Name ?? string.Empty };

        if (link == null)
        {
            report.Warnings.Add("Не выбран связанный файл.");
            return report;
        }

        var linkDoc = link.GetLinkDocument();
        if (linkDoc == null)
        {
            report.Warnings.Add("Связанный файл не загружен.");
            return report;
        }

        var linkUniqueId = link.UniqueId;
        var discipline = OpeningDisciplineResolver.ResolveFromLinkName(link.Name);
        // In shared-coordinate mode this is the link's total transform; in the other mode it is
        // that transform realigned on the two project base points.
        var fromLink = GetLinkTransform(link, coordinateMode);

        report.LinkName = ShortLinkName(link.Name);

        // Deletion is committed in its own transaction, so old openings stay removed even if
        // placement later fails.
        using (var t = new Transaction(_doc, "ZALLAVEL — удаление отверстий Link"))
        {
            t.Start();
            IList<ElementId> removeOpenings = OpeningsStorage.FindMarked(_doc, "Opening", linkUniqueId, null);
            // With a selection, an old opening is deleted if its own UniqueId is selected or if
            // the source UniqueId stored on it is selected.
            if (selectedUniqueIds != null && selectedUniqueIds.Count > 0)
                removeOpenings = removeOpenings.Where(id =>
                {
                    var element = _doc.GetElement(id);
                    if (element == null) return false;
                    if (selectedUniqueIds.Contains(element.UniqueId)) return true;
                    var sourceUniqueId = OpeningsStorage.GetSourceUniqueId(element);
                    return !string.IsNullOrEmpty(sourceUniqueId) && selectedUniqueIds.Contains(sourceUniqueId);
                }).ToList();
            if (removeOpenings.Count > 0) _doc.Delete(removeOpenings);
            t.Commit();
        }

        // Target symbols come from the host document and are grouped by size key; the explicit map
        // is built per run because source symbols are resolved in this particular link.
        var targetBySize = BuildTargetIndex();
        var explicitMap = BuildExplicitMap(linkDoc);

        var sources = new FilteredElementCollector(linkDoc)
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(fi => fi.Symbol != null)
            .ToList();
        if (selectedUniqueIds != null && selectedUniqueIds.Count > 0)
            sources = sources.Where(fi => selectedUniqueIds.Contains(fi.UniqueId)).ToList();

        // Sources with no resolvable target are dropped here, so TotalAssignments counts only
        // sources that could be matched.
        sources = sources
            .Where(fi => ResolveTarget(fi, explicitMap, targetBySize) != null)
            .ToList();
        report.TotalAssignments = sources.Count;

        using (var t = new Transaction(_doc, "ZALLAVEL — внедрение отверстий"))
        {
            t.Start();

            foreach (var source in sources)
            {
                try
                {
                    var symbol = ResolveTarget(source, explicitMap, targetBySize);
                    if (symbol is null) { report.NoMapping++; continue; }
                    // A family symbol must be active before NewFamilyInstance can place it, so
                    // inactive symbols are activated inside the transaction.
                    if (!symbol.IsActive) symbol.Activate();

                    var sourcePoint = GetSourcePoint(source);
                    if (sourcePoint is null) { report.NoHost++; report.Warnings.Add($"Нет точки вставки у задания Id={RevitElementId.Long(source.Id)}"); continue; }

                    var point = fromLink.OfPoint(sourcePoint);
                    var bbox  = OpeningGeometryHelper.GetWorldBox(source, fromLink);
                    var hostKind = GuessHostKind(source, symbol);
                    var hosts = FindHosts(point, bbox);
                    var host  = SelectBestHost(hosts, point, hostKind);
                    // A missing host does not stop placement: PlaceOpening falls through to its
                    // non-hosted methods, and the result is counted as Unhosted.
                    if (host is null) report.NoHost++;

                    var placed = PlaceOpening(symbol, point, host);
                    if (placed == null)
                    {
                        report.Warnings.Add($"Не удалось вставить отверстие для задания Id={RevitElementId.Long(source.Id)} ({source.Symbol?.Family?.Name} : {source.Symbol?.Name}).");
                        continue;
                    }
                    OpeningsStorage.Mark(placed, "Opening", linkUniqueId, source.UniqueId, null);

                    report.Inserted++;
                    if (placed.Host != null) report.Hosted++; else report.Unhosted++;

                    // The actual host of the placed instance takes priority over the chosen
                    // candidate. If the floor code is empty for that base, it is resolved again
                    // from the placed instance itself.
                    var floorBase = placed.Host ?? host;
                    var floor = OpeningFloorCodeResolver.Resolve(_doc, point, floorBase ?? placed);
                    if (string.IsNullOrEmpty(floor))
                        floor = OpeningFloorCodeResolver.Resolve(_doc, point, placed);
                    if (SetParam(placed, "BI_этаж", floor)) report.FloorFilled++;

                    // The mark comes from the host in this document. If that is empty, the nearest
                    // wall or floor of the guessed kind is looked up in the loaded links.
                    var mark = GetHostMark(floorBase);
                    if (string.IsNullOrEmpty(mark))
                        mark = FindLinkedMark(point, hostKind);
                    if (!string.IsNullOrEmpty(mark))
                    { if (SetParam(placed, "BI_марка_конструкции", mark)) report.MarkFilled++; }
                    else
                        report.EmptyMark++;

                    // The discipline comes from the link name through OpeningDisciplineResolver
                    // and is the same for every source in the run.
                    if (!string.IsNullOrEmpty(discipline))
                    { if (SetParam(placed, "BI_отверстие_назначение", discipline)) report.DisciplineFilled++; }
                    else
                    {
                        report.EmptyDiscipline++;
                        SetParam(placed, "BI_отверстие_назначение", string.Empty);
                    }
                }
                catch (System.Exception ex)
                {
                    report.Warnings.Add($"Ошибка задания: {ex.Message}");
                }
            }

            t.Commit();
        }

        // The unhosted summary is put first in the warning list, ahead of the per-source messages.
        if (report.Unhosted > 0)
            report.Warnings.Insert(0, $"{report.Unhosted} отверстий вставлены без основы — в текущем файле рядом не найдена стена или плита");

        return report;
    }

    /// <summary>
    /// Example for the base-point mode: if the total transform carries the link's base point to
    /// (10,0,0) and the host base point is at (0,0,0), a (-10,0,0) translation is applied after the
    /// transform. Any exception, or a missing base point, falls back to the plain total transform.
    /// </summary>
    private Transform GetLinkTransform(RevitLinkInstance link, OpeningCoordinateMode mode)
    {
        var transform = link.GetTotalTransform() ?? Transform.Identity;
        if (mode == OpeningCoordinateMode.SharedCoordinates)
            return transform;

        try
        {
            var hostBasePoint = BasePoint.GetProjectBasePoint(_doc);
            var linkDoc = link.GetLinkDocument();
            var linkBasePoint = linkDoc != null ? BasePoint.GetProjectBasePoint(linkDoc) : null;
            if (hostBasePoint != null && linkBasePoint != null)
                return Transform.CreateTranslation(hostBasePoint.Position - transform.OfPoint(linkBasePoint.Position)).Multiply(transform);
        }
        catch
        {
        }

        return transform;
    }

    /// <summary>
    /// The keys are case-insensitive, and one dictionary holds three kinds of key: symbol UniqueId,
    /// "family||type" name key and size key. Every key of a mapping points to its target. A later
    /// mapping overwrites an earlier one that shares a key. Mappings whose target symbol cannot be
    /// found in the host document are skipped.
    /// </summary>
    private Dictionary<string, FamilySymbol> BuildExplicitMap(Document linkDoc)
    {
        var map = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
        if (_profile?.InsertionMappings == null) return map;

        foreach (var m in _profile.InsertionMappings)
        {
            var target = OpeningMappingResolver.ResolveSymbol(_doc,
                m.TargetSymbolUniqueId, m.TargetFamilyName, m.TargetTypeName,
                BuiltInCategory.OST_GenericModel, false, out var targetRepaired);
            if (target == null) continue;
            if (targetRepaired) m.TargetSymbolUniqueId = target.UniqueId;

            // The source symbol is looked up first in the linked document and then in the host
            // document, with a different flag on the second call.
            var src = OpeningMappingResolver.ResolveSymbol(linkDoc ?? _doc,
                m.SourceSymbolUniqueId, m.SourceFamilyName, m.SourceTypeName,
                BuiltInCategory.OST_GenericModel, false, out var srcRepaired);
            if (src == null && linkDoc != null)
                src = OpeningMappingResolver.ResolveSymbol(_doc, m.SourceSymbolUniqueId, m.SourceFamilyName, m.SourceTypeName,
                    BuiltInCategory.OST_GenericModel, true, out srcRepaired);
            if (src != null)
            {
                if (srcRepaired) m.SourceSymbolUniqueId = src.UniqueId;
                map[src.UniqueId] = target;
                if (!string.IsNullOrWhiteSpace(src.Family?.Name) && !string.IsNullOrWhiteSpace(src.Name))
                    map[NameKey(src.Family?.Name, src.Name)] = target;
                if (OpeningGeometryHelper.TryGetSizeKey(src, out var srcSz, out _))
                    map[srcSz] = target;
            }
            else if (!string.IsNullOrWhiteSpace(m.SourceFamilyName) && !string.IsNullOrWhiteSpace(m.SourceTypeName))
            {
                map[NameKey(m.SourceFamilyName, m.SourceTypeName)] = target;
                if (!string.IsNullOrWhiteSpace(m.SourceSymbolUniqueId))
                    map[m.SourceSymbolUniqueId] = target;
            }
            else if (!string.IsNullOrWhiteSpace(m.SourceSymbolUniqueId))
                map[m.SourceSymbolUniqueId] = target;
        }

        return map;
    }

    /// <summary>
    /// Only generic-model symbols that have a size key are indexed. Within one key, the order of
    /// the list follows the collector, and ResolveTarget takes the first permitted entry.
    /// </summary>
    private Dictionary<string, List<FamilySymbol>> BuildTargetIndex()
    {
        var result = new Dictionary<string, List<FamilySymbol>>(StringComparer.OrdinalIgnoreCase);
        var symbols = new FilteredElementCollector(_doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .Cast<FamilySymbol>();

        foreach (var symbol in symbols)
        {
            if (!OpeningGeometryHelper.TryGetSizeKey(symbol, out var key, out _))
                continue;
            if (!result.TryGetValue(key, out var list))
            {
                list = new List<FamilySymbol>();
                result[key] = list;
            }
            list.Add(symbol);
        }

        return result;
    }

    /// <summary>
    /// The explicit map is tried in this order: exact symbol UniqueId, then family/type name key,
    /// then size key. Only after that does the size index act as a fallback.
    /// </summary>
    private FamilySymbol ResolveTarget(FamilyInstance source, Dictionary<string, FamilySymbol> explicitMap, Dictionary<string, List<FamilySymbol>> targetBySize)
    {
        var sourceSymbol = source.Symbol;
        if (sourceSymbol == null)
            return null;

        if (explicitMap.TryGetValue(sourceSymbol.UniqueId, out var exact))
            return exact;

        var nameKey = NameKey(sourceSymbol.Family?.Name, sourceSymbol.Name);
        if (explicitMap.TryGetValue(nameKey, out var byName))
            return byName;

        if (OpeningGeometryHelper.TryGetSizeKey(sourceSymbol, out var byIntent, out _) && explicitMap.TryGetValue(byIntent, out var byIntentTarget))
            return byIntentTarget;

        // When the profile has mappings, the size fallback is limited in two ways. The source must
        // be named by some mapping, by id or by name. The chosen target's UniqueId must also be
        // one of the mapping targets. Otherwise the source gets no target.
        HashSet<string> allowed = null;
        if (_profile?.InsertionMappings != null && _profile.InsertionMappings.Count > 0)
        {
            allowed = new HashSet<string>(_profile.InsertionMappings.Where(m => !string.IsNullOrWhiteSpace(m.TargetSymbolUniqueId)).Select(m => m.TargetSymbolUniqueId), StringComparer.OrdinalIgnoreCase);

            if (!_profile.InsertionMappings.Any(m =>
                    string.Equals(m.SourceSymbolUniqueId, sourceSymbol.UniqueId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(NameKey(m.SourceFamilyName, m.SourceTypeName), nameKey, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
        }

        // Without profile mappings, allowed stays null and the first host symbol with the same
        // size key is accepted.
        if (byIntent != null && targetBySize.TryGetValue(byIntent, out var candidates))
            return candidates.FirstOrDefault(c => allowed == null || allowed.Contains(c.UniqueId));

        return null;
    }

    /// <summary>
    /// Example: "Model.rvt : 2 : Site" gives "Model.rvt". A bare ':' is used only when " : " is
    /// absent, and a colon at position 0 leaves the whole name, trimmed.
    /// </summary>
    private static string ShortLinkName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var ix = name.IndexOf(" : ", System.StringComparison.Ordinal);
        if (ix < 0) ix = name.IndexOf(':');
        return (ix > 0 ? name.Substring(0, ix) : name).Trim();
    }

    /// <summary>
    /// The source's own host in the link decides first: a floor or ceiling gives Floor and a wall
    /// gives Wall. Otherwise keywords are searched in the lowercased family and type names of both
    /// the source and the target, and the default is Wall.
    /// </summary>
    private static HostKind GuessHostKind(FamilyInstance source, FamilySymbol target)
    {
        if (source?.Host is Floor || source?.Host is Ceiling)
            return HostKind.Floor;
        if (source?.Host is Wall)
            return HostKind.Wall;
        var name = $"{source?.Symbol?.Family?.Name} {source?.Symbol?.Name} {target?.Family?.Name} {target?.Name}".ToLowerInvariant();
        if (name.IndexOf("перекр", System.StringComparison.Ordinal) >= 0 ||
            name.IndexOf("плит", System.StringComparison.Ordinal) >= 0 ||
            name.IndexOf("floor", System.StringComparison.Ordinal) >= 0 ||
            name.IndexOf("slab", System.StringComparison.Ordinal) >= 0)
            return HostKind.Floor;
        return HostKind.Wall;
    }

    /// <summary>
    /// Example: NameKey(" Box ", "A") gives "Box||A"; null parts become empty, so two nulls give
    /// "||".
    /// </summary>
    private static string NameKey(string familyName, string typeName)
    {
        return (familyName ?? string.Empty).Trim() + "||" + (typeName ?? string.Empty).Trim();
    }

    private enum HostKind { Wall, Floor }

    /// <summary>
    /// The point is taken from the location point first, then from the instance transform origin
    /// (exceptions ignored), and last from OpeningGeometryHelper.
    /// </summary>
    private static XYZ GetSourcePoint(FamilyInstance source)
    {
        if (source == null)
            return null;

        if (source.Location is LocationPoint lp && lp.Point != null)
            return lp.Point;

        try
        {
            var tr = source.GetTransform();
            if (tr != null)
                return tr.Origin;
        }
        catch
        {
        }

        return OpeningGeometryHelper.GetInstancePoint(source);
    }

    /// <summary>
    /// Walls are scored by DistanceToWall. Floors are scored only when the point lies within their
    /// bounding box widened by maxDist in X and Y, and their score is the vertical distance to the
    /// box's mid-height. At most two elements, of either kind, are returned, nearest first.
    /// </summary>
    private List<Element> FindNearestHosts(XYZ point, double maxDist)
    {
        var scored = new List<(Element e, double d)>();

        foreach (Wall w in new FilteredElementCollector(_doc).OfClass(typeof(Wall)))
        {
            var d = DistanceToWall(w, point);
            if (d <= maxDist) scored.Add((w, d));
        }

        foreach (Floor f in new FilteredElementCollector(_doc).OfClass(typeof(Floor)))
        {
            var bb = f.get_BoundingBox(null);
            if (bb == null) continue;
            if (point.X < bb.Min.X - maxDist || point.X > bb.Max.X + maxDist) continue;
            if (point.Y < bb.Min.Y - maxDist || point.Y > bb.Max.Y + maxDist) continue;
            var d = System.Math.Abs((bb.Min.Z + bb.Max.Z) * 0.5 - point.Z);
            if (d <= maxDist) scored.Add((f, d));
        }

        return scored.OrderBy(s => s.d).Select(s => s.e).Take(2).ToList();
    }

    /// <summary>
    /// A point more than 1.0 internal unit (a foot) above or below the wall's bounding box counts
    /// as infinitely far. Otherwise the distance is measured in plan to the location curve, using
    /// the first endpoint when projection yields nothing.
    /// </summary>
    private static double DistanceToWall(Wall wall, XYZ point)
    {
        var bb = wall.get_BoundingBox(null);
        if (bb != null)
        {
            if (point.Z < bb.Min.Z - 1.0 || point.Z > bb.Max.Z + 1.0)
                return double.MaxValue;
        }

        if (wall.Location is LocationCurve lc && lc.Curve != null)
        {
            var pz    = new XYZ(point.X, point.Y, lc.Curve.GetEndPoint(0).Z);
            var proj  = lc.Curve.Project(pz);
            var onCurve = proj?.XYZPoint ?? lc.Curve.GetEndPoint(0);
            return new XYZ(point.X - onCurve.X, point.Y - onCurve.Y, 0).GetLength();
        }

        // Walls without a location curve fall back to the plan distance from the point to the
        // centre of the bounding box.
        if (bb == null) return double.MaxValue;

        var c = (bb.Min + bb.Max) * 0.5;
        return new XYZ(point.X - c.X, point.Y - c.Y, 0).GetLength();
    }

    /// <summary>
    /// Hosts of the requested kind are preferred. If none are present, any non-null candidate may
    /// be chosen, and the nearest by DistanceToHost wins.
    /// </summary>
    private Element SelectBestHost(List<Element> hosts, XYZ point, HostKind kind)
    {
        if (hosts == null || hosts.Count == 0 || point == null)
            return null;

        var primary = kind == HostKind.Floor
            ? hosts.Where(h => h is Floor).ToList()
            : hosts.Where(h => h is Wall).ToList();
        if (primary.Count == 0)
            primary = hosts.Where(h => h != null).ToList();

        return primary
            .Select(h => (h, d: DistanceToHost(h, point)))
            .OrderBy(x => x.d)
            .Select(x => x.h)
            .FirstOrDefault();
    }

    /// <summary>
    /// For non-wall hosts, the X and Y gaps are zero while the point lies inside the box. The Z
    /// offset from mid-height counts at half weight: a point inside the box in plan and 2 units
    /// above mid-height scores sqrt(4 × 0.25) = 1.
    /// </summary>
    private static double DistanceToHost(Element host, XYZ point)
    {
        if (host is Wall wall)
            return DistanceToWall(wall, point);

        var bb = host.get_BoundingBox(null);
        if (bb == null)
            return double.MaxValue;

        double dx = 0;
        if (point.X < bb.Min.X) dx = bb.Min.X - point.X;
        else if (point.X > bb.Max.X) dx = point.X - bb.Max.X;

        double dy = 0;
        if (point.Y < bb.Min.Y) dy = bb.Min.Y - point.Y;
        else if (point.Y > bb.Max.Y) dy = point.Y - bb.Max.Y;

        var mid = (bb.Min.Z + bb.Max.Z) * 0.5;
        var dz = System.Math.Abs(point.Z - mid);
        return System.Math.Sqrt(dx * dx + dy * dy + dz * dz * 0.25);
    }

    /// <summary>
    /// Placement is tried in this order: wall-hosted, face-based, sketch plane, level, then free
    /// placement. The first non-null result wins. Results without a host are moved back onto the
    /// exact point, because the fallback methods can place them elsewhere.
    /// </summary>
    private FamilyInstance PlaceOpening(FamilySymbol symbol, XYZ point, Element host)
    {
        var placed = TryPlaceOnWall(symbol, point, host as Wall);
        if (placed == null)
            placed = TryPlaceOnFace(symbol, point, host);
        if (placed == null)
            placed = TryPlaceOnSketchPlane(symbol, point, host);
        if (placed == null)
            placed = TryPlaceOnLevel(symbol, point, host);
        if (placed == null)
            placed = TryCreate(() => _doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural));

        if (placed != null && placed.Host == null)
            TryMoveToPoint(placed, point);

        return placed;
    }

    private FamilyInstance TryPlaceOnWall(FamilySymbol symbol, XYZ point, Wall wall)
    {
        if (wall == null)
            return null;

        var snapped = SnapToWall(wall, point);
        return TryCreate(() => _doc.Create.NewFamilyInstance(snapped, symbol, wall, StructuralType.NonStructural));
    }

    /// <summary>
    /// The point is projected onto the wall's location curve at the curve's own elevation, and the
    /// original Z is kept, so the opening lands on the wall line at the requested height.
    /// </summary>
    private static XYZ SnapToWall(Wall wall, XYZ point)
    {
        if (wall?.Location is LocationCurve lc && lc.Curve != null)
        {
            var pz = new XYZ(point.X, point.Y, lc.Curve.GetEndPoint(0).Z);
            var proj = lc.Curve.Project(pz);
            if (proj?.XYZPoint != null)
                return new XYZ(proj.XYZPoint.X, proj.XYZPoint.Y, point.Z);
        }

        return point;
    }

    /// <summary>
    /// Walls offer their exterior and interior side faces, and other host objects their top and
    /// bottom faces. Any API exception while collecting them ends face placement.
    /// </summary>
    private FamilyInstance TryPlaceOnFace(FamilySymbol symbol, XYZ point, Element host)
    {
        if (host is not HostObject hostObj)
            return null;

        var refs = new List<Reference>();
        try
        {
            if (host is Wall)
            {
                AppendFaces(refs, HostObjectUtils.GetSideFaces(hostObj, ShellLayerType.Exterior));
                AppendFaces(refs, HostObjectUtils.GetSideFaces(hostObj, ShellLayerType.Interior));
            }
            else
            {
                AppendFaces(refs, HostObjectUtils.GetTopFaces(hostObj));
                AppendFaces(refs, HostObjectUtils.GetBottomFaces(hostObj));
            }
        }
        catch
        {
            return null;
        }

        var candidates = new List<(Reference r, XYZ p, XYZ u, double dist)>();
        foreach (var reference in refs)
        {
            if (host.GetGeometryObjectFromReference(reference) is not Face face)
                continue;

            // If projection fails, the original point is used and the distance is set to MaxValue,
            // so that face is tried last.
            var proj = face.Project(point);
            var pointOnFace = proj?.XYZPoint ?? point;
            var dist = proj != null ? System.Math.Abs(proj.Distance) : double.MaxValue;
            var uv = proj?.UVPoint ?? new UV(0.5, 0.5);
            var normal = face.ComputeNormal(uv);
            // The placement direction is Z crossed with the face normal. For a horizontal face
            // that product is zero, so X crossed with the normal is used; faces where both are
            // degenerate are skipped.
            var heightDir = XYZ.BasisZ.CrossProduct(normal);
            if (heightDir.GetLength() < 1e-6)
                heightDir = XYZ.BasisX.CrossProduct(normal);
            if (heightDir.GetLength() < 1e-6)
                continue;

            candidates.Add((reference, pointOnFace, heightDir.Normalize(), dist));
        }

        // Faces are tried nearest first, and the first successful creation is returned.
        foreach (var candidate in candidates.OrderBy(c => c.dist))
        {
            var placed = TryCreate(() => _doc.Create.NewFamilyInstance(candidate.r, candidate.p, candidate.u, symbol));
            if (placed != null)
                return placed;
        }

        return null;
    }

    private static void AppendFaces(List<Reference> target, IList<Reference> faces)
    {
        if (faces == null)
            return;
        target.AddRange(faces);
    }

    /// <summary>
    /// The plane normal is horizontal and perpendicular to the wall's location line. For walls
    /// without such a line, or for any other host, the plane is horizontal through the point.
    /// </summary>
    private FamilyInstance TryPlaceOnSketchPlane(FamilySymbol symbol, XYZ point, Element host)
    {
        var normal = XYZ.BasisZ;
        if (host is Wall wall && wall.Location is LocationCurve lc && lc.Curve != null)
        {
            var dir = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
            var perp = XYZ.BasisZ.CrossProduct(dir);
            if (perp.GetLength() > 1e-6)
                normal = perp.Normalize();
        }

        SketchPlane sketch = null;
        try
        {
            var plane = Plane.CreateByNormalAndOrigin(normal, point);
            sketch = SketchPlane.Create(_doc, plane);
            var placed = TryCreate(() => _doc.Create.NewFamilyInstance(point, symbol, sketch, StructuralType.NonStructural));
            if (placed != null)
                return placed;

            // When placement fails, the sketch plane made for this attempt is deleted again, so no
            // stray sketch planes are left in the document.
            if (sketch != null)
                _doc.Delete(sketch.Id);
            return null;
        }
        catch
        {
            if (sketch != null)
            {
                try { _doc.Delete(sketch.Id); } catch { }
            }
            return null;
        }
    }

    private FamilyInstance TryPlaceOnLevel(FamilySymbol symbol, XYZ point, Element host)
    {
        // The level is chosen by OpeningFloorCodeResolver from the point and the host; without a
        // level this step yields null.
        var level = OpeningFloorCodeResolver.FindLevel(_doc, point, host);
        if (level == null)
            return null;

        return TryCreate(() => _doc.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural));
    }

    /// <summary>
    /// Every exception is turned into null, so PlaceOpening can move on to its next placement
    /// method.
    /// </summary>
    private static FamilyInstance TryCreate(System.Func<FamilyInstance> create)
    {
        try { return create(); }
        catch { return null; }
    }

    /// <summary>
    /// The instance is moved only when it sits more than 1e-6 units away from the target; any
    /// failure leaves it where it is.
    /// </summary>
    private void TryMoveToPoint(FamilyInstance placed, XYZ point)
    {
        try
        {
            if (placed.Location is LocationPoint lp && point != null)
            {
                var delta = point - lp.Point;
                if (delta.GetLength() > 1e-6)
                    ElementTransformUtils.MoveElement(_doc, placed.Id, delta);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The value is looked for in this order: the built-in model mark, then a fixed list of named
    /// parameters, then any parameter whose name contains "марка" (case-insensitive) or equals
    /// "Mark". The first non-blank value is returned, trimmed.
    /// </summary>
    private static string GetHostMark(Element host)
    {
        if (host == null)
            return string.Empty;

        var value = ParameterText(host.get_Parameter(BuiltInParameter.ALL_MODEL_MARK));
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();

        foreach (var name in new[] { "Марка", "ADSK_Марка", "BI_марка", "Марка конструкции", "Mark" })
        {
            value = ParameterText(host.LookupParameter(name));
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        foreach (Parameter p in host.Parameters)
        {
            var defName = p.Definition?.Name ?? string.Empty;
            if (defName.IndexOf("марка", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(defName, "Mark", System.StringComparison.OrdinalIgnoreCase))
            {
                value = ParameterText(p);
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Integers are written with invariant digits. Values that are neither strings nor integers use
    /// the display string from AsValueString.
    /// </summary>
    private static string ParameterText(Parameter p)
    {
        if (p == null || !p.HasValue) return string.Empty;
        if (p.StorageType == StorageType.String) return p.AsString() ?? string.Empty;
        if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
        return p.AsValueString() ?? string.Empty;
    }

    /// <summary>
    /// The link loop stops at the first non-empty mark, so links that come earlier in the collector
    /// take priority.
    /// </summary>
    private string FindLinkedMark(XYZ hostPoint, HostKind kind)
    {
        if (hostPoint == null)
            return string.Empty;

        foreach (var link in new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linkDoc = link.GetLinkDocument();
            if (linkDoc == null) continue;
            var fromLink = link.GetTotalTransform()?.Inverse;
            if (fromLink == null) continue;

            // The host point is carried into link coordinates by the inverse of the link's total
            // transform. It is then probed with a cube extending 400 mm each way, converted to
            // internal units.
            var local = fromLink.OfPoint(hostPoint);
            var r = UnitUtils.ConvertToInternalUnits(400, UnitTypeId.Millimeters);
            var probe = new BoundingBoxIntersectsFilter(new Outline(local - new XYZ(r, r, r), local + new XYZ(r, r, r)));
            var hosts = kind == HostKind.Floor
                ? new FilteredElementCollector(linkDoc).OfClass(typeof(Floor)).WherePasses(probe).ToElements()
                : new FilteredElementCollector(linkDoc).OfClass(typeof(Wall)).WherePasses(probe).ToElements();

            Element best = null;
            double bestDist = double.MaxValue;
            // When no element falls within the probe, best stays null and GetHostMark returns an
            // empty string, so the next link is tried.
            foreach (var h in hosts)
            {
                var dist = DistanceToHost(h, local);
                if (dist < bestDist) { bestDist = dist; best = h; }
            }

            var mark = GetHostMark(best);
            if (!string.IsNullOrWhiteSpace(mark))
                return mark;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns false when the parameter is missing or read-only, when the value is empty or cannot
    /// be parsed, or when setting it throws. Numbers are parsed with the invariant culture: "12"
    /// sets 12 on an integer parameter, while "1,5" does not parse for a double parameter.
    /// </summary>
    private static bool SetParam(Element element, string name, string value)
    {
        try
        {
            var p = FindParameter(element, name);
            if (p == null || p.IsReadOnly) return false;
            if (string.IsNullOrEmpty(value)) return false;
            switch (p.StorageType)
            {
                case StorageType.String: p.Set(value); return true;
                case StorageType.Integer:
                    if (!int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var i)) return false;
                    p.Set(i); return true;
                case StorageType.Double:
                    if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return false;
                    p.Set(d); return true;
                default: return false;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// LookupParameter is tried first for an exact name. After that, every parameter is scanned for
    /// a case-insensitive name match, and the first match is returned.
    /// </summary>
    private static Parameter FindParameter(Element element, string name)
    {
        if (element == null || string.IsNullOrWhiteSpace(name))
            return null;

        var p = element.LookupParameter(name);
        if (p != null)
            return p;

        foreach (Parameter candidate in element.Parameters)
        {
            if (string.Equals(candidate.Definition?.Name, name, System.StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        return null;
    }
}
