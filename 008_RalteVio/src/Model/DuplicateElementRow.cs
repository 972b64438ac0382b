using Autodesk.Revit.DB;
using RalteVio.Services;

namespace RalteVio.Model
{
    /// <summary>
    /// One later copy found by the duplicate search: the element kept as the original (the lowest id
    /// of its group) and the copy, with the copy's category and family/type text.
    /// </summary>
    public sealed class DuplicateElementRow
    {
        public ElementId OriginalId { get; set; }
        public ElementId DuplicateId { get; set; }
        public string Category { get; set; }
        public string FamilyAndType { get; set; }

        public long OriginalIdValue => RevitElementId.Long(OriginalId);
        public long DuplicateIdValue => RevitElementId.Long(DuplicateId);
    }
}
