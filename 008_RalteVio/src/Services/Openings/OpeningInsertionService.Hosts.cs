using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Services.Openings;

internal sealed partial class OpeningInsertionService
{
    /// <summary>
    /// Candidate hosts of one task: the walls and floors of this model whose boxes meet the task's box in this
    /// model's coordinates (a 400 mm cube round the point when the task has no box). When none does, the two
    /// nearest walls or floors within 400 mm of the point; an empty list means no host.
    /// </summary>
    private List<Element> FindHosts(XYZ point, BoundingBoxXYZ bbox)
    {
        var reach = UnitUtils.ConvertToInternalUnits(400, UnitTypeId.Millimeters);
        var outline = bbox != null
            ? new Outline(bbox.Min, bbox.Max)
            : new Outline(point - new XYZ(reach, reach, reach), point + new XYZ(reach, reach, reach));

        var hosts = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).WherePasses(new BoundingBoxIntersectsFilter(outline)).ToElements()
            .Concat(new FilteredElementCollector(_doc).OfClass(typeof(Floor)).WherePasses(new BoundingBoxIntersectsFilter(outline)).ToElements())
            .ToList();

        return hosts.Count > 0 ? hosts : FindNearestHosts(point, reach);
    }
}
