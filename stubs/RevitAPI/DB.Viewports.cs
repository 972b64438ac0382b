// Stand-in for the Revit API (Autodesk.Revit.DB) parts of views placed on sheets: UV values, a view's outline on paper, viewports with their box centre, rotation and title, schedule sheet instances.
namespace Autodesk.Revit.DB
{
    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public partial class View
    {
        /// <summary>
        /// Stand-in: the view's extent on paper (feet), along RightDirection and UpDirection from Origin: the crop
        /// box's corners (through its transform) over Scale. With no crop box (the stand-in has no model extents)
        /// it is the origin alone.
        /// </summary>
        public BoundingBoxUV Outline
        {
            get
            {
                if (CropBox == null) return new BoundingBoxUV(0, 0, 0, 0);
                var (min, max, t) = (CropBox.Min, CropBox.Max, CropBox.Transform ?? Transform.Identity);
                var corners = new[] { new XYZ(min.X, min.Y, min.Z), new XYZ(max.X, min.Y, min.Z), new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y, min.Z) }
                    .Select(c => t.OfPoint(c) - Origin)
                    .Select(r => new UV(r.DotProduct(RightDirection) / Scale, r.DotProduct(UpDirection) / Scale))
                    .ToList();
                return new BoundingBoxUV(corners.Min(c => c.U), corners.Min(c => c.V), corners.Max(c => c.U), corners.Max(c => c.V));
            }
        }
    }

    /// <summary>
    /// Stand-in rule for where a view lands on its sheet: the viewport's box centre shows the centre of the view's
    /// Outline, and everything of the viewport (view, box, title) is turned by Rotation about that centre. A point
    /// (u, v) of the viewport's own frame (paper feet from the box centre; for a model point P,
    /// u = (P − Origin)·RightDirection / Scale − the outline's centre U, v likewise along UpDirection) is on the
    /// sheet at centre + (u, v) unturned, + (v, −u) Clockwise, + (−v, u) Counterclockwise.
    /// </summary>
    public partial class Viewport
    {
        private XYZ _boxCenter = XYZ.Zero;

        public ViewportRotation Rotation { get; set; }

        public XYZ GetBoxCenter() => _boxCenter;

        /// <summary>The box, its title and the view shown in it move together.</summary>
        public void SetBoxCenter(XYZ point) => _boxCenter = new XYZ(point.X, point.Y, 0);

        /// <summary>The title's start from the box's lower-left corner, in the viewport's own frame.</summary>
        public XYZ LabelOffset { get; set; } = XYZ.Zero;

        /// <summary>Stand-in: the length of the title's line, as the host sets it; 0 for a viewport shown without a title.</summary>
        public double LabelLineLength { get; set; }

        /// <summary>Stand-in: the title's line on the sheet, from its start along the viewport's own u axis.</summary>
        public Outline GetLabelOutline()
        {
            var outline = (Document.GetElement(ViewId) as View)?.Outline ?? new BoundingBoxUV(0, 0, 0, 0);
            var start = new XYZ(-(outline.Max.U - outline.Min.U) / 2 + LabelOffset.X, -(outline.Max.V - outline.Min.V) / 2 + LabelOffset.Y, 0);
            var a = _boxCenter + Turn(start);
            var b = _boxCenter + Turn(start + new XYZ(LabelLineLength, 0, 0));
            return new Outline(new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 0));
        }

        private XYZ Turn(XYZ p) => Rotation switch
        {
            ViewportRotation.Clockwise => new XYZ(p.Y, -p.X, 0),
            ViewportRotation.Counterclockwise => new XYZ(-p.Y, p.X, 0),
            _ => p
        };
    }

    public partial class ScheduleSheetInstance
    {
        /// <summary>The schedule's insertion point on its sheet (OwnerViewId).</summary>
        public XYZ Point { get; set; } = XYZ.Zero;
    }
}
