/*
 * Describes where a point lies among the host model's grids, as text such as "A–B / 3–4". Grids
 * are grouped into families by plan direction, and the two largest families are used. Each family
 * gives either the pair of grids on both sides of the point or the nearest grid. The result is
 * empty when there is no document, point or grid.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Services.ArKjReport
{
    internal static class ArKjGridLocationService
    {
        public static string Locate(Document hostDocument, XYZ point)
        {
            if (hostDocument == null || point == null) return "";
            var grids = new FilteredElementCollector(hostDocument).OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.Curve != null).ToList();
            if (grids.Count == 0) return "";

            var families = new System.Collections.Generic.List<System.Collections.Generic.List<Grid>>();
            foreach (Grid grid in grids)
            {
                XYZ direction = Direction(grid);
                if (direction == null) continue;
                // A grid joins the first family whose first grid is within about 32 degrees of
                // parallel (|cos| > 0.85), whichever way it was drawn. Otherwise it starts a new
                // family.
                var family = families.FirstOrDefault(f => Math.Abs(Direction(f[0]).DotProduct(direction)) > 0.85);
                if (family == null)
                {
                    family = new System.Collections.Generic.List<Grid>();
                    families.Add(family);
                }
                family.Add(grid);
            }

            var labels = new System.Collections.Generic.List<string>();
            // Only the two families with the most grids are labelled. Ties keep creation order
            // because the sort is stable.
            foreach (var family in families.OrderByDescending(f => f.Count).Take(2))
            {
                string label = LabelsAround(family, point);
                if (!string.IsNullOrWhiteSpace(label))
                    labels.Add(label);
            }
            return labels.Count == 0 ? "" : string.Join(" / ", labels);
        }

        private static string LabelsAround(System.Collections.Generic.List<Grid> grids, XYZ point)
        {
            // Grids are sorted by absolute distance, so before and after below are the nearest
            // grid on each side of the point.
            var ordered = grids
                .Select(g => new { Grid = g, Distance = DistanceTo(g, point) * Math.Sign(Direction(g).DotProduct(Direction(grids[0]))) })
                .Where(x => !double.IsNaN(x.Distance))
                .OrderBy(x => Math.Abs(x.Distance))
                .ToList();
            if (ordered.Count == 0) return "";
            var before = ordered.FirstOrDefault(x => x.Distance < 0.0);
            var after = ordered.FirstOrDefault(x => x.Distance >= 0.0);
            // Both neighbours must be closer than 12 m. Example: grid 1 at 3 m on the negative
            // side and grid 2 at 5 m on the other side give "1–2". If grid 2 were 15 m away, only
            // the nearest name, "1", would be returned.
            if (before != null && after != null
                && Math.Abs(before.Distance) < RevitUnitService.FromMeters(12.0)
                && Math.Abs(after.Distance) < RevitUnitService.FromMeters(12.0))
                return before.Grid.Name + "–" + after.Grid.Name;
            return ordered[0].Grid.Name;
        }

        private static XYZ Direction(Grid grid)
        {
            Curve curve = grid?.Curve;
            if (curve == null) return null;
            XYZ v = curve.GetEndPoint(1) - curve.GetEndPoint(0);
            v = new XYZ(v.X, v.Y, 0.0);
            // The direction is flattened to plan. A grid with no length in plan gives null and is
            // left out of grouping.
            return v.GetLength() < 1e-8 ? null : v.Normalize();
        }

        /// <summary>
        /// Signed perpendicular distance in plan from the infinite line through the grid. The sign
        /// depends on the grid's drawn direction; LabelsAround turns it for grids drawn against the
        /// family's first grid, so "before" and "after" follow that first grid's direction.
        /// </summary>
        private static double DistanceTo(Grid grid, XYZ point)
        {
            XYZ p0 = grid.Curve.GetEndPoint(0);
            XYZ d = Direction(grid);
            if (d == null) return double.NaN;
            XYZ v = new XYZ(point.X - p0.X, point.Y - p0.Y, 0.0);
            // This is the z component of the plan cross product of the offset and the direction.
            // For direction (1,0), a point 3 units along +Y gives 0·0 − 3·1 = −3, so points to the
            // left of the direction are negative.
            return v.X * d.Y - v.Y * d.X;
        }
    }
}
