/*
 * Lists a document's Revit link instances, keeping only those whose linked document is loaded.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalteVio.Services
{
    /// <summary>The Revit links of a model whose documents are loaded.</summary>
    public sealed class LinkedModelService
    {
        public List<RevitLinkInstance> GetLoadedLinks(Document document)
        {
            // A link whose GetLinkDocument returns null is unloaded and is left out.
            return new FilteredElementCollector(document)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(link => link.GetLinkDocument() != null)
                .ToList();
        }
    }
}
