using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RalteVio.Model;

namespace RalteVio.Services;

/// <summary>
/// The walls and floor slabs of the loaded links, placed in host coordinates. Walls are the ones LinkedWallIndex
/// holds, under its keys and found by its boundary match; the floors outline the building for
/// BuildingFootprintService.
/// </summary>
public class LinkedGeometryIndex
{
    private readonly LinkedWallIndex _walls;

    public IReadOnlyList<LinkedFloorGeometryInfo> Floors { get; }

    public LinkedGeometryIndex(Document hostDocument, ExteriorWallTypeSettings settings)
    {
        _walls = new LinkedWallIndex(hostDocument, settings);
        var levelNormalizer = new LevelNormalizationService();
        Floors = _walls.Links
            .SelectMany(link => new FilteredElementCollector(link.GetLinkDocument())
                .OfClass(typeof(Floor))
                .WhereElementIsNotElementType()
                .OfType<Floor>()
                .Select(floor => new LinkedFloorGeometryInfo
                {
                    Link = link,
                    LinkDocument = link.GetLinkDocument(),
                    ToHost = link.GetTotalTransform() ?? Transform.Identity,
                    Floor = floor,
                    GlobalKey = link.UniqueId + ":" + floor.UniqueId,
                    NormalizedLevelName = levelNormalizer.NormalizeLevelName(floor.Document.GetElement(floor.LevelId)?.Name)
                }))
            .ToList();
    }

    /// <summary>The linked wall under its LinkedWallIndex key, with its location line in host coordinates; null if none.</summary>
    public LinkedWallGeometryInfo GetWall(string globalKey)
    {
        var wall = _walls.GetWall(globalKey);
        if (wall == null)
            return null;
        var toHost = _walls.GetToHost(globalKey);
        return new LinkedWallGeometryInfo
        {
            Link = _walls.GetLink(globalKey),
            Wall = wall,
            GlobalKey = globalKey,
            LinkedWallUniqueId = wall.UniqueId,
            LinkedWallTypeName = wall.WallType?.Name,
            HostCurve = (wall.Location as LocationCurve)?.Curve?.CreateTransformed(toHost),
            WidthFeet = wall.Width
        };
    }

    /// <summary>The linked wall the room's boundary curve runs along (LinkedWallIndex.FindByBoundary); null if none.</summary>
    public LinkedWallGeometryMatch FindWallByBoundary(Curve boundaryCurve, Room room, RevitLinkInstance preferredLink = null)
    {
        var match = _walls.FindByBoundary(boundaryCurve, room, preferredLink);
        return match == null ? null : new LinkedWallGeometryMatch { Wall = GetWall(match.Key), OverlapLengthFeet = match.OverlapLengthFeet };
    }

    /// <summary>The curve as straight pieces (LinkedWallIndex.ToLines); none for no curve.</summary>
    public static List<Line> ToLines(Curve curve) => curve == null ? new List<Line>() : LinkedWallIndex.ToLines(curve);
}

/// <summary>A wall of a loaded link: its location line in host coordinates, its thickness in feet.</summary>
public class LinkedWallGeometryInfo
{
    public RevitLinkInstance Link { get; set; }
    public Wall Wall { get; set; }
    public string GlobalKey { get; set; }
    public string LinkedWallUniqueId { get; set; }
    public string LinkedWallTypeName { get; set; }
    public Curve HostCurve { get; set; }
    public double WidthFeet { get; set; }
}

/// <summary>The linked wall a boundary curve runs along, and the length they share in feet.</summary>
public class LinkedWallGeometryMatch
{
    public LinkedWallGeometryInfo Wall { get; set; }
    public double OverlapLengthFeet { get; set; }
}
