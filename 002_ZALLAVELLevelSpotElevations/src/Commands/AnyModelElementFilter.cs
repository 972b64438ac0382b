/*
 * Decides which elements an interactive Revit pick may accept. It allows categorised model
 * elements and refuses views, dimensions, text notes, tags, annotation categories, and the
 * DirectShape and curve elements that the spot command reports as its own hosts.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace RalteVio.Commands;

/// <summary>
/// Фильтр выбора элементов модели: исключает виды, аннотации и служебные элементы размещённых отметок.
/// </summary>
internal sealed class AnyModelElementFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        // Elements without a category are refused early, since the category checks below need one.
        if (elem == null || elem is View || elem.Category == null) return false;
        if (elem is Dimension || elem is TextNote || elem is IndependentTag) return false;

        var existing = elem as DirectShape;
        // DirectShapes and curve elements are refused only when the command's IsSpotHost or
        // IsSpotHostLine check says so.
        if (existing != null && PlaceLevelSpotElevationsCommand.IsSpotHost(existing)) return false;

        var hostLine = elem as CurveElement;
        if (hostLine != null && PlaceLevelSpotElevationsCommand.IsSpotHostLine(hostLine)) return false;

        // If reading BuiltInCategory throws, the empty catch falls through and the element stays
        // selectable.
        try
        {
            var bic = elem.Category.BuiltInCategory;
            if (bic == BuiltInCategory.OST_SpotElevations || bic == BuiltInCategory.OST_TextNotes
                || bic == BuiltInCategory.OST_GenericAnnotation || bic == BuiltInCategory.OST_Dimensions)
            {
                return false;
            }
        }
        catch
        {
            // Категория недоступна — оставляем элемент выбираемым.
        }

        return true;
    }

    /// <summary>
    /// Every reference is accepted, so filtering happens only per element.
    /// </summary>
    public bool AllowReference(Reference reference, XYZ position) => true;
}
