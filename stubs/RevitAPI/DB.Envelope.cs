// Stand-in for the Revit API (Autodesk.Revit.DB, .Architecture) parts the heat-loss envelope detection reads: room boundary segments and the point-in-room test, the inserts of a wall, curve transforms, evaluation and offsets, family names of types, and floor sketches.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    /// <summary>
    /// One piece of a room's boundary and the element that bounds it: a wall of the room's own model; for a wall
    /// of a link, the link instance, with the wall's id in the linked model as LinkElementId.
    /// </summary>
    public class BoundarySegment
    {
        private readonly Curve _curve;

        /// <summary>Stand-in: made by the host, as Revit makes them from the bounding elements.</summary>
        public BoundarySegment(Curve curve, ElementId elementId, ElementId linkElementId = null)
        {
            _curve = curve;
            ElementId = elementId ?? ElementId.InvalidElementId;
            LinkElementId = linkElementId ?? ElementId.InvalidElementId;
        }

        public ElementId ElementId { get; }
        public ElementId LinkElementId { get; }
        public Curve GetCurve() => _curve;
    }

    public abstract partial class Curve
    {
        /// <summary>The stand-in's curves are straight: the transformed line.</summary>
        public Curve CreateTransformed(Transform transform) =>
            Line.CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)));

        /// <summary>The point at a parameter from 0 to 1 when normalized, else at that length from the start.</summary>
        public XYZ Evaluate(double parameter, bool normalized)
        {
            var start = GetEndPoint(0);
            var along = GetEndPoint(1) - start;
            return start + along * (normalized ? parameter : parameter / along.GetLength());
        }

        /// <summary>The line moved by the distance to the side of its direction × the reference vector.</summary>
        public Curve CreateOffset(double offsetDist, XYZ referenceVector)
        {
            var side = (GetEndPoint(1) - GetEndPoint(0)).CrossProduct(referenceVector).Normalize();
            if (side.IsZeroLength())
                throw new Exceptions.ArgumentException("Опорный вектор параллелен кривой.");
            return Line.CreateBound(GetEndPoint(0) + side * offsetDist, GetEndPoint(1) + side * offsetDist);
        }
    }

    public partial class Wall
    {
        /// <summary>
        /// The family instances (windows, doors, panels) placed in this wall. Stand-in: there are no rectangular
        /// openings, shadows or embedded walls, so the flags change nothing.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.OfType<FamilyInstance>().Where(i => i.Host == this).Select(i => i.Id).ToList();
    }

    public partial class ElementType
    {
        /// <summary>A family type's family name; a system type (a wall type) names none here.</summary>
        public string FamilyName => (this as FamilySymbol)?.Family?.Name ?? "";
    }

    public partial class Floor
    {
        /// <summary>Stand-in: the floor's sketch, as the host sets it; none by default.</summary>
        public ElementId SketchId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>Stand-in: a sketch and its profile, as the host sets them.</summary>
    public class Sketch : Element
    {
        public CurveArrArray Profile { get; } = new CurveArrArray();
    }

    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> _items = new List<Curve>();
        public void Append(Curve curve) => _items.Add(curve);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _items = new List<CurveArray>();
        public void Append(CurveArray curveArray) => _items.Add(curveArray);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        /// <summary>Stand-in: the room's boundary loops (the outer one first), as the host sets them.</summary>
        public List<IList<BoundarySegment>> Boundary { get; } = new List<IList<BoundarySegment>>();

        /// <summary>Stand-in: the loops the host set, whatever the boundary location asked for; none for an unplaced room.</summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Boundary.Select(loop => (IList<BoundarySegment>)loop.ToList()).ToList();

        /// <summary>
        /// Inside the boundary in plan (its loops taken even-odd, so inner loops are holes) and from the boundary's
        /// height up the room's height (volume over area; a room with no volume is flat).
        /// </summary>
        public bool IsPointInRoom(XYZ point)
        {
            var segments = Boundary.SelectMany(loop => loop).Select(s => s.GetCurve()).ToList();
            if (segments.Count == 0)
                return false;
            var bottom = segments[0].GetEndPoint(0).Z;
            var height = UnboundedHeight;
            if (point.Z < bottom - 1e-6 || point.Z > bottom + height + 1e-6)
                return false;
            var inside = false;
            foreach (var curve in segments)
            {
                XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                    inside = !inside;
            }
            return inside;
        }
    }
}
