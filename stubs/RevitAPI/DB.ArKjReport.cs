// Stand-in for the Revit API (Autodesk.Revit.DB) parts the AR/KJ report calls: boolean operations and transforms of box solids (solids made of boxes square to the axes), multi-category filters, section boxes of 3D views, view duplication and image export of a set of views.
namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Union, Difference }

    public enum ViewDuplicateOption { Duplicate }

    public enum ImageResolution { DPI_72 }

    public partial class Transform
    {
        public bool IsIdentity =>
            Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
    }

    public partial class Solid
    {
        private const double Eps = 1e-9;

        /// <summary>Set when the solid is more than one box: its boxes, which share no volume; null for a single box.</summary>
        private readonly List<Solid> _parts;

        /// <summary>Boxes that share no volume: faces and edges are the boxes', the corners those of the box around them all.</summary>
        private Solid(List<Solid> parts)
            : this(new XYZ(parts.Min(p => p._min.X), parts.Min(p => p._min.Y), parts.Min(p => p._min.Z)),
                   new XYZ(parts.Max(p => p._max.X), parts.Max(p => p._max.Y), parts.Max(p => p._max.Z)))
        {
            _parts = parts;
            Faces = new FaceArray(parts.SelectMany(p => p.Faces.Cast<Face>()));
            Edges = new EdgeArray(parts.SelectMany(p => p.Edges.Cast<Edge>()));
        }

        /// <summary>As in Revit, the box square to the axes around the solid; null for a solid of faces alone.</summary>
        public BoundingBoxXYZ GetBoundingBox() => _min == null ? null : new BoundingBoxXYZ { Min = _min, Max = _max };

        private XYZ PartsCentroid() => _parts.Aggregate(XYZ.Zero, (sum, p) => sum + p.ComputeCentroid() * p.Volume) / Volume;

        /// <summary>The solid's boxes as (min, max) per axis; a solid of faces alone has none the stand-in can work with.</summary>
        internal List<(double[] Min, double[] Max)> Boxes()
        {
            if (_min == null)
            {
                if (Faces.Size > 0)
                    throw new Exceptions.InvalidOperationException("Стенд: булевы операции и перенос только для тел-параллелепипедов.");
                return new List<(double[], double[])>();
            }
            return (_parts ?? new List<Solid> { this })
                .Select(p => (new[] { p._min.X, p._min.Y, p._min.Z }, new[] { p._max.X, p._max.Y, p._max.Z }))
                .ToList();
        }

        /// <summary>No box gives an empty solid (no volume), one a box, more a solid of several boxes.</summary>
        internal static Solid FromBoxes(IEnumerable<(double[] Min, double[] Max)> boxes)
        {
            var parts = boxes
                .Where(b => b.Max[0] - b.Min[0] > Eps && b.Max[1] - b.Min[1] > Eps && b.Max[2] - b.Min[2] > Eps)
                .Select(b => new Solid(new XYZ(b.Min[0], b.Min[1], b.Min[2]), new XYZ(b.Max[0], b.Max[1], b.Max[2])))
                .ToList();
            return parts.Count switch
            {
                0 => new Solid(Array.Empty<Face>()),
                1 => parts[0],
                _ => new Solid(parts)
            };
        }
    }

    /// <summary>Done for real on solids made of boxes square to the axes: the result is again such a solid.</summary>
    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null || solid1 == null)
                throw new Exceptions.ArgumentException("Нет тела для булевой операции.");
            var a = solid0.Boxes();
            var b = solid1.Boxes();
            return Solid.FromBoxes(booleanType == BooleanOperationsType.Difference ? Subtract(a, b) : a.Concat(Subtract(b, a)).ToList());
        }

        private static (double[] Min, double[] Max) Intersect((double[] Min, double[] Max) x, (double[] Min, double[] Max) y) =>
            (x.Min.Zip(y.Min, Math.Max).ToArray(), x.Max.Zip(y.Max, Math.Min).ToArray());

        /// <summary>Each box of a less every box of b; a box less a box is cut into at most six boxes, two per axis.</summary>
        private static List<(double[] Min, double[] Max)> Subtract(List<(double[] Min, double[] Max)> a, List<(double[] Min, double[] Max)> b)
        {
            var rest = a;
            foreach (var cutter in b)
            {
                var next = new List<(double[] Min, double[] Max)>();
                foreach (var box in rest)
                {
                    var inside = Intersect(box, cutter);
                    if (Enumerable.Range(0, 3).Any(i => inside.Max[i] - inside.Min[i] <= 1e-9))
                    {
                        next.Add(box);
                        continue;
                    }
                    var min = (double[])box.Min.Clone();
                    var max = (double[])box.Max.Clone();
                    for (var axis = 0; axis < 3; axis++)
                    {
                        if (min[axis] < cutter.Min[axis])
                        {
                            var below = ((double[])min.Clone(), (double[])max.Clone());
                            below.Item2[axis] = cutter.Min[axis];
                            next.Add(below);
                            min[axis] = cutter.Min[axis];
                        }
                        if (max[axis] > cutter.Max[axis])
                        {
                            var above = ((double[])min.Clone(), (double[])max.Clone());
                            above.Item1[axis] = cutter.Max[axis];
                            next.Add(above);
                            max[axis] = cutter.Max[axis];
                        }
                    }
                }
                rest = next;
            }
            return rest;
        }
    }

    public static class SolidUtils
    {
        /// <summary>Moves the solid's boxes; the stand-in turns boxes only by quarter turns, which keep them square to the axes.</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            foreach (var basis in new[] { transform.BasisX, transform.BasisY, transform.BasisZ })
                if (new[] { basis.X, basis.Y, basis.Z }.Count(c => Math.Abs(Math.Abs(c) - 1) < 1e-9) != 1)
                    throw new Exceptions.ArgumentException("Стенд: тело-параллелепипед поворачивается только на четверть оборота.");
            return Solid.FromBoxes(solid.Boxes().Select(box =>
            {
                var p = transform.OfPoint(new XYZ(box.Min[0], box.Min[1], box.Min[2]));
                var q = transform.OfPoint(new XYZ(box.Max[0], box.Max[1], box.Max[2]));
                return (new[] { Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Min(p.Z, q.Z) },
                        new[] { Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), Math.Max(p.Z, q.Z) });
            }).ToList());
        }
    }

    public partial class BoundingBoxIntersectsFilter
    {
        /// <summary>Stand-in: only the plain filter; an inverted one is not made.</summary>
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : this(outline)
        {
            if (inverted)
                throw new Exceptions.ArgumentException("Стенд: обратный фильтр по рамке не поддерживается.");
        }
    }

    public partial class View
    {
        /// <summary>
        /// A new view of the document with this one's settings (name with " Копия N", hidden categories and
        /// elements, overrides; a 3D view's section box). Stand-in: only 3D views and plans (DB.GostPlan.cs) are duplicated.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (this is ViewPlan && !IsTemplate)
                return DuplicatePlan();
            if (this is not View3D source || IsTemplate)
                throw new Exceptions.InvalidOperationException("Стенд: дублируются только 3D-виды и планы.");
            var copy = AddCopy(new View3D { Category = Category, IsPerspective = source.IsPerspective, IsSectionBoxActive = source.IsSectionBoxActive });
            if (source.GetSectionBox() is { } box)
                copy.SetSectionBox(box);
            return copy.Id;
        }

        /// <summary>The copy named " Копия N" after this view, with its template, hidden categories and elements and overrides, added to the document.</summary>
        private T AddCopy<T>(T copy) where T : View
        {
            var names = Document.Elements.OfType<View>().Select(v => v.Name).ToHashSet();
            var n = 1;
            while (names.Contains(Name + " Копия " + n))
                n++;
            copy.Name = Name + " Копия " + n;
            copy.ViewTemplateId = ViewTemplateId;
            copy._hidden.UnionWith(_hidden);
            copy.HiddenElements.UnionWith(HiddenElements);
            foreach (var pair in _overrides)
                copy._overrides[pair.Key] = pair.Value;
            return Document.Add(copy);
        }
    }

    public partial class ImageExportOptions
    {
        private List<ElementId> _views = new List<ElementId>();

        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;

        public void SetViewsAndSheets(IList<ElementId> views) => _views = views.ToList();

        public IList<ElementId> GetViewsAndSheets() => _views.ToList();
    }

    public sealed partial class Document
    {
        /// <summary>As Revit names them: FilePath + " - " + the view's kind + " - " + its name + ".png", one blank PNG each.</summary>
        private void ExportViewSet(ImageExportOptions options)
        {
            foreach (var view in ExportedViews(options.GetViewsAndSheets()))
            {
                var kind = view.ViewType == ViewType.ThreeD ? "3D View" : view.ViewType.ToString();
                File.WriteAllBytes(options.FilePath + " - " + kind + " - " + view.Name + ".png", BlankPng);
            }
        }
    }
}
