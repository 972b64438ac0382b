/*
 * Collects the solid elements of one model, host or linked, that belong to a check kind's
 * categories and fall within a 3D view's active section box. It returns them as
 * ArKjElementGeometry records with boxes in host coordinates. The section box is mapped from host
 * into the scanned model's coordinates through the inverse of the link transform, so filtering
 * happens in that model. Each element's box is then mapped forward into host space for the record.
 * With no active section box the whole model is scanned, and an error on a single element becomes
 * a warning while the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport
{
    /// <summary>
    /// Элементы выбранного 3D-вида (с учётом границ подрезки) в координатах основной модели.
    /// </summary>
    internal static class ArKjVisibleElementService
    {
        /// <summary>
        /// transform maps the scanned model's coordinates to host coordinates; null or identity
        /// means the host itself. A null document or view returns an empty list, never null, and
        /// warnings may be null.
        /// </summary>
        public static List<ArKjElementGeometry> Collect(
            Document hostDocument,
            View3D view,
            Document modelDocument,
            Transform transform,
            bool isAr,
            ArKjCheckKind kind,
            List<string> warnings)
        {
            var items = new List<ArKjElementGeometry>();
            if (hostDocument == null || view == null || modelDocument == null)
                return items;

            // Null when the view has no active section box or reading it throws, which selects the
            // unfiltered branch below.
            var viewBox = TryGetViewOutline(view, transform);
            var categories = CategoriesFor(kind, isAr);
            var catFilter = new ElementMulticategoryFilter(categories);

            // BoundingBoxIntersectsFilter with inverted = false keeps elements whose boxes touch
            // the outline. It runs against modelDocument, which is why the outline must already be
            // in that document's coordinates.
            FilteredElementCollector collector = viewBox != null
                ? new FilteredElementCollector(modelDocument)
                    .WherePasses(catFilter)
                    .WherePasses(new BoundingBoxIntersectsFilter(viewBox, false))
                    .WhereElementIsNotElementType()
                : new FilteredElementCollector(modelDocument)
                    .WherePasses(catFilter)
                    .WhereElementIsNotElementType();

            // One Options object is shared by every ExtractSolid call: no references, no
            // non-visible objects, medium detail.
            var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Medium };

            foreach (var element in collector)
            {
                try
                {
                    // The collector already drops types; this also skips null entries and link
                    // instances found inside the scanned model.
                    if (element == null || element is ElementType || element is RevitLinkInstance)
                        continue;

                    // Hiding in the view is tested only for host elements; linked elements are
                    // never checked, and a throwing IsHidden call leaves the element in.
                    if (hostDocument.Equals(modelDocument))
                    {
                        try
                        {
                            if (element.IsHidden(view))
                                continue;
                        }
                        catch
                        {
                            /* нет привязки вида */
                        }
                    }

                    // Passing null asks for the model-space box, not a view-cropped one; elements
                    // without a box are dropped.
                    var bb = element.get_BoundingBox(null);
                    if (bb == null)
                        continue;

                    var hostBox = TransformBox(bb, transform);
                    // Exact overlap test in model coordinates after the collector's filter;
                    // TransformBox with null only folds the box's own Transform into an
                    // axis-aligned box.
                    if (viewBox != null && !BoxesOverlap(TransformBox(bb, null), viewBox))
                        continue;

                    // The same transform used for hostBox is passed here.
                    var solid = ArKjGeometryExtractionService.ExtractSolid(element, options, transform);
                    if (solid == null || solid.Volume <= 1e-9)
                        continue;

                    // Stays -1 when reading the category id throws, for example when
                    // element.Category is null; CategoryName then falls back to CategoryLabel only
                    // in that null-category case.
                    var bic = unchecked((BuiltInCategory)(-1L));
                    try
                    {
                        bic = (BuiltInCategory)(long)RevitElementId.RawInt(element.Category.Id);
                    }
                    catch
                    {
                        /* категория без BuiltInCategory */
                    }

                    items.Add(new ArKjElementGeometry
                    {
                        Element = element,
                        OwnerDocument = modelDocument,
                        Transform = transform,
                        IsAr = isAr,
                        Category = bic,
                        CategoryName = element.Category?.Name ?? CategoryLabel(bic),
                        UniqueId = element.UniqueId,
                        ElementId = RevitElementId.Long(element.Id),
                        BoundingBox = hostBox,
                        Solid = solid
                    });
                }
                catch (Exception ex)
                {
                    // Any exception drops only this element and records its id and message.
                    warnings?.Add("Элемент " + element?.Id + ": " + ex.Message);
                }
            }

            return items;
        }

        /// <summary>
        /// isAr is discarded, so AR and KJ models use the same categories. Walls gives walls and
        /// both column categories, Floors gives floors and structural foundations, and any other
        /// kind gives all five.
        /// </summary>
        public static IList<BuiltInCategory> CategoriesFor(ArKjCheckKind kind, bool isAr)
        {
            _ = isAr;
            switch (kind)
            {
                case ArKjCheckKind.Walls:
                    return new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Walls,
                        BuiltInCategory.OST_Columns,
                        BuiltInCategory.OST_StructuralColumns
                    };
                case ArKjCheckKind.Floors:
                    var floorCats = new List<BuiltInCategory> { BuiltInCategory.OST_Floors };
                    floorCats.Add(BuiltInCategory.OST_StructuralFoundation);
                    return floorCats;
                default:
                    return new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Walls,
                        BuiltInCategory.OST_Floors,
                        BuiltInCategory.OST_StructuralFoundation,
                        BuiltInCategory.OST_Columns,
                        BuiltInCategory.OST_StructuralColumns
                    };
            }
        }

        /// <summary>
        /// Returns the section box in the scanned model's coordinates. The box is first turned into
        /// an axis-aligned host box, then, for a non-identity transform, mapped through the inverse
        /// and boxed again. Reboxing a rotated box can enlarge it, so the outline may be looser
        /// than the section. Any exception yields null, which disables spatial filtering.
        /// </summary>
        private static Outline? TryGetViewOutline(View3D view, Transform? modelTransform)
        {
            try
            {
                if (!view.IsSectionBoxActive)
                    return null;
                var box = view.GetSectionBox();
                if (box == null)
                    return null;
                // Identity here still applies the section box's own Transform inside TransformBox,
                // which places the box in model coordinates.
                var hostBox = TransformBox(box, Transform.Identity);
                var outline = new Outline(hostBox.Min, hostBox.Max);
                if (modelTransform != null && !modelTransform.IsIdentity)
                {
                    var inv = modelTransform.Inverse;
                    var mapped = TransformBox(hostBox, inv);
                    outline = new Outline(mapped.Min, mapped.Max);
                }
                return outline;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps all eight corners through the box's own Transform, then through transform if it is
        /// set and not identity, and returns the axis-aligned box around them with no Transform.
        /// Example: a 2×2 square rotated 45° about Z gives about 2.83×2.83. box itself must not be
        /// null.
        /// </summary>
        internal static BoundingBoxXYZ TransformBox(BoundingBoxXYZ box, Transform transform)
        {
            var min = box.Min;
            var max = box.Max;
            var boxTransform = box.Transform ?? Transform.Identity;
            var pts = new[]
            {
                boxTransform.OfPoint(new XYZ(min.X, min.Y, min.Z)),
                boxTransform.OfPoint(new XYZ(max.X, min.Y, min.Z)),
                boxTransform.OfPoint(new XYZ(min.X, max.Y, min.Z)),
                boxTransform.OfPoint(new XYZ(max.X, max.Y, min.Z)),
                boxTransform.OfPoint(new XYZ(min.X, min.Y, max.Z)),
                boxTransform.OfPoint(new XYZ(max.X, min.Y, max.Z)),
                boxTransform.OfPoint(new XYZ(min.X, max.Y, max.Z)),
                boxTransform.OfPoint(new XYZ(max.X, max.Y, max.Z))
            };

            if (transform != null && !transform.IsIdentity)
            {
                for (var i = 0; i < pts.Length; i++)
                    pts[i] = transform.OfPoint(pts[i]);
            }

            // Min and max are chosen per axis, so each may mix coordinates from different corners.
            var resultMin = pts[0];
            var resultMax = pts[0];
            for (var i = 1; i < pts.Length; i++)
            {
                resultMin = new XYZ(
                    Math.Min(resultMin.X, pts[i].X),
                    Math.Min(resultMin.Y, pts[i].Y),
                    Math.Min(resultMin.Z, pts[i].Z));
                resultMax = new XYZ(
                    Math.Max(resultMax.X, pts[i].X),
                    Math.Max(resultMax.Y, pts[i].Y),
                    Math.Max(resultMax.Z, pts[i].Z));
            }

            return new BoundingBoxXYZ { Min = resultMin, Max = resultMax };
        }

        /// <summary>
        /// Null on either side counts as overlapping, so a missing outline filters nothing out;
        /// touching faces also count because of &gt;=.
        /// </summary>
        internal static bool BoxesOverlap(BoundingBoxXYZ box, Outline outline)
        {
            if (box == null || outline == null)
                return true;
            return box.Max.X >= outline.MinimumPoint.X && box.Min.X <= outline.MaximumPoint.X
                && box.Max.Y >= outline.MinimumPoint.Y && box.Min.Y <= outline.MaximumPoint.Y
                && box.Max.Z >= outline.MinimumPoint.Z && box.Min.Z <= outline.MaximumPoint.Z;
        }

        /// <summary>
        /// Unlike the outline overload, null here means no overlap. pad widens a on every side:
        /// with a spanning 0 to 1 and b spanning 1.05 to 2 on X, they overlap only when pad ≥ 0.05.
        /// </summary>
        internal static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b, double pad)
        {
            if (a == null || b == null)
                return false;
            return a.Max.X + pad >= b.Min.X && a.Min.X - pad <= b.Max.X
                && a.Max.Y + pad >= b.Min.Y && a.Min.Y - pad <= b.Max.Y
                && a.Max.Z + pad >= b.Min.Z && a.Min.Z - pad <= b.Max.Z;
        }

        /// <summary>
        /// Both column categories share one label, and any other value, the -1 fallback included,
        /// prints as the enum's ToString.
        /// </summary>
        internal static string CategoryLabel(BuiltInCategory category)
        {
            switch (category)
            {
                case BuiltInCategory.OST_Walls:
                    return "Стены";
                case BuiltInCategory.OST_Floors:
                    return "Перекрытия";
                case BuiltInCategory.OST_StructuralFoundation:
                    return "Фундаменты";
                case BuiltInCategory.OST_Columns:
                case BuiltInCategory.OST_StructuralColumns:
                    return "Колонны";
                default:
                    return category.ToString();
            }
        }
    }
}
