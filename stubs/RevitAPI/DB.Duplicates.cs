// Stand-in for the Revit API (Autodesk.Revit.DB, .Mechanical, .Structure) parts the duplicate search reads and acts with: wall types and heights, the element kinds it leaves out, nested family instances, a point's rotation, box solids (volume, area, faces, edges, centroid), points and instance transforms in geometry, temporary isolation on a view, rebar.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public partial class WallType : ElementType
    {
        /// <summary>Stand-in: the type's thickness, as the host sets it.</summary>
        public double Width { get; set; }
    }

    public partial class Wall
    {
        public WallType WallType => Document.GetElement(GetTypeId()) as WallType;
    }

    public class RoofBase : HostObject { }
    public class AnnotationSymbol : FamilyInstance { }
    public class PointCloudInstance : Element { }
    public class ImageInstance : Element { }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in: the instance this one is nested in, as the host sets it; null for an instance of its own.</summary>
        public Element SuperComponent { get; set; }
    }

    public partial class LocationPoint
    {
        /// <summary>Stand-in: the turn about the point's vertical axis, in radians, as the host sets it.</summary>
        public double Rotation { get; set; }
    }

    public class Edge : GeometryObject
    {
        internal Edge() { }
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items;
        internal EdgeArray(IEnumerable<Edge> edges) { _items = edges.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Solid
    {
        private readonly XYZ _min, _max;

        /// <summary>
        /// Stand-in: a box between two corners, square to the axes; its volume, area, six faces, twelve edges and
        /// centroid are the box's. A solid made of faces alone has no volume and no edges.
        /// </summary>
        public Solid(XYZ min, XYZ max)
        {
            _min = new XYZ(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            _max = new XYZ(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
            var centre = (_min + _max) * 0.5;
            var half = (_max - _min) * 0.5;
            Faces = new FaceArray(new[] { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ }
                .SelectMany(axis => new[] { axis, axis.Negate() })
                .Select(normal => (Face)new PlanarFace(centre + new XYZ(normal.X * half.X, normal.Y * half.Y, normal.Z * half.Z), normal)));
            Edges = new EdgeArray(Enumerable.Range(0, 12).Select(_ => new Edge()));
        }

        public EdgeArray Edges { get; } = new EdgeArray(Array.Empty<Edge>());

        private XYZ Size => _min == null ? XYZ.Zero : _max - _min;

        public double Volume => _parts?.Sum(p => p.Volume) ?? Size.X * Size.Y * Size.Z;

        public double SurfaceArea => 2 * (Size.X * Size.Y + Size.Y * Size.Z + Size.Z * Size.X);

        public XYZ ComputeCentroid() => _parts != null ? PartsCentroid() : _min != null
            ? (_min + _max) * 0.5
            : throw new Exceptions.InvalidOperationException("У тела нет объёма.");
    }

    public class Point : GeometryObject
    {
        private Point(XYZ coord) { Coord = coord; }
        public XYZ Coord { get; }
    }

    public partial class GeometryInstance
    {
        /// <summary>Stand-in: the instance's geometry is given in the model's coordinates, so its transform is the identity.</summary>
        public Transform Transform => Transform.Identity;

        /// <summary>The symbol's geometry, which under the identity transform is the instance's own.</summary>
        public GeometryElement GetSymbolGeometry() => new GeometryElement(_objects);
    }

    public partial class View
    {
        /// <summary>Stand-in: the elements the view last isolated temporarily, for the host to read; empty when none.</summary>
        public ICollection<ElementId> TemporaryIsolatedElementIds { get; private set; } = new List<ElementId>();

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new Exceptions.ArgumentException("Нет элементов для изоляции.");
            TemporaryIsolatedElementIds = elementIds.ToList();
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Zone : Element { }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum MultiplanarOption { IncludeAllMultiplanarCurves }

    /// <summary>Stand-in: a rebar set of the Rebar category, its host and its bars' centre lines.</summary>
    public class Rebar : Element
    {
        public Rebar() { Category = Category.GetCategory(null, BuiltInCategory.OST_Rebar); }

        /// <summary>Stand-in: the element the rebar is placed in, as the host sets it.</summary>
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: the centre lines of the bar at each position, in model coordinates, as the host sets them; null where a position has no bar.</summary>
        public List<IList<Curve>> Bars { get; } = new List<IList<Curve>>();

        public ElementId GetHostId() => HostId;

        public int NumberOfBarPositions => Bars.Count;

        public bool DoesBarExistAtPosition(int barPosition) => Bars[barPosition] != null;

        /// <summary>The bar's centre lines; the stand-in's bars have no hooks or bends to leave out.</summary>
        public IList<Curve> GetTransformedCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex) =>
            Bars[barPositionIndex]?.ToList() ?? throw new Exceptions.ArgumentException("На позиции нет стержня.");
    }
}
