/*
 * Finds where AR and KJ element geometry disagrees in one 3D view and returns the mismatches as
 * issues. Each AR element is matched to overlapping KJ elements of a compatible category, found
 * through a plan grid index built once over the KJ set. The solids are then subtracted both ways
 * to find the parts that stick out on either side. AR elements with no match become MissingKJ
 * issues, and KJ elements that no AR element matched or overlaps become MissingAR issues.
 * Protrusions are filtered by size before they become issues, and one factory sets each issue's
 * location, box and position-based signature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport
{
    internal static class ArKjGeometryComparisonService
    {
        /// <summary>
        /// The first loop fills matchedKj and the second loop reads it, so they must run in this
        /// order. Null element lists are treated as empty. When KJ geometry can't be merged, a
        /// warning is added (if a warnings list is given) and no issue is raised. Issues come out
        /// in AR order, followed by the unmatched KJ elements.
        /// </summary>
        public static List<ArKjIssue> Compare(View3D view, ArKjAnalysisViewInfo viewInfo, IList<ArKjElementGeometry> arElements, IList<ArKjElementGeometry> kjElements, double toleranceMm, List<string> warnings)
        {
            List<ArKjIssue> issues = new List<ArKjIssue>();
            double tol = RevitUnitService.FromMillimeters(toleranceMm);
            // Index cells are 2000 mm squares in plan. The size only changes how long each cell's
            // list is, because Query still runs an exact box test.
            double cell = RevitUnitService.FromMillimeters(2000.0);
            Dictionary<string, List<ArKjElementGeometry>> kjIndex = BuildIndex(kjElements, cell);
            HashSet<ArKjElementGeometry> matchedKj = new HashSet<ArKjElementGeometry>();

            foreach (ArKjElementGeometry ar in arElements ?? Array.Empty<ArKjElementGeometry>())
            {
                // Candidates come from the cells around the AR box padded by the tolerance, so a
                // KJ element up to tol away still counts as overlapping. Only category-compatible
                // candidates are kept.
                List<ArKjElementGeometry> matches = Query(kjIndex, ar.BoundingBox, cell, tol).Where(kj => Compatible(ar, kj)).ToList();
                if (matches.Count == 0)
                {
                    issues.Add(CreateIssue(view, viewInfo, ar, null, "MissingKJ", "Нет соответствующего элемента КЖ", null, ar.BoundingBox, ar.Solid));
                    continue;
                }
                // A KJ element may be matched by several AR elements. Marking it here keeps it out
                // of the MissingAR pass.
                foreach (ArKjElementGeometry item in matches)
                    matchedKj.Add(item);

                // All matching KJ solids are merged so the subtraction measures the AR element
                // against the whole structure it touches, for example one wall covered by two KJ
                // wall segments.
                Solid kjUnion = ArKjGeometryExtractionService.MergeSolids(matches.Select(m => m.Solid).ToList());
                if (kjUnion == null)
                {
                    warnings?.Add("Не удалось объединить геометрию КЖ для " + ar.ElementId);
                    continue;
                }

                // onlyAr is the AR volume outside all matching KJ, and onlyKj is the KJ volume
                // outside this AR element. Either is null if the boolean operation fails, and
                // AddLocalIssues then adds nothing.
                Solid onlyAr = ArKjGeometryExtractionService.TryBoolean(ar.Solid, kjUnion, BooleanOperationsType.Difference);
                Solid onlyKj = ArKjGeometryExtractionService.TryBoolean(kjUnion, ar.Solid, BooleanOperationsType.Difference);
                // Issues name only the first matching KJ element, even when several were merged.
                ArKjElementGeometry repKj = matches[0];

                AddLocalIssues(issues, view, viewInfo, ar, repKj, onlyAr, "OnlyAR", "Выступание АР", toleranceMm, tol);
                AddLocalIssues(issues, view, viewInfo, ar, repKj, onlyKj, "OnlyKJ", "Выступание КЖ", toleranceMm, tol);
            }

            foreach (ArKjElementGeometry kj in kjElements ?? Array.Empty<ArKjElementGeometry>())
            {
                if (matchedKj.Contains(kj))
                    continue;
                // An unmatched KJ element is still skipped if a compatible AR box overlaps it
                // within tol. This test is done directly, without the grid index.
                bool hasCompatibleAr = (arElements ?? Array.Empty<ArKjElementGeometry>()).Any(ar => Compatible(ar, kj) && ArKjVisibleElementService.BoxesOverlap(ar.BoundingBox, kj.BoundingBox, tol));
                if (!hasCompatibleAr)
                    issues.Add(CreateIssue(view, viewInfo, null, kj, "MissingAR", "Нет соответствующего элемента АР", null, kj.BoundingBox, kj.Solid));
            }
            return issues;
        }

        /// <summary>
        /// Walls pair only with walls. Either column category pairs with either column category.
        /// Foundations pair with foundations or floors, and floors with floors or foundations. Any
        /// other AR category pairs with every KJ category.
        /// </summary>
        private static bool Compatible(ArKjElementGeometry ar, ArKjElementGeometry kj)
        {
            if (ar.Category == BuiltInCategory.OST_Walls) return kj.Category == BuiltInCategory.OST_Walls;
            if (ar.Category == BuiltInCategory.OST_Columns || ar.Category == BuiltInCategory.OST_StructuralColumns) return kj.Category == BuiltInCategory.OST_Columns || kj.Category == BuiltInCategory.OST_StructuralColumns;
            if (ar.Category == BuiltInCategory.OST_StructuralFoundation) return kj.Category == BuiltInCategory.OST_StructuralFoundation || kj.Category == BuiltInCategory.OST_Floors;
            return ar.Category != BuiltInCategory.OST_Floors || kj.Category == BuiltInCategory.OST_Floors || kj.Category == BuiltInCategory.OST_StructuralFoundation;
        }

        private static void AddLocalIssues(List<ArKjIssue> issues, View3D view, ArKjAnalysisViewInfo viewInfo, ArKjElementGeometry ar, ArKjElementGeometry kj, Solid difference, string subType, string detail, double toleranceMm, double toleranceInternal)
        {
            // Near-zero volumes are not reported.
            if (difference == null || difference.Volume <= 1e-12)
                return;
            foreach (Solid piece in SplitSolid(difference))
            {
                if (piece == null || piece.Volume <= 1e-12)
                    continue;
                BoundingBoxXYZ box = piece.GetBoundingBox();
                double dims = MaxExtentMm(box);
                // A piece is reported only if its largest box side exceeds tolerance + 0.5 mm and
                // its volume reaches 2·tol² in mm³. For example, with toleranceMm = 10 the piece
                // must be longer than 10.5 mm and at least 200 mm³.
                if (dims <= toleranceMm + 0.5 || RevitUnitService.ToCubicMeters(piece.Volume) * 1e9 < toleranceMm * toleranceMm * 2.0)
                    continue;
                // The reported deviation is the piece's largest bounding-box side in millimetres.
                issues.Add(CreateIssue(view, viewInfo, ar, kj, subType, detail, dims, box, piece));
            }
        }

        private static IList<Solid> SplitSolid(Solid solid)
        {
            return new List<Solid> { solid };
        }

        /// <summary>
        /// The location is the solid's centroid, or the box centre when no solid is given, with the
        /// origin as a last fallback. The min/max bounds fall back to that point when box is null.
        /// If viewInfo is null, view must not be, because its Id is read.
        /// </summary>
        private static ArKjIssue CreateIssue(View3D view, ArKjAnalysisViewInfo viewInfo, ArKjElementGeometry ar, ArKjElementGeometry kj, string subType, string detail, double? deviationMm, BoundingBoxXYZ box, Solid solid)
        {
            XYZ p = (solid != null ? TryCentroid(solid) : BoxCenter(box)) ?? XYZ.Zero;
            string category = ar?.CategoryName ?? kj?.CategoryName ?? "Модель";
            // The signature joins the view name, category, subtype code and coordinates rounded to
            // one decimal in internal units (X 12.347 becomes "12.3"). The same mismatch at the
            // same place therefore gives the same signature, while IssueId is a new GUID on every
            // call.
            string signature = string.Join("|", viewInfo?.ViewName ?? "", category, subType, Math.Round(p.X, 1).ToString("0.0", CultureInfo.InvariantCulture), Math.Round(p.Y, 1).ToString("0.0", CultureInfo.InvariantCulture), Math.Round(p.Z, 1).ToString("0.0", CultureInfo.InvariantCulture));
            return new ArKjIssue
            {
                IssueId = Guid.NewGuid().ToString("N"),
                IssueSignature = signature,
                LevelName = viewInfo?.LevelName,
                ViewId = viewInfo?.ViewId ?? RevitElementId.Long(view.Id),
                ViewName = viewInfo?.ViewName ?? view?.Name,
                CategoryName = category,
                IssueType = "Несовпадение АР/КЖ",
                IssueSubType = detail,
                DeviationMm = deviationMm,
                DeviationText = deviationMm.HasValue ? Math.Round(deviationMm.Value).ToString("0", CultureInfo.CurrentCulture) + " мм" : "Геометрическое несовпадение",
                ArElementId = ar?.ElementId,
                KjElementId = kj?.ElementId,
                ArUniqueId = ar?.UniqueId,
                KjUniqueId = kj?.UniqueId,
                X = p.X,
                Y = p.Y,
                Z = p.Z,
                MinX = box?.Min.X ?? p.X,
                MinY = box?.Min.Y ?? p.Y,
                MinZ = box?.Min.Z ?? p.Z,
                MaxX = box?.Max.X ?? p.X,
                MaxY = box?.Max.Y ?? p.Y,
                MaxZ = box?.Max.Z ?? p.Z,
                Status = ArKjIssueStatus.New
            };
        }

        private static XYZ TryCentroid(Solid solid)
        {
            // If the centroid computation throws, the bounding-box centre is used instead.
            try { return solid.ComputeCentroid(); }
            catch { return BoxCenter(solid.GetBoundingBox()) ?? XYZ.Zero; }
        }


        private static XYZ BoxCenter(BoundingBoxXYZ box)
        {
            return box == null ? XYZ.Zero : (box.Min + box.Max) * 0.5;
        }

        private static double MaxExtentMm(BoundingBoxXYZ box)
        {
            if (box == null) return 0.0;
            double dx = RevitUnitService.ToMillimeters(Math.Abs(box.Max.X - box.Min.X));
            double dy = RevitUnitService.ToMillimeters(Math.Abs(box.Max.Y - box.Min.Y));
            double dz = RevitUnitService.ToMillimeters(Math.Abs(box.Max.Z - box.Min.Z));
            return Math.Max(dx, Math.Max(dy, dz));
        }

        /// <summary>
        /// Each KJ element is added to every plan cell its box touches, without padding. The
        /// padding is applied on the query side.
        /// </summary>
        private static Dictionary<string, List<ArKjElementGeometry>> BuildIndex(IList<ArKjElementGeometry> items, double cell)
        {
            Dictionary<string, List<ArKjElementGeometry>> dict = new Dictionary<string, List<ArKjElementGeometry>>();
            if (items == null)
                return dict;
            foreach (ArKjElementGeometry item in items)
            {
                foreach (string key in CellKeys(item.BoundingBox, cell, 0.0))
                {
                    if (!dict.TryGetValue(key, out List<ArKjElementGeometry> rows))
                        dict[key] = rows = new List<ArKjElementGeometry>();
                    rows.Add(item);
                }
            }
            return dict;
        }

        private static IEnumerable<ArKjElementGeometry> Query(Dictionary<string, List<ArKjElementGeometry>> index, BoundingBoxXYZ box, double cell, double pad)
        {
            // An element registered in several cells is tested only once, because seen filters
            // repeats.
            HashSet<ArKjElementGeometry> seen = new HashSet<ArKjElementGeometry>();
            List<ArKjElementGeometry> result = new List<ArKjElementGeometry>();
            foreach (string key in CellKeys(box, cell, pad))
            {
                if (!index.TryGetValue(key, out List<ArKjElementGeometry> rows))
                    continue;
                foreach (ArKjElementGeometry row in rows)
                {
                    if (seen.Add(row) && ArKjVisibleElementService.BoxesOverlap(box, row.BoundingBox, pad))
                        result.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Only X and Y are gridded, so elements on different levels can share cells and are told
        /// apart by the exact box test. Example: with 2000 mm cells, a box from X 3500 to 4500 mm
        /// gives x0 = 1 and x1 = 2, which yields keys "1:y" and "2:y" for each y row.
        /// </summary>
        private static IEnumerable<string> CellKeys(BoundingBoxXYZ box, double cell, double pad)
        {
            // A null box or a degenerate cell size maps to the single key "0:0", so such items all
            // land in one bucket.
            if (box == null || cell <= 1e-6) { yield return "0:0"; yield break; }
            int x0 = (int)Math.Floor((box.Min.X - pad) / cell);
            int y0 = (int)Math.Floor((box.Min.Y - pad) / cell);
            int x1 = (int)Math.Floor((box.Max.X + pad) / cell);
            int y1 = (int)Math.Floor((box.Max.Y + pad) / cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    yield return x + ":" + y;
        }
    }
}
