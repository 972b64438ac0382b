// Stand-in for the Revit API (Autodesk.Revit.DB) parts of check 3D views: view names unique per kind, display style and detail level, section boxes, templates made from a view, category, filter and workset settings kept on a view, parameter filters and their string rules, filterable parameters and their labels, shared parameter elements, fill patterns, worksets, outlines that grow and meet.

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { HLR = 1, FlatColors = 6 }

    public enum WorksetVisibility { Visible, Hidden }

    public sealed partial class ElementId
    {
        public ElementId(BuiltInParameter parameterId) : this((long)parameterId) { }
    }

    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly Dictionary<ElementId, bool> _filterVisibility = new Dictionary<ElementId, bool>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        /// <summary>As in Revit, a view's name is unique among the document's views of its kind (templates apart; sheets may share names).</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && ViewType != ViewType.DrawingSheet
                    && Document.Elements.OfType<View>().Any(v => v != this && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == value))
                    throw new Exceptions.ArgumentException("Имя вида уже занято: " + value);
                base.Name = value;
            }
        }

        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool AreAnnotationCategoriesHidden { get; set; }

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings) =>
            _categoryOverrides[categoryId] = overrideGraphicSettings;

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            _categoryOverrides.TryGetValue(categoryId, out var overrides) ? overrides : new OverrideGraphicSettings();

        public ICollection<ElementId> GetFilters() => _filters.ToList();

        /// <summary>A filter element of the document, once per view; it starts visible with no overrides.</summary>
        public void AddFilter(ElementId filterId)
        {
            if (Document?.GetElement(filterId) is not ParameterFilterElement)
                throw new Exceptions.ArgumentException("Нет такого фильтра: " + filterId);
            if (_filters.Contains(filterId))
                throw new Exceptions.ArgumentException("Фильтр уже применён к виду: " + filterId);
            _filters.Add(filterId);
            _filterVisibility[filterId] = true;
        }

        public void RemoveFilter(ElementId filterId)
        {
            if (!_filters.Remove(filterId))
                throw new Exceptions.ArgumentException("Фильтр не применён к виду: " + filterId);
            _filterVisibility.Remove(filterId);
            _filterOverrides.Remove(filterId);
        }

        public void SetFilterVisibility(ElementId filterId, bool visibility) => _filterVisibility[Applied(filterId)] = visibility;

        public bool GetFilterVisibility(ElementId filterId) => _filterVisibility[Applied(filterId)];

        public void SetFilterOverrides(ElementId filterId, OverrideGraphicSettings overrides) => _filterOverrides[Applied(filterId)] = overrides;

        private ElementId Applied(ElementId filterId) => _filters.Contains(filterId)
            ? filterId
            : throw new Exceptions.ArgumentException("Фильтр не применён к виду: " + filterId);

        /// <summary>Stand-in: nothing is drawn, so workset visibility is not kept.</summary>
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible) { }

        /// <summary>A template of this view's kind that keeps its display, category visibility and overrides and its filters, named as the view.</summary>
        public View CreateViewTemplate()
        {
            if (IsTemplate)
                throw new Exceptions.InvalidOperationException("Вид уже является шаблоном.");
            var template = (View)Activator.CreateInstance(GetType());
            template.IsTemplate = true;
            template.ViewType = ViewType;
            template.Name = Name;
            template.DisplayStyle = DisplayStyle;
            template.DetailLevel = DetailLevel;
            template.AreAnnotationCategoriesHidden = AreAnnotationCategoriesHidden;
            template._hidden.UnionWith(_hidden);
            foreach (var pair in _categoryOverrides) template._categoryOverrides[pair.Key] = pair.Value;
            template._filters.AddRange(_filters);
            foreach (var pair in _filterVisibility) template._filterVisibility[pair.Key] = pair.Value;
            foreach (var pair in _filterOverrides) template._filterOverrides[pair.Key] = pair.Value;
            return Document.Add(template);
        }

        /// <summary>On a template, the parameters it leaves to its views; each must be one of its template parameters.</summary>
        public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet)
        {
            if (!IsTemplate)
                throw new Exceptions.InvalidOperationException("Вид не является шаблоном.");
            if (newSet.Any(id => !TemplateParameterIds.Contains(id)))
                throw new Exceptions.ArgumentException("Параметр не относится к шаблону.");
            NonControlledTemplateParameterIds.Clear();
            NonControlledTemplateParameterIds.AddRange(newSet);
        }
    }

    public partial class View3D
    {
        private BoundingBoxXYZ _sectionBox;

        /// <summary>Keeps a copy of the box (it must not be empty) and turns the section box on.</summary>
        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            if (boundingBox == null)
                throw new Exceptions.ArgumentException("Нет бокса сечения.");
            if (!(boundingBox.Min.X < boundingBox.Max.X && boundingBox.Min.Y < boundingBox.Max.Y && boundingBox.Min.Z < boundingBox.Max.Z))
                throw new Exceptions.ArgumentException("Бокс сечения пуст.");
            _sectionBox = Copy(boundingBox);
            IsSectionBoxActive = true;
        }

        /// <summary>A copy of the box last set; null before any (the stand-in has no model extents to start from).</summary>
        public BoundingBoxXYZ GetSectionBox() => _sectionBox == null ? null : Copy(_sectionBox);

        private static BoundingBoxXYZ Copy(BoundingBoxXYZ box) => new BoundingBoxXYZ
        {
            Min = box.Min,
            Max = box.Max,
            Transform = new Transform { Origin = box.Transform.Origin, BasisX = box.Transform.BasisX, BasisY = box.Transform.BasisY, BasisZ = box.Transform.BasisZ }
        };
    }

    public partial class OverrideGraphicSettings
    {
        public Color SurfaceForegroundPatternColor { get; private set; }

        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetCutBackgroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) => this;
        public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId fillPatternId) => this;
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) => this;
        public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId fillPatternId) => this;
    }

    public partial class Element
    {
        public IList<Parameter> GetOrderedParameters() => Parameters.OfType<Parameter>().ToList();
    }

    public partial class Parameter
    {
        private ElementId _id;

        /// <summary>A built-in parameter's id is its value; any other's is its parameter element's, as the host sets it.</summary>
        public ElementId Id
        {
            get => _id ?? (BuiltInParameter != BuiltInParameter.INVALID ? new ElementId((long)BuiltInParameter) : ElementId.InvalidElementId);
            set => _id = value;
        }
    }

    /// <summary>A shared parameter of the project; its definition is named as the element.</summary>
    public class SharedParameterElement : Element
    {
        public Definition GetDefinition() => new Definition(Name);
    }

    public static class LabelUtils
    {
        /// <summary>Stand-in: no localised labels; a parameter the stand-in names is labelled with that name, any other value is refused as invalid.</summary>
        public static string GetLabelFor(BuiltInParameter builtInParameter) =>
            builtInParameter != BuiltInParameter.INVALID && Enum.IsDefined(builtInParameter)
                ? builtInParameter.ToString()
                : throw new Exceptions.ArgumentException("Нет такого встроенного параметра: " + (long)builtInParameter);
    }

    public partial class FilteredElementCollector
    {
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { _items = _items.Where(e => e.Category?.Id == categoryId); return this; }
        public Element FirstElement() => _items.FirstOrDefault();
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categoryIds;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories.Select(c => new ElementId(c)).ToList()) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _categoryIds = new HashSet<ElementId>(categoryIds); }
        public override bool PassesFilter(Element element) => element.Category != null && _categoryIds.Contains(element.Category.Id);
    }

    public class LogicalAndFilter : ElementFilter
    {
        internal readonly ElementFilter First, Second;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { First = filter1; Second = filter2; }
        public override bool PassesFilter(Element element) => First.PassesFilter(element) && Second.PassesFilter(element);
    }

    /// <summary>A rule on one parameter's string value; an element that has the parameter neither itself nor by its type fails it.</summary>
    public class FilterRule
    {
        private readonly Func<string, bool> _test;

        internal FilterRule(ElementId parameterId, Func<string, bool> test) { ParameterId = parameterId; _test = test; }

        internal ElementId ParameterId { get; }

        internal bool ElementPasses(Element element)
        {
            var parameter = Find(element) ?? Find(element.Document?.GetElement(element.GetTypeId()));
            return parameter != null && _test(parameter.AsString() ?? "");
        }

        private Parameter Find(Element element) => element?.Parameters.OfType<Parameter>().FirstOrDefault(p => p.Id == ParameterId);
    }

    public static partial class ParameterFilterRuleFactory
    {
        /// <summary>Passes a value that doesn't hold the text, case aside.</summary>
        public static FilterRule CreateNotContainsRule(ElementId parameter, string value) =>
            new FilterRule(parameter, s => s.IndexOf(value, StringComparison.OrdinalIgnoreCase) < 0);
    }

    public class ElementParameterFilter : ElementFilter
    {
        internal readonly FilterRule Rule;
        public ElementParameterFilter(FilterRule rule) { Rule = rule; }
        public override bool PassesFilter(Element element) => Rule.ElementPasses(element);
    }

    public static class ParameterFilterUtilities
    {
        /// <summary>
        /// Stand-in: no category definitions, so a category's filterable parameters are those its elements in the
        /// document carry, themselves or by their types; in common are those of every category given.
        /// </summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories)
        {
            HashSet<ElementId> common = null;
            foreach (var categoryId in categories)
            {
                var ids = document.Elements
                    .Where(e => e is not ElementType && e.Category?.Id == categoryId)
                    .SelectMany(e => e.Parameters.OfType<Parameter>().Concat(document.GetElement(e.GetTypeId())?.Parameters.OfType<Parameter>() ?? Enumerable.Empty<Parameter>()))
                    .Select(p => p.Id)
                    .Where(id => id != ElementId.InvalidElementId);
                if (common == null) common = new HashSet<ElementId>(ids);
                else common.IntersectWith(ids);
            }
            return common?.ToList() ?? new List<ElementId>();
        }

        internal static IEnumerable<ElementId> RuleParameters(ElementFilter filter) => filter switch
        {
            ElementParameterFilter parameterFilter => new[] { parameterFilter.Rule.ParameterId },
            LogicalAndFilter and => RuleParameters(and.First).Concat(RuleParameters(and.Second)),
            _ => Enumerable.Empty<ElementId>()
        };
    }

    /// <summary>A named view filter: its categories and its rules, whose parameters must be filterable in all of them.</summary>
    public class ParameterFilterElement : Element
    {
        private List<ElementId> _categories = new List<ElementId>();
        private ElementFilter _filter;

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (!IsNameUnique(document, name))
                throw new Exceptions.ArgumentException("Фильтр с таким именем уже есть: " + name);
            var filter = new ParameterFilterElement { Name = name };
            filter.SetCategories(categories);
            Check(document, filter._categories, elementFilter);
            filter._filter = elementFilter;
            return document.Add(filter);
        }

        public static bool IsNameUnique(Document document, string name) =>
            !document.Elements.OfType<ParameterFilterElement>().Any(f => f.Name == name);

        public void SetCategories(ICollection<ElementId> categories)
        {
            if (categories == null || categories.Count == 0)
                throw new Exceptions.ArgumentException("У фильтра нет категорий.");
            _categories = categories.Distinct().ToList();
        }

        public ElementFilter GetElementFilter() => _filter;

        public bool SetElementFilter(ElementFilter elementFilter)
        {
            Check(Document, _categories, elementFilter);
            _filter = elementFilter;
            return true;
        }

        private static void Check(Document document, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            var filterable = ParameterFilterUtilities.GetFilterableParametersInCommon(document, categories);
            if (ParameterFilterUtilities.RuleParameters(elementFilter).Any(id => !filterable.Contains(id)))
                throw new Exceptions.ArgumentException("Параметр правила не фильтруется во всех категориях фильтра.");
        }
    }

    public class FillPattern
    {
        public FillPattern(string name, bool isSolidFill) { Name = name; IsSolidFill = isSolidFill; }
        public string Name { get; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private FillPattern _pattern;

        public static FillPatternElement Create(Document document, FillPattern fillPattern) =>
            document.Add(new FillPatternElement { Name = fillPattern.Name, _pattern = fillPattern });

        public FillPattern GetFillPattern() => _pattern;
    }

    public class Workset
    {
        private Workset() { }
        public WorksetId Id { get; }
        public string Name { get; }
    }

    /// <summary>Stand-in: the model holds no user worksets.</summary>
    public class FilteredWorksetCollector
    {
        public FilteredWorksetCollector(Document document) { }
        public IList<Workset> ToWorksets() => new List<Workset>();
    }

    public partial class Grid
    {
        /// <summary>Stand-in: no model extents; a grid reaches as far as its curve already.</summary>
        public void Maximize3DExtents() { }
    }

    public abstract partial class Curve
    {
        /// <summary>The stand-in's curves are straight: their end points.</summary>
        public IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    public partial class Outline
    {
        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        /// <summary>Whether the boxes overlap, or lie no farther apart than the tolerance (touching counts).</summary>
        public bool Intersects(Outline outline, double tolerance) =>
            MinimumPoint.X <= outline.MaximumPoint.X + tolerance && outline.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= outline.MaximumPoint.Y + tolerance && outline.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= outline.MaximumPoint.Z + tolerance && outline.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }
}
