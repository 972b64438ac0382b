// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices.Filters): the clip boundary
// of a block reference, kept as given (nothing is drawn, so nothing is cut).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices.Filters;

public sealed class SpatialFilter : DBObject
{
    public SpatialFilterDefinition Definition { get; set; } = null!;
}

public sealed class SpatialFilterDefinition
{
    private readonly Point2dCollection _points;

    /// <summary>Only the boundary is kept: the normal, elevation and clip planes stay unused here.</summary>
    public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled) => _points = points;

    public Point2dCollection GetPoints() => _points;
}
