// Stand-in for the Revit API parts of link visibility: category kinds and the document's category list, category filters, datum curves in a view, view templates, temporary view modes, linked elements hidden in a host view, selection by references, views opened from the UI and the hide/unhide commands Revit runs once posted.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public partial class Category
    {
        private static readonly HashSet<BuiltInCategory> AnnotationCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Grids, BuiltInCategory.OST_GridHeads, BuiltInCategory.OST_Levels, BuiltInCategory.OST_LevelHeads,
            BuiltInCategory.OST_SpotElevations, BuiltInCategory.OST_SpotElevSymbols, BuiltInCategory.OST_TextNotes,
            BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_Dimensions
        };

        /// <summary>A subcategory is of its parent's kind; datums and view annotations are annotation categories, as in Revit.</summary>
        public CategoryType CategoryType =>
            Parent != null ? Parent.CategoryType
            : BuiltInCategory == BuiltInCategory.INVALID ? CategoryType.Internal
            : AnnotationCategories.Contains(BuiltInCategory) ? CategoryType.Annotation
            : CategoryType.Model;
    }

    /// <summary>As in Revit, every document has every built-in category; the list holds the top-level ones.</summary>
    public partial class Categories : IEnumerable
    {
        public IEnumerator GetEnumerator() => Enum.GetValues<BuiltInCategory>()
            .Where(c => c != BuiltInCategory.INVALID)
            .Select(c => Category.GetCategory(null, c))
            .GetEnumerator();
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;
        public ElementCategoryFilter(ElementId categoryId) { _categoryId = categoryId; }
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category)) { }
        public override bool PassesFilter(Element element) => element.Category != null && element.Category.Id == _categoryId;
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector WherePasses(ElementFilter filter) { _items = _items.Where(filter.PassesFilter); return this; }
        public IList<Element> ToElements() => _items.ToList();
    }

    public enum DatumExtentType { Model, ViewSpecific }

    /// <summary>Stand-in: a datum (grid or level) whose curves are its geometry, as the host sets it, in every view.</summary>
    public abstract class DatumPlane : Element
    {
        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view) => Geometry.OfType<Curve>().ToList();
    }

    public class TemporaryViewModes
    {
        public bool RevealHiddenElements { get; set; }
    }

    public partial class View
    {
        private TemporaryViewModes _temporaryViewModes;

        /// <summary>Linked elements hidden in this view: the link instance and the element's id in the linked model.</summary>
        internal HashSet<(ElementId Link, ElementId Element)> HiddenLinkElements { get; } = new HashSet<(ElementId, ElementId)>();

        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in: on a template, the parameters it can control and those it leaves to the view, as the host sets them.</summary>
        public List<ElementId> TemplateParameterIds { get; } = new List<ElementId>();
        public List<ElementId> NonControlledTemplateParameterIds { get; } = new List<ElementId>();

        public IList<ElementId> GetTemplateParameterIds() => TemplateParameterIds.ToList();
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() => NonControlledTemplateParameterIds.ToList();

        /// <summary>Views that show the model take graphic overrides; schedules and internal views don't.</summary>
        public bool AreGraphicsOverridesAllowed() => ViewType is not (ViewType.Schedule or ViewType.Internal or ViewType.Undefined);

        public TemporaryViewModes TemporaryViewModes => _temporaryViewModes ??= new TemporaryViewModes();

        /// <summary>Stand-in: the elements of the link instance that this view hides, by their ids in the linked model.</summary>
        public ICollection<ElementId> GetHiddenLinkElementIds(ElementId linkInstanceId) =>
            HiddenLinkElements.Where(h => h.Link == linkInstanceId).Select(h => h.Element).ToList();
    }

    public partial class BrowserOrganization
    {
        private static readonly ConditionalWeakTable<Document, BrowserOrganization> ForViews = new();

        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document document) => ForViews.GetOrCreateValue(document);
    }

    public static partial class ExternalFileUtils
    {
        public static bool IsExternalFileReference(Document document, ElementId elementId) =>
            document.GetElement(elementId)?.ExternalFileReference != null;

        public static ExternalFileReference GetExternalFileReference(Document document, ElementId elementId) =>
            document.GetElement(elementId)?.ExternalFileReference
            ?? throw new Exceptions.ArgumentException("Элемент не ссылается на внешний файл: " + elementId);
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public partial class UIDocument
    {
        /// <summary>Opens the view in the UI; as in Revit, it must be a view of this document and not a template.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate)
                    throw new Exceptions.ArgumentException("Вид нельзя открыть в этом документе.");
                Document.ActiveView = value;
            }
        }
    }

    public partial class UIApplication
    {
        /// <summary>Stand-in: the name Revit's "unhide elements" command is posted under (the first the suite looks up).</summary>
        public const string UnhideElementsCommandName = "ID_UNHIDE_ELEMENTS";

        private int _postedRun;

        /// <summary>
        /// Stand-in: does Revit's part once an event handler has returned: runs, in order, the posted commands
        /// not yet run on the active view with the current selection. Hide elements hides the selected elements
        /// (linked ones through their link's reference); unhide shows them again and, as in Revit, works only
        /// while the view reveals hidden elements. Other commands are left to the host.
        /// </summary>
        public void RunPostedCommands()
        {
            for (; _postedRun < PostedCommands.Count; _postedRun++)
            {
                var name = PostedCommands[_postedRun].Name;
                var hide = name == RevitCommandId.LookupPostableCommandId(PostableCommand.HideElements).Name;
                var view = ActiveUIDocument?.ActiveView;
                if (view == null || (!hide && (name != UnhideElementsCommandName || !view.TemporaryViewModes.RevealHiddenElements)))
                    continue;
                foreach (var reference in ActiveUIDocument.Selection.GetReferences())
                {
                    var linked = reference.LinkedElementId != ElementId.InvalidElementId;
                    if (linked && hide)
                        view.HiddenLinkElements.Add((reference.ElementId, reference.LinkedElementId));
                    else if (linked)
                        view.HiddenLinkElements.Remove((reference.ElementId, reference.LinkedElementId));
                    else if (hide)
                        view.HideElements(new[] { reference.ElementId });
                    else
                        view.UnhideElements(new[] { reference.ElementId });
                }
            }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs
    {
        /// <summary>Stand-in: the host raises Idling as it will.</summary>
        public void SetRaiseWithoutDelay() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public partial class Selection
    {
        private List<Reference> _references = new List<Reference>();
        private List<ElementId> _idsOfReferences;

        /// <summary>Selects what the references stand for, linked elements too; the element ids are the host's own elements.</summary>
        public void SetReferences(IList<Reference> references)
        {
            _references = references.ToList();
            _ids = _idsOfReferences = _references.Where(r => r.LinkedElementId == ElementId.InvalidElementId).Select(r => r.ElementId).Distinct().ToList();
        }

        /// <summary>The references last set, unless SetElementIds has replaced the selection since.</summary>
        public IList<Reference> GetReferences() => ReferenceEquals(_ids, _idsOfReferences)
            ? _references.ToList()
            : _ids.Select(id => new Reference(_document.GetElement(id))).ToList();
    }
}
