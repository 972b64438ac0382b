/*
 * Pairs a file path with its Revit external file reference kind.
 */
using Autodesk.Revit.DB;

namespace ObsaNia
{
    public sealed class ExternalSource
    {
        public string Path { get; set; }
        public ExternalFileReferenceType Type { get; set; }
    }
}
