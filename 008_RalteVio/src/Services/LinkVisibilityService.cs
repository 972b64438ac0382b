/*
 * Gathers the views, loaded Revit links and link categories for a link visibility dialog, then
 * turns the chosen views, link types and categories into batches of link references per host view.
 * CollectViews lists host views that pass IsSupportedView. CollectLinks keeps one item per loaded
 * link type that is not hidden in at least one given view. CollectCategories merges top-level
 * categories from the linked documents by a stable key. CollectJobs walks each host view and each
 * non-hidden instance of the chosen types, resolves each category to elements in the linked
 * document, wraps them as link references, and splits each view's list into chunks of
 * ReferenceBatchSize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services;

internal static class LinkVisibilityService
{
    public const string DialogTitle = "Видимость связей";
    /// <summary>
    /// Upper bound on references per LinkVisibilityJob; CollectJobs splits one view's list into
    /// chunks of this size, so 950 references give jobs of 400, 400 and 150.
    /// </summary>
    public const int ReferenceBatchSize = 400;

    /// <summary>
    /// Picks one of three noun forms from the last two digits of the absolute count: 11 to 14 take
    /// the many form; otherwise a last digit of 1 takes one, 2 to 4 take few, and the rest take
    /// many. For 21 the remainder is 21 with last digit 1, so the one form; for 112 the remainder
    /// is 12, so many. The signed count itself is printed.
    /// </summary>
    public static string RuCount(int count, string one, string few, string many)
    {
        int abs = Math.Abs(count) % 100;
        int remnant = abs % 10;
        if (abs is >= 11 and <= 14)
            return $"{count} {many}";
        if (remnant == 1)
            return $"{count} {one}";
        if (remnant is >= 2 and <= 4)
            return $"{count} {few}";
        return $"{count} {many}";
    }

    /// <summary>
    /// Accepts only non-template views that allow graphics overrides and are plans, sections,
    /// elevations or 3D views; null yields false.
    /// </summary>
    public static bool IsSupportedView(View view)
    {
        if (view == null || view.IsTemplate || !view.AreGraphicsOverridesAllowed())
            return false;
        return view.ViewType is ViewType.FloorPlan
            or ViewType.CeilingPlan
            or ViewType.EngineeringPlan
            or ViewType.AreaPlan
            or ViewType.Section
            or ViewType.Elevation
            or ViewType.ThreeD;
    }

    /// <summary>
    /// Builds one item per supported view, with lowercased search text from the name, type label,
    /// browser folder path and template name. The active view is marked both current and selected
    /// and sorts first; the rest sort by browser path, then title, ignoring case.
    /// </summary>
    public static List<LinkVisibilityViewItem> CollectViews(Document document, View activeView)
    {
        var items = new List<LinkVisibilityViewItem>();
        BrowserOrganization organization = null;
        // On any failure the organization stays null, and ResolveBrowserPath then falls back to
        // the type label.
        try { organization = BrowserOrganization.GetCurrentBrowserOrganizationForViews(document); }
        catch { }

        foreach (var view in new FilteredElementCollector(document)
                     .OfClass(typeof(View))
                     .Cast<View>()
                     .Where(IsSupportedView))
        {
            bool templateControlled = IsRvtLinksControlledByTemplate(view, out View template);
            string templateName = template?.Name;
            string subtitle = ViewTypeLabel(view);
            string browserPath = ResolveBrowserPath(organization, view.Id, subtitle);
            bool isCurrent = activeView != null && view.Id == activeView.Id;
            // The hint shows the template name when the view has a template, else the type label.
            items.Add(new LinkVisibilityViewItem
            {
                View = view,
                ViewId = view.Id,
                Title = view.Name,
                Subtitle = subtitle,
                SearchText = $"{view.Name} {subtitle} {browserPath} {templateName ?? string.Empty}".ToLowerInvariant(),
                LinksControlledByTemplate = templateControlled,
                TemplateName = templateName,
                BrowserPath = browserPath,
                Hint = string.IsNullOrEmpty(templateName) ? subtitle : $"Шаблон: {templateName}",
                Kind = ViewKind(view),
                IsCurrent = isCurrent,
                IsSelected = isCurrent
            });
        }

        return items
            .OrderBy(item => item.IsCurrent ? 0 : 1)
            .ThenBy(item => item.BrowserPath, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns one item per loaded link type, counting its instances; a null or empty view list
    /// returns an empty result before anything is collected. An instance counts only if its type is
    /// loaded, its linked document is open, and it is not hidden in at least one of the views.
    /// </summary>
    public static List<LinkVisibilityLinkItem> CollectLinks(Document document, IList<View> views)
    {
        if (views == null || views.Count == 0)
            return new List<LinkVisibilityLinkItem>();

        var byType = new Dictionary<long, LinkVisibilityLinkItem>();
        foreach (var instance in new FilteredElementCollector(document)
                     .OfClass(typeof(RevitLinkInstance))
                     .Cast<RevitLinkInstance>())
        {
            if (document.GetElement(instance.GetTypeId()) is not RevitLinkType linkType
                || linkType.GetLinkedFileStatus() != LinkedFileStatus.Loaded)
                continue;

            var linkedDocument = instance.GetLinkDocument();
            if (linkedDocument == null || !IsVisibleOnAnyView(instance, views))
                continue;

            // Instances are grouped by type id, so a type with three qualifying instances yields
            // one item with InstanceCount 3 and a subtitle from LinkInstanceSubtitle; the first
            // instance leaves Subtitle null.
            long typeId = RevitElementId.Long(linkType.Id);
            if (byType.TryGetValue(typeId, out var existing))
            {
                existing.InstanceCount++;
                existing.Subtitle = LinkInstanceSubtitle(existing.InstanceCount);
                continue;
            }

            // The title is the file name without extension, falling back to the full name when
            // that is blank.
            string fileName = LinkFileName(linkType, linkedDocument);
            string title = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(title))
                title = fileName;

            byType[typeId] = new LinkVisibilityLinkItem
            {
                LinkType = linkType,
                LinkTypeId = linkType.Id,
                Title = title,
                InstanceCount = 1,
                Subtitle = null,
                SearchText = $"{title} {fileName} {linkedDocument.Title}".ToLowerInvariant()
            };
        }

        return byType.Values
            .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Merges category items across all given link types by StableKey with ordinal comparison, and
    /// the first item seen for a key wins. Types without a loaded instance are skipped, and a null
    /// list gives an empty result. Model categories sort before annotation ones, since false orders
    /// before true, then by title.
    /// </summary>
    public static List<LinkVisibilityCategoryItem> CollectCategories(Document document, IList<RevitLinkType> linkTypes)
    {
        var byKey = new Dictionary<string, LinkVisibilityCategoryItem>(StringComparer.Ordinal);
        foreach (var type in linkTypes ?? Array.Empty<RevitLinkType>())
        {
            var linkedDocument = GetLoadedLinkDocument(document, type);
            if (linkedDocument == null)
                continue;
            foreach (Category category in linkedDocument.Settings.Categories)
            {
                if (!TryCreateCategoryItem(category, out var item))
                    continue;
                if (!byKey.ContainsKey(item.StableKey))
                    byKey[item.StableKey] = item;
            }
        }

        return byKey.Values
            .OrderBy(item => item.IsAnnotation)
            .ThenBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Produces jobs for each pair of a chosen view and a non-hidden instance of a chosen link
    /// type, gathering link references for every chosen category. When no job results, emptyReason
    /// reports the counts of visible instances, matched elements and references.
    /// </summary>
    public static List<LinkVisibilityJob> CollectJobs(
        Document document,
        IList<View> views,
        IList<RevitLinkType> linkTypes,
        IList<LinkVisibilityCategoryItem> categories,
        out string emptyReason)
    {
        emptyReason = null;
        var jobs = new List<LinkVisibilityJob>();
        // Any null input returns no jobs with the short reason, without querying the document.
        if (document == null || views == null || linkTypes == null || categories == null)
        {
            emptyReason = "нечего менять";
            return jobs;
        }

        // Instances are matched against the chosen types by numeric id, so the per-view loop only
        // sees instances of those types.
        var typeIds = new HashSet<long>(linkTypes.Select(type => RevitElementId.Long(type.Id)));
        var instances = new FilteredElementCollector(document)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Where(instance => typeIds.Contains(RevitElementId.Long(instance.GetTypeId())))
            .ToList();

        // These counters run across all views and are only reported in emptyReason.
        int visibleInstances = 0;
        int selectedElements = 0;
        int referenceCount = 0;
        foreach (var view in views)
        {
            // References are collected per view; a view with none still adds to referenceCount but
            // produces no job.
            var references = new List<Reference>();
            foreach (var instance in instances)
            {
                if (IsHiddenOnView(instance, view))
                    continue;

                var linkedDocument = instance.GetLinkDocument();
                if (linkedDocument == null)
                    continue;

                visibleInstances++;
                // A linked view of the same type, preferably with the same name, is needed to
                // fetch the view curves of datums; it may be null.
                var linkedView = FindComparableLinkView(linkedDocument, view);
                foreach (var category in categories)
                    CollectCategoryReferences(instance, linkedDocument, linkedView, category, references, ref selectedElements);
            }

            referenceCount += references.Count;
            if (references.Count == 0)
                continue;

            // Consecutive batches by offset: with a batch size of 400, offsets 0, 400 and 800
            // cover a list of 950.
            for (int offset = 0; offset < references.Count; offset += ReferenceBatchSize)
            {
                jobs.Add(new LinkVisibilityJob
                {
                    ViewId = view.Id,
                    ViewName = view.Name,
                    References = references.Skip(offset).Take(ReferenceBatchSize).ToList()
                });
            }
        }

        // Listing the three counters shows at which stage the selection came up empty.
        if (jobs.Count == 0)
            emptyReason = "нечего менять" +
                "\n\nВидимых экземпляров связи: " + visibleInstances +
                "\nЭлементов выбранных категорий в связи: " + selectedElements +
                "\nСсылок для Hide in View: " + referenceCount +
                "\n\nДля осей нужны категории «Оси» и/или «Обозначения осей».";
        return jobs;
    }

    /// <summary>
    /// For each category id resolved in the linked document, adds every non-type element to the
    /// count and its link references to the list; a collector that throws for one id is skipped.
    /// Grid categories additionally scan all Grid elements by class after the category pass.
    /// </summary>
    private static void CollectCategoryReferences(
        RevitLinkInstance instance,
        Document linkDocument,
        View linkView,
        LinkVisibilityCategoryItem category,
        List<Reference> references,
        ref int elementCount)
    {
        foreach (var categoryId in ResolveCategoryIds(linkDocument, category))
        {
            IList<Element> elements;
            try
            {
                elements = new FilteredElementCollector(linkDocument)
                    .WherePasses(new ElementCategoryFilter(categoryId))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                continue;
            }

            elementCount += elements.Count;
            foreach (var element in elements)
                AddLinkReferences(instance, linkView, element, references);
        }

        if (IsGridCategory(category))
        {
            foreach (var grid in new FilteredElementCollector(linkDocument)
                         .OfClass(typeof(Grid))
                         .Cast<Grid>())
            {
                elementCount++;
                AddLinkReferences(instance, linkView, grid, references);
            }
        }
    }

    /// <summary>
    /// Adds a link reference for the element itself, then for datum planes also the references of
    /// their view-specific and model curves in the linked view. Each step fails on its own, so a
    /// missing curve set does not drop the element reference.
    /// </summary>
    private static void AddLinkReferences(
        RevitLinkInstance instance,
        View linkView,
        Element element,
        List<Reference> references)
    {
        if (element == null)
            return;

        TryAddLinkReference(instance, SafeElementReference(element), references);

        if (element is DatumPlane datum && linkView != null)
        {
            try
            {
                foreach (var curve in datum.GetCurvesInView(DatumExtentType.ViewSpecific, linkView) ?? Array.Empty<Curve>())
                    TryAddLinkReference(instance, curve?.Reference, references);
            }
            catch
            {
                // View-specific datum segments are best-effort across Revit versions.
            }

            try
            {
                foreach (var curve in datum.GetCurvesInView(DatumExtentType.Model, linkView) ?? Array.Empty<Curve>())
                    TryAddLinkReference(instance, curve?.Reference, references);
            }
            catch
            {
                // Not every API version / datum state returns view curves.
            }
        }
    }

    /// <summary>
    /// Returns null when a reference cannot be built for the element, which TryAddLinkReference
    /// then ignores.
    /// </summary>
    private static Reference SafeElementReference(Element element)
    {
        try { return new Reference(element); }
        catch { return null; }
    }

    /// <summary>
    /// Converts a reference in the linked document into one usable in the host through the given
    /// instance; a null input or a null result adds nothing.
    /// </summary>
    private static void TryAddLinkReference(RevitLinkInstance instance, Reference reference, List<Reference> references)
    {
        if (reference == null)
            return;
        try
        {
            var linkReference = reference.CreateLinkReference(instance);
            if (linkReference != null)
                references.Add(linkReference);
        }
        catch
        {
            // Unsupported sub-elements are skipped; the rest of the category is still hidden.
        }
    }

    /// <summary>
    /// Collects the linked document's category matching the item's StableKey plus related built-in
    /// categories, without duplicates by numeric id; for a grid item that adds grids and grid heads
    /// even when the direct match is one of them.
    /// </summary>
    private static IEnumerable<ElementId> ResolveCategoryIds(Document linkDocument, LinkVisibilityCategoryItem category)
    {
        var ids = new HashSet<long>();
        var result = new List<ElementId>();
        var direct = FindCategory(linkDocument, category);
        if (direct != null && ids.Add(RevitElementId.Long(direct.Id)))
            result.Add(direct.Id);

        foreach (var builtIn in RelatedBuiltIns(category))
        {
            try
            {
                var related = Category.GetCategory(linkDocument, builtIn);
                if (related != null && ids.Add(RevitElementId.Long(related.Id)))
                    result.Add(related.Id);
            }
            catch
            {
                // BuiltInCategory absent from this Revit version.
            }
        }

        return result;
    }

    /// <summary>
    /// Yields the grid pair for grid categories, and the level pair for items whose lowercase title
    /// contains the Russian or English level stem or whose built-in id is levels or level heads;
    /// one item can yield both pairs.
    /// </summary>
    private static IEnumerable<BuiltInCategory> RelatedBuiltIns(LinkVisibilityCategoryItem category)
    {
        if (category == null)
            yield break;

        if (IsGridCategory(category))
        {
            yield return BuiltInCategory.OST_Grids;
            yield return BuiltInCategory.OST_GridHeads;
        }

        string name = (category.Title ?? string.Empty).ToLowerInvariant();
        if (name.Contains("уров") || name.Contains("level") ||
            category.BuiltInId == (long)BuiltInCategory.OST_Levels ||
            category.BuiltInId == (long)BuiltInCategory.OST_LevelHeads)
        {
            yield return BuiltInCategory.OST_Levels;
            yield return BuiltInCategory.OST_LevelHeads;
        }
    }

    /// <summary>
    /// Matches by built-in id for grids or grid heads first, then by trimmed lowercase title; null
    /// gives false.
    /// </summary>
    private static bool IsGridCategory(LinkVisibilityCategoryItem category)
    {
        if (category == null)
            return false;
        if (category.BuiltInId == (long)BuiltInCategory.OST_Grids ||
            category.BuiltInId == (long)BuiltInCategory.OST_GridHeads)
            return true;

        string name = (category.Title ?? string.Empty).ToLowerInvariant();
        // Name matching accepts Russian and English grid names, so a title equal to one of these
        // names counts as a grid category.
        return name.Trim() is "оси" or "ось" or "обозначения осей" or
               "grid" or "grids" or "grid heads";
    }

    /// <summary>
    /// Joins the non-blank names of the view's browser folders with " / "; a null organization, a
    /// blank result or an exception gives the fallback.
    /// </summary>
    private static string ResolveBrowserPath(BrowserOrganization organization, ElementId viewId, string fallback)
    {
        if (organization == null)
            return fallback;
        try
        {
            var folders = organization.GetFolderItems(viewId);
            string path = string.Join(" / ", folders.Select(folder => folder.Name).Where(name => !string.IsNullOrWhiteSpace(name)));
            return string.IsNullOrWhiteSpace(path) ? fallback : path;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Plan types other than ceiling plans, including engineering and area plans, fall to
    /// FloorPlan.
    /// </summary>
    private static string ViewKind(View view)
    {
        switch (view.ViewType)
        {
            case ViewType.ThreeD:
                return "ThreeD";
            case ViewType.Elevation:
                return "Elevation";
            case ViewType.Section:
                return "Section";
            // The window's view kind chips are tagged FloorPlan and CeilingPlan.
            case ViewType.CeilingPlan:
                return "CeilingPlan";
            default:
                return "FloorPlan";
        }
    }

    /// <summary>
    /// Picks a non-template view of the host view's type from the linked document, matching the
    /// name case-insensitively, else the first of that type, else null.
    /// </summary>
    private static View FindComparableLinkView(Document linkDocument, View hostView)
    {
        var candidates = new FilteredElementCollector(linkDocument)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(view => !view.IsTemplate && view.ViewType == hostView.ViewType)
            .ToList();
        return candidates.FirstOrDefault(view => string.Equals(view.Name, hostView.Name, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Reports whether the view's template controls the links setting: the template must exist,
    /// list the parameter among its template parameters and not list it among the non-controlled
    /// ones. Without a template the out value is null and the result false.
    /// </summary>
    public static bool IsRvtLinksControlledByTemplate(View view, out View template)
    {
        template = null;
        if (view == null || view.ViewTemplateId == ElementId.InvalidElementId)
            return false;
        template = view.Document.GetElement(view.ViewTemplateId) as View;
        if (template == null)
            return false;
        const long rvtLinksParameterId = -1006965L;
        var controlled = template.GetTemplateParameterIds().Select(RevitElementId.Long).ToHashSet();
        if (!controlled.Contains(rvtLinksParameterId))
            return false;
        var unchanged = template.GetNonControlledTemplateParameterIds().Select(RevitElementId.Long).ToHashSet();
        return !unchanged.Contains(rvtLinksParameterId);
    }

    /// <summary>
    /// Finds the document category whose generated item has the same StableKey, so a category from
    /// another document matches by built-in id or by lowercase name; returns null when none
    /// qualifies.
    /// </summary>
    internal static Category FindCategory(Document document, LinkVisibilityCategoryItem item)
        => document.Settings.Categories.Cast<Category>()
            .FirstOrDefault(category => TryCreateCategoryItem(category, out var existing)
                && existing.StableKey == item.StableKey);

    /// <summary>
    /// Accepts only top-level model or annotation categories whose name is non-blank, does not
    /// start with "&lt;" and is not excluded by built-in id. StableKey is "BIC:" plus the id when
    /// the id is a defined BuiltInCategory, else "NAME:" plus the trimmed lowercase name, so custom
    /// categories from different links merge by name.
    /// </summary>
    private static bool TryCreateCategoryItem(Category category, out LinkVisibilityCategoryItem item)
    {
        item = null;
        if (category == null || category.Parent != null)
            return false;
        if (category.CategoryType != CategoryType.Model && category.CategoryType != CategoryType.Annotation)
            return false;
        string name = category.Name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith("<", StringComparison.Ordinal))
            return false;
        long id = RevitElementId.Long(category.Id);
        if (RevitEnum.TryGet<BuiltInCategory>(id, out var builtIn) && IsExcludedBuiltIn(builtIn))
            return false;
        item = new LinkVisibilityCategoryItem
        {
            Title = name,
            Subtitle = category.CategoryType == CategoryType.Annotation ? "Аннотации" : "Модель",
            SearchText = name.ToLowerInvariant(),
            BuiltInId = id,
            StableKey = RevitEnum.IsDefined<BuiltInCategory>(id) ? $"BIC:{id}" : $"NAME:{name.Trim().ToLowerInvariant()}",
            IsAnnotation = category.CategoryType == CategoryType.Annotation,
            IsCadImport = IsCadImportName(name)
        };
        return true;
    }

    /// <summary>
    /// Flags names containing ".dwg", ".dxf" or ".sat", ignoring case.
    /// </summary>
    private static bool IsCadImportName(string name)
        => name.IndexOf(".dwg", StringComparison.OrdinalIgnoreCase) >= 0
           || name.IndexOf(".dxf", StringComparison.OrdinalIgnoreCase) >= 0
           || name.IndexOf(".sat", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Excludes the links category itself and two further built-in ids.
    /// </summary>
    private static bool IsExcludedBuiltIn(BuiltInCategory builtIn)
        => builtIn == BuiltInCategory.OST_RvtLinks
           || (long)builtIn == -2000196L
           || (long)builtIn == -2000111L;

    /// <summary>
    /// An instance counts as not hidden when IsHidden throws for the view.
    /// </summary>
    private static bool IsHiddenOnView(RevitLinkInstance instance, View view)
    {
        try { return instance.IsHidden(view); }
        catch { return false; }
    }

    /// <summary>
    /// A null or empty view list counts as visible; otherwise one view where the instance is not
    /// hidden suffices.
    /// </summary>
    private static bool IsVisibleOnAnyView(RevitLinkInstance instance, IList<View> views)
    {
        if (views == null || views.Count == 0)
            return true;
        foreach (var view in views)
        {
            if (!IsHiddenOnView(instance, view))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the linked document of the first instance of the type that has one loaded, else
    /// null.
    /// </summary>
    private static Document GetLoadedLinkDocument(Document host, RevitLinkType linkType)
    {
        foreach (var instance in new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            if (instance.GetTypeId() != linkType.Id)
                continue;
            var document = instance.GetLinkDocument();
            if (document != null)
                return document;
        }
        return null;
    }

    /// <summary>
    /// A single instance gets no subtitle; 3 gives the few form and 5 the many form through
    /// RuCount.
    /// </summary>
    private static string LinkInstanceSubtitle(int count)
        => count <= 1 ? null : RuCount(count, "вхождение", "вхождения", "вхождений");

    /// <summary>
    /// Prefers the file name from the type's external file reference path, then the linked document
    /// title, then the type name, then a fixed default; errors while reading the reference fall
    /// through to these.
    /// </summary>
    private static string LinkFileName(RevitLinkType linkType, Document linkDocument)
    {
        try
        {
            var typeDocument = linkType?.Document;
            if (typeDocument != null && ExternalFileUtils.IsExternalFileReference(typeDocument, linkType.Id))
            {
                var path = ExternalFileUtils.GetExternalFileReference(typeDocument, linkType.Id)?.GetAbsolutePath();
                string userPath = path == null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(path);
                if (!string.IsNullOrWhiteSpace(userPath))
                    return Path.GetFileName(userPath);
            }
        }
        catch
        {
            // Keep fallback below.
        }
        if (linkDocument != null && !string.IsNullOrWhiteSpace(linkDocument.Title))
            return linkDocument.Title;
        return linkType?.Name ?? "Связь";
    }

    /// <summary>
    /// Engineering and area plans share the floor plan label; any other view type prints its enum
    /// name.
    /// </summary>
    private static string ViewTypeLabel(View view)
    {
        switch (view.ViewType)
        {
            case ViewType.FloorPlan:
            case ViewType.EngineeringPlan:
            case ViewType.AreaPlan: return "План";
            case ViewType.CeilingPlan: return "План потолка";
            case ViewType.Elevation: return "Фасад";
            case ViewType.ThreeD: return "3D";
            case ViewType.Section: return "Разрез";
            default: return view.ViewType.ToString();
        }
    }
}

/// <summary>
/// Serializable settings holding the StableKey values of chosen categories; a new instance starts
/// with an empty list.
/// </summary>
[DataContract]
internal sealed class LinkVisibilitySettings
{
    [DataMember]
    public List<string> CategoryKeys { get; set; } = new();
}
