/*
 * Mutable record that pairs one element with its owning document, transform, identity, category,
 * bounding box and solid, with IsAr flagging whether it counts as AR.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Services.ArKjReport;

internal sealed class ArKjElementGeometry
{
    public Element Element { get; set; }
    public Document OwnerDocument { get; set; }
    public Transform Transform { get; set; }
    public bool IsAr { get; set; }
    public BuiltInCategory Category { get; set; }
    public string CategoryName { get; set; }
    public string UniqueId { get; set; }
    public long ElementId { get; set; }
    public BoundingBoxXYZ BoundingBox { get; set; }
    public Solid Solid { get; set; }
}
