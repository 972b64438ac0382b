// Stand-in for the Revit API (Autodesk.Revit.DB): geometry values with their arithmetic done for real
// (points and vectors, transforms, lines, planes), references to elements and to their geometry,
// and the geometry, location and box an element hands out, as the host sets them.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);

        public XYZ Multiply(double k) => this * k;
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public bool IsZeroLength() => GetLength() < 1e-9;

        /// <summary>A zero vector stays zero.</summary>
        public XYZ Normalize() => IsZeroLength() ? Zero : this / GetLength();

        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);
        public bool IsAlmostEqualTo(XYZ other, double tolerance) => other != null && DistanceTo(other) <= tolerance;

        public override string ToString() => FormattableString.Invariant($"({X:0.######}, {Y:0.######}, {Z:0.######})");
    }

    /// <summary>Origin and three basis vectors; Inverse assumes orthonormal bases, as Revit's rigid transforms are.</summary>
    public partial class Transform
    {
        public static Transform Identity => new Transform();

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        public Transform Inverse
        {
            get
            {
                var x = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var inverse = new Transform { BasisX = x, BasisY = y, BasisZ = z };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public abstract class GeometryObject { }

    public abstract partial class Curve : GeometryObject
    {
        /// <summary>Set when the curve comes from an element's geometry with references computed.</summary>
        public Reference Reference { get; internal set; }
        public abstract XYZ GetEndPoint(int index);
        public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;

        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            if (start.DistanceTo(end) < 1e-9)
                throw new Exceptions.ArgumentException("Точки совпадают: отрезок нулевой длины.");
            return new Line(start, end);
        }

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
        public XYZ Normal { get; }
        public XYZ Origin { get; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An element, or one piece of its geometry (stand-in: GeometryObject), perhaps inside a link.</summary>
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }

        internal Reference(Element element, GeometryObject geometry) : this(element) { GeometryObject = geometry; }

        public ElementId ElementId { get; private set; }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: the geometry the reference stands for; null for the element as a whole.</summary>
        public GeometryObject GeometryObject { get; }

        /// <summary>Stand-in: for a link reference, the link instance's transform.</summary>
        public Transform LinkTransform { get; private set; }

        public Reference CreateLinkReference(RevitLinkInstance link) => new Reference(link, GeometryObject)
        {
            LinkedElementId = ElementId,
            LinkTransform = link.Transform
        };
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public void Append(Reference reference) => _items.Add(reference);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class Location { }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
    }

    public partial class Element
    {
        /// <summary>Stand-in: where the element stands, as the host sets it.</summary>
        public Location Location { get; set; }

        /// <summary>Stand-in: the element's geometry, as the host sets it.</summary>
        public List<GeometryObject> Geometry { get; } = new List<GeometryObject>();

        /// <summary>Stand-in: the element's box, as the host sets it; the same in every view.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public bool Pinned { get; set; }

        /// <summary>With ComputeReferences each curve carries a reference to itself on this element.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            if (options?.ComputeReferences == true)
                foreach (var curve in Geometry.OfType<Curve>())
                    curve.Reference ??= new Reference(this, curve);
            return Geometry.Count == 0 ? null : new GeometryElement(Geometry);
        }

        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
    }

    public partial class View
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public int Scale { get; set; } = 100;
        public BoundingBoxXYZ CropBox { get; set; }
    }

    public partial class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
    }

    public class ViewSection : View
    {
        public ViewSection() { ViewType = ViewType.Section; }
    }

    public partial class RevitLinkInstance
    {
        /// <summary>Stand-in: where the link is placed, as the host sets it.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => Transform;
    }

    public sealed partial class Document
    {
        private Creation.Document _create;

        public Creation.Document Create => _create ??= new Creation.Document(this);

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Stand-in: no model engine, nothing to regenerate.</summary>
        public void Regenerate() { }
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Stand-in: makes elements and adds them to its document.</summary>
    public partial class Document
    {
        internal Document(DB.Document document) { Owner = document; }
        internal DB.Document Owner { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    /// <summary>The user pressed Esc during a pick.</summary>
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
