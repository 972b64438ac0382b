/*
 * Finds elements in a view that repeat another element of the same kind at the same place, and
 * returns one row for each extra copy. Elements the view collector returns, plus rebar that the
 * view shows but the collector missed, are filtered down to model candidates. Each candidate gets
 * a cheap text key from its category, type and placement. Only groups of two or more with the same
 * key get a costlier geometry key, which is often a SHA-256 hash of sorted tokens. In each group
 * that shares both keys, the element with the lowest id is taken as the original. Every coordinate
 * and length is snapped to a grid of CoordinateTolerance before it becomes text, so near-equal
 * values match exactly.
 */
using System.Security.Cryptography;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using RalteVio.Model;

namespace RalteVio.Services;

public sealed class DuplicateElementService
{
    /// <summary>
    /// Grid step, in Revit internal units, to which NumberToken and ComparePoints round every
    /// coordinate, length, angle and volume; values that snap to the same multiple count as equal.
    /// </summary>
    private const double CoordinateTolerance = 0.00032808398950131233;
    /// <summary>
    /// Stored as a long so it can be compared directly with ids from RevitElementId.Long.
    /// </summary>
    private const long CamerasCategoryId = (long)BuiltInCategory.OST_Cameras;

    /// <summary>
    /// Two-stage grouping: the fast key prunes and the geometry key confirms. Example: four
    /// elements share a fast key and three of them also share a geometry key; this gives two rows,
    /// both pointing to the lowest id of those three. Rows are sorted by category, then by family
    /// and type (culture-aware, case-insensitive), then by duplicate id.
    /// </summary>
    public List<DuplicateElementRow> Find(Document document, View view)
    {
        // Elements whose fast key cannot be built (no usable location, curve or box) drop out here
        // and are never reported.
        List<Candidate> candidates = CollectCandidateElements(document, view)
            .Where(IsCandidate)
            .Select(element => new Candidate(element, BuildFastKey(element)))
            .Where(candidate => candidate.FastKey is not null)
            .ToList();

        List<DuplicateElementRow> rows = [];
        var fastGroups = candidates.GroupBy(candidate => candidate.FastKey, StringComparer.Ordinal);
        // Single-member groups are skipped, so BuildGeometryKey runs only for elements that
        // already share a fast key.
        foreach (IGrouping<string, Candidate> fastGroup in fastGroups.Where(group => group.Count() > 1))
        {
            var geometryGroups = fastGroup
                .Select(candidate =>
                {
                    // The geometry key is stored on the candidate, because the null filter and the
                    // GroupBy below read it.
                    candidate.GeometryKey = BuildGeometryKey(candidate.Element);
                    return candidate;
                })
                .Where(candidate => candidate.GeometryKey is not null)
                .GroupBy(candidate => candidate.GeometryKey!, StringComparer.Ordinal);
            foreach (IGrouping<string, Candidate> geometryGroup in geometryGroups.Where(group => group.Count() > 1))
            {
                // Sorting by numeric id makes the choice of original stable: the lowest id in the
                // group.
                List<Element> duplicateElements = geometryGroup
                    .Select(candidate => candidate.Element)
                    .OrderBy(element => RevitElementId.Long(element.Id))
                    .ToList();
                Element original = duplicateElements[0];
                // A group of n elements yields n − 1 rows, all sharing the same original.
                foreach (Element duplicate in duplicateElements.Skip(1))
                {
                    rows.Add(new DuplicateElementRow
                    {
                        OriginalId = original.Id,
                        DuplicateId = duplicate.Id,
                        Category = duplicate.Category?.Name ?? "Без категории",
                        FamilyAndType = DescribeType(document, duplicate)
                    });
                }
            }
        }

        return rows
            .OrderBy(row => row.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.FamilyAndType, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.DuplicateIdValue)
            .ToList();
    }

    /// <summary>
    /// Elements are keyed by numeric id, so an element found by both collectors appears once.
    /// </summary>
    private static IEnumerable<Element> CollectCandidateElements(Document document, View view)
    {
        var byId = new Dictionary<long, Element>();
        foreach (Element element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType().ToElements())
            byId[RevitElementId.Long(element.Id)] = element;

        // Rebar is collected from the whole document and kept only when
        // RebarGeometryHelper.IsVisibleInView accepts it for this view, which adds bars the view
        // collector did not return.
        foreach (Rebar rebar in new FilteredElementCollector(document).OfClass(typeof(Rebar)).Cast<Rebar>())
        {
            long id = RevitElementId.Long(rebar.Id);
            if (byId.ContainsKey(id))
                continue;
            if (!RebarGeometryHelper.IsVisibleInView(rebar, view))
                continue;
            byId[id] = rebar;
        }

        return byId.Values;
    }

    /// <summary>
    /// Walls, floors, ceilings, roofs and rebar pass without the bounding-box test; any other
    /// element needs a model bounding box (get_BoundingBox with a null view).
    /// </summary>
    private static bool IsCandidate(Element element)
    {
        if (element?.Category is null
            || element is View or ElementType or SketchPlane)
            return false;
        if (IsExcludedFromDuplicateSearch(element))
            return false;
        // Nested family members are skipped, so only instances without a super component take
        // part.
        if (IsNestedFamilyInstance(element))
            return false;

        if (element is Wall or Floor or Ceiling or RoofBase or Rebar)
            return true;

        return element.get_BoundingBox(null) is not null;
    }

    /// <summary>
    /// Type checks come first; the category checks then catch elements whose .NET class alone does
    /// not reveal their kind.
    /// </summary>
    private static bool IsExcludedFromDuplicateSearch(Element element)
    {
        if (element is SpatialElement or Autodesk.Revit.DB.Mechanical.Zone)
            return true;
        if (element is IndependentTag or Dimension or TextNote or AnnotationSymbol)
            return true;
        if (element is ImportInstance or PointCloudInstance or ImageInstance)
            return true;

        Category? category = element.Category;
        if (category is null)
            return false;

        if (IsCameraCategory(category))
            return true;
        if (MatchesCategoryType(category, CategoryType.Annotation))
            return true;
        if (MatchesCategoryType(category, CategoryType.Internal))
            return true;
        if (IsImportedCategory(category))
            return true;
        if (IsSpatialOrZoneCategory(category))
            return true;

        return false;
    }

    /// <summary>
    /// Reading CategoryType can throw for some categories; any exception counts as a mismatch, so
    /// the element is not excluded on that ground.
    /// </summary>
    private static bool MatchesCategoryType(Category category, CategoryType categoryType)
    {
        try
        {
            return category.CategoryType == categoryType;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks up at most eight levels of parent categories, so a subcategory is excluded when it or
    /// any of those ancestors has one of the listed ids.
    /// </summary>
    private static bool IsImportedCategory(Category category)
    {
        Category? cursor = category;
        for (int depth = 0; cursor is not null && depth++ < 8; cursor = cursor.Parent)
        {
            long id = RevitElementId.Long(cursor.Id);
            if (id == -2000196L
                || id == -2010001L
                || id == -2000560L)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsSpatialOrZoneCategory(Category category)
    {
        long id = RevitElementId.Long(category.Id);
        return id == (long)BuiltInCategory.OST_Rooms
            || id == (long)BuiltInCategory.OST_MEPSpaces
            || id == (long)BuiltInCategory.OST_Areas
            || id == (long)BuiltInCategory.OST_HVAC_Zones;
    }

    /// <summary>
    /// Matches the built-in camera category by id first, then by its English or Russian name,
    /// ignoring case.
    /// </summary>
    private static bool IsCameraCategory(Category category)
    {
        if (category is null)
            return false;

        if (RevitElementId.Long(category.Id) == CamerasCategoryId)
            return true;

        string name = category.Name ?? string.Empty;
        return name.Equals("Cameras", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Камеры", StringComparison.OrdinalIgnoreCase)
               || name.Equals("Камера", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNestedFamilyInstance(Element element) =>
        element is FamilyInstance familyInstance && familyInstance.SuperComponent is not null;

    /// <summary>
    /// Coarse key from the category id, the type id and one placement token; elements with
    /// different keys are never compared by geometry. Branch order matters: rebar and walls come
    /// first, then any curve-based element, then point-based elements, and last the bounding box.
    /// Returns null when the chosen branch has no usable data, and the element is then dropped.
    /// </summary>
    private static string? BuildFastKey(Element element)
    {
        string typeToken = "T:" + RevitElementId.Long(element.GetTypeId());
        string categoryToken = "C:" + RevitElementId.Long(element.Category?.Id);

        if (element is Rebar rebar)
        {
            // The rebar key also carries the host id and a sorted list of the centroids of its bar
            // positions.
            string? rebarToken = BuildRebarCoarseToken(rebar);
            if (rebarToken is null)
                return null;
            ElementId hostId = rebar.GetHostId();
            return string.Join('|',
                "Rebar",
                categoryToken,
                typeToken,
                "H:" + RevitElementId.Long(hostId),
                rebarToken);
        }

        if (element is Wall wall)
        {
            string? locationToken = CurveLocationToken(wall.Location as LocationCurve);
            if (locationToken is null)
                return null;
            // Height comes from the user height parameter; a missing value reads as 0.
            double height = GetDouble(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            return string.Join('|', "Wall", categoryToken, typeToken, locationToken, "H:" + NumberToken(height));
        }

        var curveLocation = element.Location as LocationCurve;
        if (curveLocation is not null)
        {
            string? locationToken = CurveLocationToken(curveLocation);
            if (locationToken is null)
                return null;
            return string.Join('|', element.GetType().Name, categoryToken, typeToken, locationToken);
        }

        // Point-based elements add their rotation about the point; a rotation read that throws
        // becomes NA, so such elements can still group together.
        if (element.Location is LocationPoint pointLocation && pointLocation.Point is not null)
        {
            return string.Join('|',
                element.GetType().Name,
                categoryToken,
                typeToken,
                "P:" + PointToken(pointLocation.Point),
                "R:" + RotationToken(pointLocation));
        }

        BoundingBoxXYZ? box = element.get_BoundingBox(null);
        if (box is null)
            return null;

        return string.Join('|',
            element.GetType().Name,
            categoryToken,
            typeToken,
            "BB:" + PointToken(box.Min) + ">" + PointToken(box.Max));
    }

    /// <summary>
    /// Fine comparison, run only inside a fast-key group. Rebar hashes its per-position curve
    /// tokens. Walls use plain text made of location, height and type width. All other elements
    /// hash a fingerprint of their geometry, falling back to the bounding box when the fingerprint
    /// is empty.
    /// </summary>
    private static string? BuildGeometryKey(Element element)
    {
        if (element is Rebar rebar)
        {
            List<string> rebarTokens = BuildRebarGeometryTokens(rebar);
            if (rebarTokens.Count == 0)
                return null;
            return HashSortedTokens(rebarTokens);
        }

        if (element is Wall wall)
        {
            string? locationToken = CurveLocationToken(wall.Location as LocationCurve);
            if (locationToken is null)
                return null;
            return string.Join('|',
                "WallGeo",
                RevitElementId.Long(wall.GetTypeId()),
                locationToken,
                "H:" + NumberToken(GetDouble(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM)),
                "W:" + NumberToken(wall.WallType?.Width ?? 0));
        }

        // Fine detail and non-visible objects are requested so that elements that differ only in
        // hidden or detailed geometry are still told apart.
        var options = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = true,
            DetailLevel = ViewDetailLevel.Fine
        };

        GeometryElement? geometry;
        try
        {
            // get_Geometry can throw for some elements; such elements get no key and drop out of
            // their group.
            geometry = element.get_Geometry(options);
        }
        catch
        {
            return null;
        }

        if (geometry is null)
            return null;

        var tokens = new List<string>();
        CollectGeometryFingerprint(geometry, tokens);
        // An empty fingerprint, for example geometry holding only zero-volume solids, falls back
        // to the bounding-box corners.
        if (tokens.Count == 0)
        {
            BoundingBoxXYZ? box = element.get_BoundingBox(null);
            if (box is null)
                return null;
            tokens.Add("BB:" + PointToken(box.Min) + ">" + PointToken(box.Max));
        }

        return HashSortedTokens(tokens);
    }

    /// <summary>
    /// Each token has the form B&lt;index&gt;:&lt;centroid&gt;; sorting makes the result
    /// independent of the order in which positions are enumerated.
    /// </summary>
    private static string? BuildRebarCoarseToken(Rebar rebar)
    {
        var positions = new List<string>();
        foreach (RebarGeometryHelper.BarPositionGeometry position in RebarGeometryHelper.EnumerateBarPositions(rebar))
        {
            XYZ? center = ComputeCurvesCentroid(position.Curves);
            if (center is not null)
                positions.Add("B" + position.PositionIndex + ":" + PointToken(center));
        }

        if (positions.Count == 0)
            return null;

        positions.Sort(StringComparer.Ordinal);
        return string.Join(';', positions);
    }

    /// <summary>
    /// One token per bar position: P&lt;index&gt;: followed by its curves, each as ordered
    /// endpoints plus length, sorted. Curves that are null or throw are skipped, and positions left
    /// with no curves add nothing.
    /// </summary>
    private static List<string> BuildRebarGeometryTokens(Rebar rebar)
    {
        var tokens = new List<string>();
        foreach (RebarGeometryHelper.BarPositionGeometry position in RebarGeometryHelper.EnumerateBarPositions(rebar))
        {
            var curveTokens = new List<string>();
            foreach (Curve? curve in position.Curves)
            {
                if (curve is null)
                    continue;
                try
                {
                    curveTokens.Add(OrderedSegmentToken(curve.GetEndPoint(0), curve.GetEndPoint(1))
                                    + "|L:" + NumberToken(curve.Length));
                }
                catch
                {
                    continue;
                }
            }

            if (curveTokens.Count == 0)
                continue;
            curveTokens.Sort(StringComparer.Ordinal);
            tokens.Add("P" + position.PositionIndex + ":" + string.Join(',', curveTokens));
        }

        return tokens;
    }

    /// <summary>
    /// Mean of the curve endpoints, not a length-weighted centroid: each usable curve adds its two
    /// endpoints. Example: a single curve from (0,0,0) to (2,0,0) gives (1,0,0). Returns null when
    /// no curve contributed.
    /// </summary>
    private static XYZ? ComputeCurvesCentroid(IList<Curve> curves)
    {
        double sumX = 0;
        double sumY = 0;
        double sumZ = 0;
        int samples = 0;

        foreach (Curve? curve in curves)
        {
            if (curve is null)
                continue;
            try
            {
                XYZ p0 = curve.GetEndPoint(0);
                XYZ p1 = curve.GetEndPoint(1);
                sumX += p0.X + p1.X;
                sumY += p0.Y + p1.Y;
                sumZ += p0.Z + p1.Z;
                samples += 2;
            }
            catch
            {
            }
        }

        return samples == 0 ? null : new XYZ(sumX / samples, sumY / samples, sumZ / samples);
    }

    /// <summary>
    /// Sorts the list in place, so the caller's list is reordered. Ordinal sorting before joining
    /// makes the hash independent of collection order; the result is the Base64 text of the SHA-256
    /// digest.
    /// </summary>
    private static string HashSortedTokens(List<string> tokens)
    {
        tokens.Sort(StringComparer.Ordinal);
        using var sha = SHA256.Create();
        string combined = string.Join(';', tokens);
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Recursive. A geometry instance adds its transform origin and three basis vectors, then the
    /// tokens of its symbol geometry, which are in the symbol's own coordinates. Solids with faces
    /// and volume above 1e-9 add volume, area, face and edge counts, and the centroid when it can
    /// be computed. Curves add their ordered endpoints and points add their coordinate; any other
    /// object adds nothing.
    /// </summary>
    private static void CollectGeometryFingerprint(GeometryElement geometry, List<string> tokens)
    {
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is GeometryInstance instance)
            {
                Transform transform = instance.Transform;
                tokens.Add("IX:" + PointToken(transform.Origin));
                tokens.Add("IB:" + PointToken(transform.BasisX));
                tokens.Add("IY:" + PointToken(transform.BasisY));
                tokens.Add("IZ:" + PointToken(transform.BasisZ));
                GeometryElement symbolGeometry = instance.GetSymbolGeometry();
                if (symbolGeometry is not null)
                    CollectGeometryFingerprint(symbolGeometry, tokens);
                continue;
            }

            if (geometryObject is Solid solid && solid.Faces.Size > 0 && solid.Volume > 1e-9)
            {
                tokens.Add("SV:" + NumberToken(solid.Volume));
                tokens.Add("SA:" + NumberToken(solid.SurfaceArea));
                tokens.Add("SF:" + solid.Faces.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                tokens.Add("SE:" + solid.Edges.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                try
                {
                    tokens.Add("SC:" + PointToken(solid.ComputeCentroid()));
                }
                catch
                {
                }

                continue;
            }

            if (geometryObject is Curve curve)
            {
                XYZ p0 = curve.GetEndPoint(0);
                XYZ p1 = curve.GetEndPoint(1);
                tokens.Add("C:" + OrderedSegmentToken(p0, p1));
                continue;
            }

            if (geometryObject is Autodesk.Revit.DB.Point point)
                tokens.Add("P:" + PointToken(point.Coord));
        }
    }

    private static string? CurveLocationToken(LocationCurve? location)
    {
        Curve? curve = location?.Curve;
        if (curve is null)
            return null;
        try
        {
            XYZ p0 = curve.GetEndPoint(0);
            XYZ p1 = curve.GetEndPoint(1);
            return OrderedSegmentToken(p0, p1) + "|L:" + NumberToken(curve.Length);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Orders the endpoints so that a curve and its reverse give the same token. Example: for
    /// (1,0,0) and (0,0,0), X is compared first, so the token starts with the point at X 0.
    /// </summary>
    private static string OrderedSegmentToken(XYZ a, XYZ b)
    {
        int compare = ComparePoints(a, b);
        XYZ first = compare <= 0 ? a : b;
        XYZ second = compare <= 0 ? b : a;
        return PointToken(first) + ">" + PointToken(second);
    }

    /// <summary>
    /// Compares snapped coordinates by X, then Y, then Z; points that round to the same grid
    /// multiples compare as equal.
    /// </summary>
    private static int ComparePoints(XYZ a, XYZ b)
    {
        int x = Math.Round(a.X / CoordinateTolerance).CompareTo(Math.Round(b.X / CoordinateTolerance));
        if (x != 0)
            return x;
        int y = Math.Round(a.Y / CoordinateTolerance).CompareTo(Math.Round(b.Y / CoordinateTolerance));
        if (y != 0)
            return y;
        return Math.Round(a.Z / CoordinateTolerance).CompareTo(Math.Round(b.Z / CoordinateTolerance));
    }

    private static double GetDouble(Element element, BuiltInParameter parameter)
    {
        Parameter? param = element.get_Parameter(parameter);
        return param?.HasValue == true ? param.AsDouble() : 0;
    }

    /// <summary>
    /// Family instances show family and type names joined by a middle dot; other elements show the
    /// type name, else the element name, else a dash.
    /// </summary>
    private static string DescribeType(Document document, Element element)
    {
        Element type = document.GetElement(element.GetTypeId());
        if (type is FamilySymbol symbol)
            return symbol.FamilyName + " · " + symbol.Name;
        return type?.Name ?? element.Name ?? "—";
    }

    private static string RotationToken(LocationPoint location)
    {
        try
        {
            return NumberToken(location.Rotation);
        }
        catch
        {
            return "NA";
        }
    }

    private static string PointToken(XYZ point) =>
        NumberToken(point.X) + "," + NumberToken(point.Y) + "," + NumberToken(point.Z);

    /// <summary>
    /// Example: 0.00050 / 0.000328 ≈ 1.52 rounds to 2, giving 0.000656. The "R" format with
    /// invariant culture keeps the text identical across locales; adding 0.0 turns a negative zero
    /// into zero, so -0 and 0 give the same text.
    /// </summary>
    private static string NumberToken(double value) =>
        (Math.Round(value / CoordinateTolerance) * CoordinateTolerance + 0.0)
        .ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Pairs an element with its keys; GeometryKey stays null until the element falls into a
    /// fast-key group of two or more.
    /// </summary>
    private sealed class Candidate
    {
        public Candidate(Element element, string? fastKey)
        {
            Element = element;
            FastKey = fastKey;
        }

        public Element Element { get; }
        public string? FastKey { get; }
        public string? GeometryKey { get; set; }
    }
}
