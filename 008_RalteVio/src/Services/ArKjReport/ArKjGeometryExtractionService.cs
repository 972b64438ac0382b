/*
 * Turns an element's geometry into one solid in the requested coordinates. Solids are gathered
 * recursively from the geometry tree, including instances, then united and finally transformed.
 * MergeSolids and TryBoolean are also used by the comparison service for its unions and
 * differences.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport
{
    internal static class ArKjGeometryExtractionService
    {
        public static Solid ExtractSolid(Element element, Options options, Transform transform)
        {
            if (element == null) return null;
            GeometryElement g = element.get_Geometry(options);
            if (g == null) return null;
            List<Solid> solids = new List<Solid>();
            // Collection starts from identity, and the transform argument is applied only once, to
            // the merged result.
            CollectSolids(g, Transform.Identity, solids);
            Solid merged = MergeSolids(solids);
            if (merged == null) return null;
            if (transform == null || transform.IsIdentity) return merged;
            // If the transform fails, the untransformed solid is returned.
            try { return SolidUtils.CreateTransformed(merged, transform); }
            catch { return merged; }
        }

        private static void CollectSolids(GeometryElement geometry, Transform inherited, List<Solid> solids)
        {
            if (geometry == null) return;
            foreach (GeometryObject obj in geometry)
            {
                // Only solids with volume and at least one face are kept.
                if (obj is Solid solid && solid.Volume > 1e-9 && solid.Faces.Size > 0)
                {
                    try { solids.Add(inherited == null || inherited.IsIdentity ? solid : SolidUtils.CreateTransformed(solid, inherited)); }
                    catch { }
                }
                else if (obj is GeometryInstance instance)
                {
                    Transform t = inherited == null || inherited.IsIdentity ? instance.Transform : inherited.Multiply(instance.Transform);
                    // Instance geometry is read first. Symbol geometry, with the accumulated
                    // transform t, is read only when the shared list is still empty, that is, when
                    // nothing at all has been collected so far.
                    CollectSolids(instance.GetInstanceGeometry(), Transform.Identity, solids);
                    if (solids.Count == 0)
                        CollectSolids(instance.GetSymbolGeometry(), t, solids);
                }
            }
        }

        public static Solid MergeSolids(IList<Solid> solids)
        {
            if (solids == null || solids.Count == 0) return null;
            // A union that throws or yields almost no volume is skipped and the running result is
            // kept, so the output can lack some input solids. A single solid is returned
            // unchanged.
            Solid result = solids[0];
            for (int i = 1; i < solids.Count; i++)
            {
                try
                {
                    Solid next = BooleanOperationsUtils.ExecuteBooleanOperation(result, solids[i], BooleanOperationsType.Union);
                    if (next != null && next.Volume > 1e-12) result = next;
                }
                catch { }
            }
            return result;
        }

        public static Solid TryBoolean(Solid a, Solid b, BooleanOperationsType type)
        {
            if (a == null || b == null) return null;
            // Returns null for null input or when the boolean operation throws.
            try { return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, type); }
            catch { return null; }
        }
    }
}
