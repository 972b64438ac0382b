using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// «Размеры по двум точкам»: the elements of the chosen categories (in the model and in links) that the
    /// line between two picked points crosses, and one dimension chain across them, by axis or by surface.
    /// </summary>
    public sealed class TwoPointDimensionService
    {
        /// <summary>Half a millimetre in feet: references closer than this would make a zero segment.</summary>
        private static readonly double ZeroSegment = RevitUnitService.FromMillimeters(0.5);
        private const double Parallel = 1e-6;

        private readonly Document _document;
        private readonly View _view;

        public TwoPointDimensionService(Document document, View view)
        {
            _document = document;
            _view = view;
        }

        /// <summary>A plan, section or elevation (Revit's elevations are ViewSection too), not a template.</summary>
        public static bool IsSupportedView(View? view) => (view is ViewPlan || view is ViewSection) && !view.IsTemplate;

        /// <summary>
        /// The categories of the elements with an axis that the view shows, of the model or of a link, each
        /// enabled and bound as the profile's rule for it says.
        /// </summary>
        public List<AlongLineCategoryOption> CollectCategories(AlongLineDimensionProfile? profile, RevitLinkInstance? link = null)
        {
            var options = Visible(link)
                .Where(e => e.Category != null && Axis(e) != null)
                .GroupBy(e => e.Category.Id)
                .Select(g => g.First().Category)
                .Select(c => new AlongLineCategoryOption
                {
                    Id = c.Id,
                    CategoryKey = c.BuiltInCategory == BuiltInCategory.INVALID ? null : "BIC:" + (long)c.BuiltInCategory,
                    Name = c.Name
                })
                .OrderBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (link != null)
            {
                foreach (var option in options)
                {
                    option.SourceLabel = RalteVio.UI.LinkPickWindow.CleanLinkName(link.Name);
                    option.LinkInstanceId = link.Id;
                }
            }
            ApplyRules(profile, options);
            return options;
        }

        /// <summary>A category without a rule is left off and bound by the profile's reference mode.</summary>
        public static void ApplyRules(AlongLineDimensionProfile? profile, IEnumerable<AlongLineCategoryOption> options)
        {
            foreach (var option in options)
            {
                var rule = FindRule(profile, option);
                option.Enabled = rule?.Enabled ?? false;
                var surface = rule?.UseSurfaces ?? profile?.ReferenceMode == AlongLineReferenceMode.Surface;
                option.BindingMode = surface ? AlongLineCategoryOption.BindingModeSurface : AlongLineCategoryOption.BindingModeAxis;
            }
        }

        /// <summary>
        /// Writes the choices into the profile's rules, one per category: on when the category is on in any
        /// source (model or link), bound as its first source that is on.
        /// </summary>
        public static void KeepRules(AlongLineDimensionProfile profile, IEnumerable<AlongLineCategoryOption> options)
        {
            foreach (var category in options.GroupBy(o => o.CategoryKey ?? o.Name))
            {
                var chosen = category.FirstOrDefault(o => o.Enabled) ?? category.First();
                var rule = FindRule(profile, chosen);
                if (rule == null)
                {
                    rule = new AlongLineDimensionRule { CategoryKey = chosen.CategoryKey, CategoryName = chosen.Name };
                    profile.Rules.Add(rule);
                }
                rule.Enabled = chosen.Enabled;
                rule.UseSurfaces = chosen.UseSurfaces;
                rule.UseAxis = !chosen.UseSurfaces;
            }
        }

        private static AlongLineDimensionRule? FindRule(AlongLineDimensionProfile? profile, AlongLineCategoryOption option)
        {
            var rules = profile?.Rules ?? new List<AlongLineDimensionRule>();
            // The key first; a rule without a key (the default profile's English names) matches by name.
            return rules.FirstOrDefault(r => r.CategoryKey != null && r.CategoryKey == option.CategoryKey)
                ?? rules.FirstOrDefault(r => r.CategoryKey == null && string.Equals(r.CategoryName, option.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Revit picks points on the view's work plane; a section or elevation may have none, so one is set
        /// through the view's origin. A plan picks on its level.
        /// </summary>
        public void EnsureWorkPlane()
        {
            if (_view is ViewPlan || _view.SketchPlane != null) return;
            using (var transaction = new Transaction(_document, "ZALLAVEL: рабочая плоскость вида"))
            {
                transaction.Start();
                _view.SketchPlane = SketchPlane.Create(_document, Plane.CreateByNormalAndOrigin(_view.ViewDirection, _view.Origin));
                transaction.Commit();
            }
        }

        /// <summary>
        /// One dimension across the elements of the enabled categories that the line from the first point to
        /// the second crosses; null, with the reason for the user, when there is nothing to dimension.
        /// </summary>
        public Dimension? Create(IEnumerable<AlongLineCategoryOption> categories, XYZ first, XYZ second, bool suppressZeroSegments, out string? refusal)
        {
            var crossed = new List<Crossing>();
            foreach (var source in categories.Where(o => o?.Enabled == true).GroupBy(o => o.IsFromLink ? o.LinkInstanceId : ElementId.InvalidElementId))
            {
                RevitLinkInstance? link = source.Key == ElementId.InvalidElementId ? null : _document.GetElement(source.Key) as RevitLinkInstance;
                if (source.Key != ElementId.InvalidElementId && link?.GetLinkDocument() == null) continue;
                var transform = link?.GetTotalTransform() ?? Transform.Identity;
                var surfaces = new Dictionary<ElementId, bool>();
                foreach (var option in source)
                    foreach (var id in new[] { option.Id }.Concat(option.MergedCategoryIds ?? new List<ElementId>()))
                        surfaces[id] = option.UseSurfaces;

                foreach (var element in Visible(link))
                {
                    if (element.Category == null || !surfaces.TryGetValue(element.Category.Id, out var surface)) continue;
                    var axis = Axis(element);
                    if (axis == null) continue;
                    var start = transform.OfPoint(axis.GetEndPoint(0));
                    var end = transform.OfPoint(axis.GetEndPoint(1));
                    if (Crosses(first, second, start, end))
                        crossed.Add(new Crossing(element, link, transform, start, Flat(end - start).Normalize(), surface));
                }
            }
            if (crossed.Count == 0)
            {
                refusal = "Линия между точками не пересекает ни одного элемента выбранных категорий.";
                return null;
            }

            // Revit dimensions only parallel references: those of the elements parallel to the one standing most
            // square to the line. The dimension runs square to them, in the view's plane.
            var direction = Flat(second - first);
            var main = crossed.OrderByDescending(c => Math.Abs(Cross(c.Direction, direction))).First();
            var normal = new XYZ(-main.Direction.Y, main.Direction.X, 0);
            var along = (normal - _view.ViewDirection * normal.DotProduct(_view.ViewDirection)).Normalize();
            if (along.DotProduct(second - first) < 0) along = along.Negate();

            var placed = crossed
                .Where(c => Math.Abs(Cross(c.Direction, main.Direction)) < Parallel)
                .SelectMany(c => References(c, normal))
                .Select(r => (At: (r.Point - first).DotProduct(along), r.Reference))
                .OrderBy(r => r.At)
                .ToList();
            var references = new ReferenceArray();
            double? last = null;
            foreach (var (at, reference) in placed)
            {
                if (suppressZeroSegments && last != null && at - last.Value < ZeroSegment) continue;
                references.Append(reference);
                last = at;
            }
            if (references.Size < 2)
            {
                refusal = "Для размера нужны хотя бы две ссылки, а линия даёт одну. Проведите её через несколько элементов.";
                return null;
            }

            refusal = null;
            var line = Line.CreateBound(first, first + along * along.DotProduct(second - first));
            using (var transaction = new Transaction(_document, "ZALLAVEL: Размеры по двум точкам"))
            {
                transaction.Start();
                var dimension = _document.Create.NewDimension(_view, line, references);
                transaction.Commit();
                return dimension;
            }
        }

        private IEnumerable<Element> Visible(RevitLinkInstance? link) =>
            (link == null ? new FilteredElementCollector(_document, _view.Id) : new FilteredElementCollector(_document, _view.Id, link.Id))
                .WhereElementIsNotElementType();

        /// <summary>A grid's line or the straight location line of a wall (or any element placed by a line).</summary>
        private static Line? Axis(Element element) =>
            element is Grid grid ? grid.Curve as Line : (element.Location as LocationCurve)?.Curve as Line;

        /// <summary>
        /// A grid is referenced as a whole; by surface a wall gives its two side faces; by axis an element gives
        /// the line of its location among its geometry with the non-visible objects, as Revit hands it out.
        /// The references of a link's elements go through the link.
        /// </summary>
        private IEnumerable<(XYZ Point, Reference Reference)> References(Crossing crossing, XYZ normal)
        {
            var found = new List<(XYZ Point, Reference Reference)>();
            var element = crossing.Element;
            if (element is Grid)
            {
                found.Add((crossing.Start, new Reference(element)));
            }
            else if (crossing.Surface && element is Wall wall)
            {
                foreach (var side in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
                    foreach (var reference in HostObjectUtils.GetSideFaces(wall, side))
                        if (wall.GetGeometryObjectFromReference(reference) is PlanarFace face
                            && crossing.Transform.OfVector(face.FaceNormal).CrossProduct(normal).GetLength() < Parallel)
                            found.Add((crossing.Transform.OfPoint(face.Origin), reference));
            }
            if (found.Count == 0)
            {
                var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true };
                // A view of the host can't be asked of a linked element.
                if (crossing.Link == null) options.View = _view;
                var axis = element.get_Geometry(options)?.OfType<Line>()
                    .Where(l => l.Reference != null && Math.Abs(Cross(Flat(crossing.Transform.OfVector(l.Direction)), crossing.Direction)) < Parallel)
                    .OrderBy(l => Math.Abs((crossing.Transform.OfPoint(l.Origin) - crossing.Start).DotProduct(normal)))
                    .FirstOrDefault();
                if (axis != null) found.Add((crossing.Transform.OfPoint(axis.Origin), axis.Reference));
            }
            return crossing.Link == null ? found : found.Select(f => (f.Point, f.Reference.CreateLinkReference(crossing.Link)));
        }

        /// <summary>Whether the segments cross in plan (walls and grids stand upright, so a section's line crosses them the same way).</summary>
        private static bool Crosses(XYZ p, XYZ q, XYZ a, XYZ b)
        {
            if (Flat(q - p).IsZeroLength() || Flat(b - a).IsZeroLength()) return false;
            double Side(XYZ from, XYZ to, XYZ point) => Cross(Flat(to - from), Flat(point - from));
            var (sp, sq) = (Side(a, b, p), Side(a, b, q));
            if (Math.Abs(sp) < 1e-9 && Math.Abs(sq) < 1e-9) return false;
            return sp * sq <= 0 && Side(p, q, a) * Side(p, q, b) <= 0;
        }

        private static XYZ Flat(XYZ v) => new XYZ(v.X, v.Y, 0);

        private static double Cross(XYZ a, XYZ b) => (a.X * b.Y - a.Y * b.X) / Math.Max(a.GetLength() * b.GetLength(), 1e-12);

        private sealed record Crossing(Element Element, RevitLinkInstance? Link, Transform Transform, XYZ Start, XYZ Direction, bool Surface);
    }
}
