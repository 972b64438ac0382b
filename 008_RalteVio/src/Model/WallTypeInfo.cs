/*
 * Holds one wall type's name, Revit element id, family or category label, instance count and a
 * selection flag.
 */
using Autodesk.Revit.DB;

namespace RalteVio.Model
{
    public class WallTypeInfo
    {
        public string TypeName { get; set; }
        public ElementId TypeId { get; set; }
        public string FamilyOrCategory { get; set; }
        public int InstanceCount { get; set; }
        public bool IsSelected { get; set; }
    }
}
