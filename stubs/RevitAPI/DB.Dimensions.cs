// Stand-in for the Revit API (Autodesk.Revit.DB) parts of dimensions along a line: grids, wall side faces, what a view shows, work planes, linear dimensions.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public partial class Grid : Element
    {
        /// <summary>Stand-in: the grid's line, as the host sets it.</summary>
        public Curve Curve { get; set; }
    }

    public partial class Wall
    {
        /// <summary>Stand-in: the wall's thickness, as the host sets it; its location line runs along its middle.</summary>
        public double Width { get; set; }
    }

    public enum ShellLayerType { Exterior, Interior }

    public abstract partial class Face : GeometryObject { }

    public partial class PlanarFace : Face
    {
        internal PlanarFace(XYZ origin, XYZ normal) { Origin = origin; FaceNormal = normal.Normalize(); }
        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
    }

    public static partial class HostObjectUtils
    {
        /// <summary>
        /// Stand-in: the side face of a straight wall, half its width off its location line; the exterior is on the
        /// left of the line's direction (Revit's Wall.Orientation for a wall that is not flipped).
        /// </summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
        {
            if (hostObject is not Wall wall || (wall.Location as LocationCurve)?.Curve is not Line line)
                return new List<Reference>();
            var exterior = XYZ.BasisZ.CrossProduct(line.Direction).Normalize();
            var normal = side == ShellLayerType.Exterior ? exterior : exterior.Negate();
            var face = new PlanarFace(line.Origin + normal * (wall.Width / 2), normal);
            return new List<Reference> { new Reference(wall, face) };
        }
    }

    public partial class Element
    {
        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id ? reference.GeometryObject : null;
    }

    public class SketchPlane : Element
    {
        private Plane _plane;
        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { _plane = plane });
        public Plane GetPlane() => _plane;
    }

    public partial class View
    {
        public SketchPlane SketchPlane { get; set; }
        public bool GetCategoryHidden(ElementId categoryId) => _hidden.Contains(categoryId);

        /// <summary>
        /// Stand-in: what the view shows is what it doesn't hide by category or element, and no
        /// view-specific element of another view.
        /// </summary>
        internal bool Shows(Element element) =>
            element is not ElementType && element is not View && (element.Category == null || !GetCategoryHidden(element.Category.Id))
            && !HiddenElements.Contains(element.Id) && (!element.ViewSpecific || element.OwnerViewId == Id);
    }

    public partial class FilteredElementCollector
    {
        /// <summary>The elements the view shows.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("Нет вида: " + viewId);
            _items = document.Elements.Where(view.Shows).ToList();
        }

        /// <summary>The elements of a loaded link that the host's view shows.</summary>
        public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
        {
            var view = hostDocument.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("Нет вида: " + viewId);
            var link = hostDocument.GetElement(linkId) as RevitLinkInstance;
            var linked = link?.GetLinkDocument() ?? throw new Exceptions.ArgumentException("Связь не загружена: " + linkId);
            _items = view.Shows(link) ? linked.Elements.Where(view.Shows).ToList() : new List<Element>();
        }
    }

    public class DimensionSegment
    {
        internal DimensionSegment(double value) { Value = value; }
        public double? Value { get; }
    }

    public class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> _items;
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Dimension
    {
        public View View { get; internal set; }
        public ReferenceArray References { get; internal set; }

        /// <summary>As in Revit: empty for a dimension of one segment, whose measure is Value.</summary>
        public DimensionSegmentArray Segments { get; internal set; }
        public double? Value { get; internal set; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// Stand-in: a linear dimension along the line. Each reference (a line, a planar face or a grid as a whole,
        /// perhaps through a link) must stand square to the line, as Revit needs; each segment measures the distance
        /// along the line between two references in the array's order.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (view == null || line == null || references == null || references.Size < 2)
                throw new Exceptions.ArgumentException("Для размера нужны вид, линия и хотя бы две ссылки.");
            var along = line.Direction;
            var positions = references.Cast<Reference>().Select(r => (Position(r, along) - line.Origin).DotProduct(along)).ToList();
            var segments = positions.Skip(1).Select((p, i) => new DimensionSegment(Math.Abs(p - positions[i]))).ToList();
            var dimension = new Dimension
            {
                View = view,
                References = references,
                Segments = new DimensionSegmentArray(segments.Count > 1 ? segments : new List<DimensionSegment>()),
                Value = segments.Count == 1 ? segments[0].Value : null
            };
            dimension.DependsOn.AddRange(references.Cast<Reference>().Select(r => r.ElementId).Distinct());
            return Owner.Add(dimension);
        }

        /// <summary>A point of the reference in the host's coordinates, once it is found square to the line.</summary>
        private XYZ Position(Reference reference, XYZ along)
        {
            var transform = reference.LinkTransform ?? Transform.Identity;
            var element = reference.LinkedElementId != ElementId.InvalidElementId
                ? (Owner.GetElement(reference.ElementId) as RevitLinkInstance)?.GetLinkDocument()?.GetElement(reference.LinkedElementId)
                : Owner.GetElement(reference.ElementId);
            // A family instance as a whole is measured at its origin, whichever way the line runs.
            if (reference.GeometryObject == null && element is FamilyInstance { Location: LocationPoint origin })
                return transform.OfPoint(origin.Point);
            var geometry = reference.GeometryObject ?? (element as Grid)?.Curve;
            var square = geometry switch
            {
                Line l => Math.Abs(transform.OfVector(l.Direction).DotProduct(along)) < 1e-6,
                PlanarFace f => transform.OfVector(f.FaceNormal).CrossProduct(along).GetLength() < 1e-6,
                _ => throw new Exceptions.ArgumentException("Ссылка не годится для размера: " + reference.ElementId)
            };
            if (!square)
                throw new Exceptions.ArgumentException("Ссылка не перпендикулярна линии размера: " + reference.ElementId);
            return transform.OfPoint(geometry is PlanarFace face ? face.Origin : ((Line)geometry).Origin);
        }
    }
}
