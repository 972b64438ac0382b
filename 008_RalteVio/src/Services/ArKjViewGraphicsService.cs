/*
 * Builds and applies the graphics of 3D views that compare two disciplines, one in the host model
 * and one in a linked model. EnsureViewTemplate finds or creates a view template per check kind
 * (walls or floors) and configures it. ApplyViewGraphics works on a view detached from its
 * template. It leaves only the kind's model categories visible, hides annotations, grids and the
 * categories matched by name, and adds a parameter filter on the model-group parameter. Then
 * ApplyDisciplineColors paints the linked color through category overrides and the host color
 * through element overrides. Each call edits document elements, so Revit requires an open
 * transaction around it, and most API failures are swallowed one call at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Stateless static helper: every method gets the view and document it needs as arguments, and
    /// the arrays below are only read.
    /// </summary>
    internal static class ArKjViewGraphicsService
    {
        /// <summary>
        /// Name given to the parameter filter that EnsureHideNonMonolithFilter creates or renames;
        /// filters are looked up by name case-insensitively.
        /// </summary>
        public const string HideNonMonolithFilterName = "M_(СТ,ПР)_скрыть_кроме_монолит_врем_фунд";

        /// <summary>
        /// Searched only when no filter carries the current name; a filter found under this name is
        /// updated and renamed to HideNonMonolithFilterName.
        /// </summary>
        private const string LegacyHideNonMonolithFilterName = "M_(СТ,ПР)_скрыть_не_монолит";

        /// <summary>
        /// Names of the per-kind view templates; EnsureViewTemplate picks one of the two by
        /// ArKjCheckCategoryKind.
        /// </summary>
        public const string WallsTemplateName = "ВА_3D_Стены";

        public const string FloorsTemplateName = "ВА_3D_Плиты";

        /// <summary>
        /// Fallback template names searched when the current name is missing; a template found this
        /// way is renamed to the current name.
        /// </summary>
        private const string LegacyWallsTemplateName = "ZALLAVEL_ВА_3D_Стены";

        private const string LegacyFloorsTemplateName = "ZALLAVEL_ВА_3D_Плиты";

        /// <summary>
        /// A view filter with this name is removed from views by RemoveLegacySameColorFilter and is
        /// never added by this class.
        /// </summary>
        private const string LegacyMonolithColorFilterName = "M_(СТ,ПР)_ГрупМод_(монолит)";

        /// <summary>
        /// Candidate categories for the hide filter and for the model-group parameter search. Order
        /// matters in FindModelGroupParameterId, where the first category that yields a match wins.
        /// Some categories appear twice.
        /// </summary>
        private static readonly BuiltInCategory[] FilterCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Topography,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns
        };

        /// <summary>
        /// Hidden in every analysis view and template, and hidden again after each step of
        /// ApplyViewGraphics that may change visibility.
        /// </summary>
        private static readonly BuiltInCategory[] AlwaysHiddenCategories =
        {
            BuiltInCategory.OST_ReferencePlane,
            BuiltInCategory.OST_ReferencePlane,
            BuiltInCategory.OST_CenterElevationMarks,
            BuiltInCategory.OST_RoomSeparationLines,
            BuiltInCategory.OST_Rooms,
            BuiltInCategory.OST_GenericAnnotation
        };

        /// <summary>
        /// The only model categories, besides three raw ids, that SetModelCategoryVisibility leaves
        /// visible in a walls check view.
        /// </summary>
        private static readonly BuiltInCategory[] WallsViewVisibleCategories =
        {
            BuiltInCategory.OST_Walls
        };

        /// <summary>
        /// Model categories kept visible in a floors check view; ApplyViewGraphics and
        /// ConfigureTemplateView select this array for any kind other than Walls.
        /// </summary>
        private static readonly BuiltInCategory[] FloorsViewVisibleCategories =
        {
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs
        };

        /// <summary>
        /// Categories whose host elements receive the host color in a walls check, and whose
        /// category overrides carry the linked color.
        /// </summary>
        private static readonly BuiltInCategory[] WallsColorCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StructuralFoundation
        };

        /// <summary>
        /// Color categories for the floors check. The list is wider than the visible list, so
        /// overrides are also set on categories that are hidden at that moment.
        /// </summary>
        private static readonly BuiltInCategory[] FloorsColorCategories =
        {
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns
        };

        /// <summary>
        /// Returns the id of the template for the given kind, or InvalidElementId when Revit fails
        /// to create one. The current name is tried first and then the legacy name. When neither
        /// exists, a new isometric 3D view is created and configured, then turned into a template,
        /// so the template inherits its settings. Found or new, the template is configured again
        /// and its model override parameters are unlocked. The settings and solidFillId arguments
        /// are not read here. An exception from EnsureHideNonMonolithFilter propagates to the
        /// caller.
        /// </summary>
        public static ElementId EnsureViewTemplate(
            Document document,
            ViewFamilyType viewType,
            ArKjCheckCategoryKind kind,
            ArKjVisualSettings settings,
            ElementId solidFillId)
        {
            string name = kind == ArKjCheckCategoryKind.Walls ? WallsTemplateName : FloorsTemplateName;
            string legacyName = kind == ArKjCheckCategoryKind.Walls ? LegacyWallsTemplateName : LegacyFloorsTemplateName;
            // FindTemplate matches case-insensitively, so a template whose name differs only in
            // case is reused and renamed below.
            var template = FindTemplate(document, name) ?? FindTemplate(document, legacyName);
            if (template == null)
            {
                // The seed needs a 3D view family type; viewType must not be null, because its Id
                // is read without a check.
                var seed = View3D.CreateIsometric(document, viewType.Id);
                // Revit rejects a duplicate view name, so when a view named name + "_seed" already
                // exists, a time-of-day suffix such as "_seed_143005" keeps the name unique.
                try { seed.Name = name + "_seed"; }
                catch { seed.Name = name + "_seed_" + DateTime.Now.ToString("HHmmss"); }
                ConfigureTemplateView(seed, document, kind);
                // CreateViewTemplate copies the seed's graphics into a new template; a null result
                // ends the method before any renaming.
                template = seed.CreateViewTemplate();
                if (template == null)
                {
                    return ElementId.InvalidElementId;
                }

                try { template.Name = name; }
                catch { }

                // The seed is deleted only when it is a separate view that did not itself become
                // the template, so the returned template is never deleted.
                if (template.Id != seed.Id && !seed.IsTemplate)
                {
                    try { document.Delete(seed.Id); }
                    catch { }
                }
            }
            else
            {
                try
                {
                    // An ordinal comparison is used, so a template found with different casing or
                    // under the legacy name is renamed to the exact current name; a failed rename
                    // leaves it under the old name.
                    if (!string.Equals(template.Name, name, StringComparison.Ordinal))
                    {
                        template.Name = name;
                    }
                }
                catch { }
            }

            // Runs for both new and existing templates, so every call resets the template's
            // categories, filters and overrides to the current rules.
            ConfigureTemplateView(template, document, kind);
            SetTemplateColorOverridesUnlocked(template);
            return template.Id;
        }

        /// <summary>
        /// Delegates entirely to PrepareAnalysisView.
        /// </summary>
        public static void AssignTemplate(View3D view, ElementId templateId)
        {
            PrepareAnalysisView(view);
        }

        /// <summary>
        /// Readies a view for ApplyViewGraphics: it strips local filters and category overrides,
        /// detaches any template and sets coarse detail with flat colors. Null is ignored.
        /// </summary>
        public static void PrepareAnalysisView(View3D view)
        {
            if (view == null)
            {
                return;
            }

            // StripLocalGraphics also detaches the template; the detach below is a second attempt
            // that runs even if stripping failed part-way.
            StripLocalGraphics(view);

            try
            {
                // While a template governs the view, it controls these settings, so the view is
                // detached before the detail level and display style are set.
                view.ViewTemplateId = ElementId.InvalidElementId;
            }
            catch { }

            try
            {
                view.DetailLevel = ViewDetailLevel.Coarse;
                view.DisplayStyle = DisplayStyle.FlatColors;
            }
            catch { }
        }

        /// <summary>
        /// Applies the full analysis graphics to one view. The order is visibility, then the kind's
        /// extra hides, then the hide filter, then colors, then a final pass of hides, forced
        /// visibility, annotations and grids. A null view or document returns at once. When the
        /// model-group parameter cannot be found, EnsureHideNonMonolithFilter throws and the steps
        /// after it do not run.
        /// </summary>
        public static void ApplyViewGraphics(
            View3D view,
            Document document,
            ArKjCheckCategoryKind kind,
            ArKjDisciplineRole hostRole,
            RevitLinkInstance linkInstance,
            ArKjDisciplineRole linkRole,
            ArKjVisualSettings settings,
            ElementId solidFillId)
        {
            if (view == null || document == null)
            {
                return;
            }

            var visible = kind == ArKjCheckCategoryKind.Walls
                ? WallsViewVisibleCategories
                : FloorsViewVisibleCategories;

            // Hides every model category outside the kind's visible list, plus three raw ids;
            // ForceCategoriesVisible then turns the listed ones on in case an earlier hide
            // remains.
            SetModelCategoryVisibility(view, document, visible);
            ForceCategoriesVisible(view, visible);
            HideCategories(view, AlwaysHiddenCategories);
            // Any category whose name contains one of these fragments is hidden together with its
            // subcategories; each fragment is matched as a case-insensitive substring.
            HideCategoriesByName(view, document, "Выступающие профили", "Выступающий профиль", "Wall Sweeps", "Wall Sweep");

            // The walls view hides the floor-type categories, and the floors view hides columns
            // and walls; most of these are already hidden by SetModelCategoryVisibility.
            if (kind == ArKjCheckCategoryKind.Walls)
            {
                HideCategories(view, new[]
                {
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_StructuralFoundation
                });
            }
            else
            {
                HideCategories(view, new[]
                {
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_Walls
                });
            }
            // Explicitly unhides a raw category id that SetModelCategoryVisibility also keeps in
            // its allowed set.
            try
            {
                view.SetCategoryHidden(new ElementId((BuiltInCategory)(-2001352)), false);
            }
            catch { }

            // Hides are reapplied after the unhide above so that those categories stay hidden
            // whatever that call changed.
            HideCategories(view, AlwaysHiddenCategories);
            HideCategoriesByName(view, document, "Выступающие профили", "Выступающий профиль", "Wall Sweeps", "Wall Sweep");

            // Reuses or creates the shared filter and attaches it to this view with visibility
            // off, so elements that pass its rules are hidden.
            var hideFilterId = EnsureHideNonMonolithFilter(document);
            ApplyHideNonMonolithFilter(view, hideFilterId);
            // Drops a filter of the legacy color name so that it does not overlay the discipline
            // colors applied next.
            RemoveLegacySameColorFilter(view);
            // Coloring comes after the filter so that per-element overrides are set once the view
            // is detached and its filters are final.
            ApplyDisciplineColors(view, document, kind, hostRole, linkInstance, linkRole, settings, solidFillId);

            // Last pass: re-hides the fixed and name-matched categories, hides wall sweep elements
            // one by one, restores the kind's visible categories, then hides annotations and
            // grids.
            HideCategories(view, AlwaysHiddenCategories);
            HideCategoriesByName(view, document, "Выступающие профили", "Выступающий профиль", "Wall Sweeps", "Wall Sweep");
            HideHostWallSweeps(view, document);
            // Forcing the visible list last means a name-based hide that touched a listed category
            // is undone for that category itself.
            ForceCategoriesVisible(view, visible);
            ConfigureAnnotationVisibility(view, document);
            HideHostGrids(view, document);
        }

        /// <summary>
        /// Hides individual element instances from two raw categories and from every category whose
        /// name contains either fragment. Element-level hiding works even where a category-level
        /// hide failed. With nothing collected, the view is left unchanged.
        /// </summary>
        private static void HideHostWallSweeps(View view, Document document)
        {
            if (view == null || document == null)
            {
                return;
            }

            var ids = new List<ElementId>();
            // Instances are collected from the document, so only host-model elements are gathered,
            // never elements inside linked models.
            foreach (var bic in new[] { (BuiltInCategory)(-2000181), (BuiltInCategory)(-2000182) })
            {
                foreach (var id in new FilteredElementCollector(document)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType()
                    .ToElementIds())
                {
                    ids.Add(id);
                }
            }

            // Matching is by substring, so both the main category and any localized or custom
            // category containing a fragment are included.
            foreach (Category category in document.Settings.Categories)
            {
                if (category == null || category.Name == null)
                {
                    continue;
                }

                if (category.Name.IndexOf("Выступающ", StringComparison.OrdinalIgnoreCase) < 0
                    && category.Name.IndexOf("Wall Sweep", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                foreach (var id in new FilteredElementCollector(document)
                    .OfCategoryId(category.Id)
                    .WhereElementIsNotElementType()
                    .ToElementIds())
                {
                    ids.Add(id);
                }
            }

            if (ids.Count == 0)
            {
                return;
            }

            try
            {
                // An element can be collected both by raw id and by name match, so duplicates are
                // removed before the single HideElements call; if that call throws, nothing is
                // hidden.
                var distinct = ids.Distinct().ToList();
                view.HideElements(distinct);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Colors the view by discipline. Structure maps to the KJ color and any other role to the
        /// AR color, for both the host and the link. Category overrides for the kind's color
        /// categories get the linked color. The link instance's own overrides are cleared. Then
        /// each host element in those categories gets the host color. Example: hostRole
        /// Architecture and linkRole Structure give host elements arColor, while everything left on
        /// the category overrides shows kjColor. A null settings, document or view does nothing.
        /// </summary>
        private static void ApplyDisciplineColors(
            View3D view,
            Document document,
            ArKjCheckCategoryKind kind,
            ArKjDisciplineRole hostRole,
            RevitLinkInstance linkInstance,
            ArKjDisciplineRole linkRole,
            ArKjVisualSettings settings,
            ElementId solidFillId)
        {
            if (settings == null || document == null || view == null)
            {
                return;
            }

            try
            {
                // Template detachment is repeated here because a template that governs visibility
                // and graphics would block or hide the overrides set below.
                view.ViewTemplateId = ElementId.InvalidElementId;
            }
            catch { }

            try
            {
                view.DisplayStyle = DisplayStyle.FlatColors;
            }
            catch { }

            // A missing fill pattern id is looked up in the document; if none is found,
            // BuildSolidOverrides sets colors without fill patterns.
            if (solidFillId == null || solidFillId == ElementId.InvalidElementId)
            {
                solidFillId = FindSolidFillId(document);
            }

            var arColor = new Color(settings.ArColorR, settings.ArColorG, settings.ArColorB);
            var kjColor = new Color(settings.KjColorR, settings.KjColorG, settings.KjColorB);
            var transparency = ClampTransparency(settings.SurfaceTransparency);

            // Only the Structure role selects the KJ color; every other role, including any added
            // later, falls to the AR color.
            var hostColor = hostRole == ArKjDisciplineRole.Structure ? kjColor : arColor;
            var linkedColor = linkRole == ArKjDisciplineRole.Structure ? kjColor : arColor;

            var hostCategories = kind == ArKjCheckCategoryKind.Walls
                ? WallsColorCategories
                : FloorsColorCategories;

            var hostOverrides = BuildSolidOverrides(hostColor, transparency, solidFillId);
            var linkedOverrides = BuildSolidOverrides(linkedColor, transparency, solidFillId);

            // Category overrides use the linked color. Host elements get element overrides below,
            // so in the end the category color shows on what has no element override, such as
            // linked-model elements drawn by host view settings.
            foreach (var category in hostCategories)
            {
                try
                {
                    view.SetCategoryOverrides(new ElementId(category), linkedOverrides);
                }
                catch { }
            }

            // Blank element overrides on the link instance stop an earlier per-instance override
            // from masking the category colors of the linked model.
            if (linkInstance != null)
            {
                try
                {
                    view.SetElementOverrides(linkInstance.Id, new OverrideGraphicSettings());
                }
                catch { }
            }

            // With an active section box, only host elements whose bounding box meets the padded
            // box are recolored, which limits the number of override calls.
            var intersectionOutline = TryGetSectionOutline(view);

            var multicategoryFilter = new ElementMulticategoryFilter(
                hostCategories.Select(c => new ElementId(c)).ToList());

            // The collector reads the host document only; link instances can still pass the
            // category filter and are skipped so that they keep the blank override.
            foreach (var element in new FilteredElementCollector(document)
                .WherePasses(multicategoryFilter)
                .WhereElementIsNotElementType())
            {
                if (element is RevitLinkInstance)
                {
                    continue;
                }

                // Elements without a bounding box, or whose test throws, count as intersecting and
                // are still colored.
                if (intersectionOutline != null && !ElementIntersectsOutline(element, intersectionOutline))
                {
                    continue;
                }

                try
                {
                    // Each element is overridden in its own try, so one rejected element does not
                    // stop the rest.
                    view.SetElementOverrides(element.Id, hostOverrides);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the active section box, transformed to model space and grown on every side, or
        /// null when no box is active, no box is returned, or any step throws. Callers treat null
        /// as "no clipping", so every element is then colored.
        /// </summary>
        private static Outline TryGetSectionOutline(View3D view)
        {
            try
            {
                if (view == null || !view.IsSectionBoxActive)
                {
                    return null;
                }

                var box = view.GetSectionBox();
                if (box == null)
                {
                    return null;
                }

                // All eight corners of the section box are moved to model space and the extremes
                // are taken per axis. After a rotation, Min and Max alone do not bound the box,
                // and Outline requires min ≤ max.
                var modelBox = ArKjReport.ArKjVisibleElementService.TransformBox(box, null);
                var min = modelBox.Min;
                var max = modelBox.Max;
                // 50 mm of padding on each side, converted to internal units, keeps elements that
                // just touch the box face from being dropped.
                var pad = RevitUnitService.FromMillimeters(50);
                return new Outline(
                    new XYZ(min.X - pad, min.Y - pad, min.Z - pad),
                    new XYZ(max.X + pad, max.Y + pad, max.Z + pad));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tests an element's model bounding box against the outline with zero tolerance. Every
        /// uncertain case returns true, so a doubt makes the element kept rather than skipped.
        /// </summary>
        private static bool ElementIntersectsOutline(Element element, Outline outline)
        {
            if (element == null || outline == null)
            {
                return true;
            }

            try
            {
                var box = element.get_BoundingBox(null);
                if (box == null)
                {
                    // An element with no model bounding box cannot be tested and is treated as
                    // intersecting.
                    return true;
                }

                var elementOutline = new Outline(box.Min, box.Max);
                // Outline.Intersects with tolerance 0 also counts boxes that only share a face.
                return outline.Intersects(elementOutline, 0);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Finds a solid fill pattern element: first by the pattern's IsSolidFill flag, then by
        /// name fragments. Returns InvalidElementId for a null document or when neither search
        /// matches. When several patterns qualify, the first in collector order wins.
        /// </summary>
        internal static ElementId FindSolidFillId(Document document)
        {
            if (document == null)
            {
                return ElementId.InvalidElementId;
            }

            // Reading a fill pattern can throw for some elements; the catch turns that into "not
            // solid" so that the search moves on.
            var solid = new FilteredElementCollector(document)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f =>
                {
                    try
                    {
                        return f.GetFillPattern().IsSolidFill;
                    }
                    catch
                    {
                        return false;
                    }
                });

            if (solid != null)
            {
                return solid.Id;
            }

            // Name fallback: exact or substring match on the two listed words, case-insensitive;
            // any pattern whose name merely contains a fragment qualifies.
            solid = new FilteredElementCollector(document)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f =>
                    f.Name != null &&
                    (f.Name.Equals("Solid", StringComparison.OrdinalIgnoreCase) ||
                     f.Name.Equals("Сплошная", StringComparison.OrdinalIgnoreCase) ||
                     f.Name.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     f.Name.IndexOf("Сплошн", StringComparison.OrdinalIgnoreCase) >= 0));

            return solid?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// Clears graphics stored on the view itself: it detaches the template, removes every
        /// applied filter and resets overrides for all model categories. Hidden categories, hidden
        /// elements and element overrides are left as they are. Null is ignored, and each failing
        /// step is skipped.
        /// </summary>
        public static void StripLocalGraphics(View3D view)
        {
            if (view == null)
            {
                return;
            }

            try
            {
                view.ViewTemplateId = ElementId.InvalidElementId;
            }
            catch { }

            try
            {
                // The filter list is copied with ToList before removal, so RemoveFilter does not
                // change the collection being looped over.
                var filters = view.GetFilters();
                if (filters != null)
                {
                    foreach (var filterId in filters.ToList())
                    {
                        try
                        {
                            view.RemoveFilter(filterId);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                var document = view.Document;
                if (document?.Settings?.Categories == null)
                {
                    return;
                }

                // One blank OverrideGraphicSettings is reused for every model category; setting it
                // resets that category to no override.
                var blank = new OverrideGraphicSettings();
                foreach (Category category in document.Settings.Categories)
                {
                    if (category == null || category.CategoryType != CategoryType.Model)
                    {
                        continue;
                    }

                    try
                    {
                        view.SetCategoryOverrides(category.Id, blank);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first view template whose name matches case-insensitively, or null.
        /// Non-template views with the same name are ignored.
        /// </summary>
        private static View FindTemplate(Document document, string name)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.IsTemplate &&
                                     string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Puts a template or seed view into the analysis state: category visibility for the kind,
        /// fixed and name-based hides, hidden annotations and grids, cleared category overrides and
        /// the hide filter. It mirrors the visibility part of ApplyViewGraphics but sets no colors.
        /// A missing model-group parameter makes it throw.
        /// </summary>
        private static void ConfigureTemplateView(View view, Document document, ArKjCheckCategoryKind kind)
        {
            // Not wrapped in try, unlike the later steps, so a failure here stops the whole
            // configuration.
            view.AreAnnotationCategoriesHidden = false;
            try
            {
                view.DetailLevel = ViewDetailLevel.Coarse;
                view.DisplayStyle = DisplayStyle.FlatColors;
            }
            catch { }

            var visible = kind == ArKjCheckCategoryKind.Walls
                ? WallsViewVisibleCategories
                : FloorsViewVisibleCategories;

            SetModelCategoryVisibility(view, document, visible);
            ForceCategoriesVisible(view, visible);
            HideCategories(view, AlwaysHiddenCategories);
            HideCategoriesByName(view, document, "Выступающие профили", "Выступающий профиль", "Wall Sweeps", "Wall Sweep");

            if (kind == ArKjCheckCategoryKind.Walls)
            {
                HideCategories(view, new[]
                {
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_StructuralFoundation
                });
            }
            else
            {
                HideCategories(view, new[]
                {
                    BuiltInCategory.OST_StructuralColumns,
                    BuiltInCategory.OST_Walls
                });
            }

            // Turns the annotation switch on and then hides each annotation category and the grid
            // categories individually.
            ConfigureAnnotationVisibility(view, document);
            HideHostGrids(view, document);
            // Category overrides are reset so that the template carries no colors; colors are set
            // per view in ApplyDisciplineColors.
            ClearCategoryColorOverrides(view, document);
            RemoveLegacySameColorFilter(view);

            // Adds the same filter used on analysis views, so the template hides the same
            // elements.
            var hideFilterId = EnsureHideNonMonolithFilter(document);
            ApplyHideNonMonolithFilter(view, hideFilterId);
        }

        /// <summary>
        /// Adjusts which template parameters stay with each view. Filter parameters are made
        /// template-controlled, and model visibility or graphics override parameters are made
        /// non-controlled, so views using the template may set their own category colors. Other
        /// parameters keep their current state. Does nothing for null or non-template views; any
        /// API error leaves the template unchanged.
        /// </summary>
        private static void SetTemplateColorOverridesUnlocked(View template)
        {
            if (template == null || !template.IsTemplate)
            {
                return;
            }

            try
            {
                // Starts from the template's current non-controlled set so that choices outside
                // the two name groups are kept.
                var nonControlled = new HashSet<ElementId>(
                    template.GetNonControlledTemplateParameterIds() ?? Array.Empty<ElementId>());

                foreach (Parameter parameter in template.Parameters)
                {
                    if (parameter?.Definition == null || parameter.Id == null)
                    {
                        continue;
                    }

                    var name = parameter.Definition.Name ?? string.Empty;
                    // The filter check runs first, so a parameter whose name matches both tests
                    // stays template-controlled.
                    if (IsFilterTemplateParameter(name))
                    {
                        nonControlled.Remove(parameter.Id);
                        continue;
                    }

                    if (IsModelGraphicsOverrideParameter(name))
                    {
                        nonControlled.Add(parameter.Id);
                    }
                }

                // Writes the whole set back in one call; if Revit rejects it, the catch keeps the
                // previous settings.
                template.SetNonControlledTemplateParameterIds(nonControlled.ToList());
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring test for either listed word; the caller has already replaced
        /// a null name with an empty string.
        /// </summary>
        private static bool IsFilterTemplateParameter(string name)
        {
            return name.IndexOf("Filter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Фильтр", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches model override parameter names in either spelling of the English label, or in
        /// the Russian form when both listed fragments occur. Null or empty names return false.
        /// </summary>
        private static bool IsModelGraphicsOverrideParameter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if (name.IndexOf("V/G Overrides Model", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (name.IndexOf("VG Overrides Model", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (name.IndexOf("Переопределения видимости", StringComparison.OrdinalIgnoreCase) >= 0 &&
                name.IndexOf("модель", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets every model category override on the view to blank; other category types and
        /// filter overrides are not touched.
        /// </summary>
        private static void ClearCategoryColorOverrides(View view, Document document)
        {
            if (document?.Settings?.Categories == null)
            {
                return;
            }

            var blank = new OverrideGraphicSettings();
            foreach (Category category in document.Settings.Categories)
            {
                if (category == null || category.CategoryType != CategoryType.Model)
                {
                    continue;
                }

                try
                {
                    view.SetCategoryOverrides(category.Id, blank);
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes only a parameter filter named LegacyMonolithColorFilterName, compared
        /// case-insensitively; any other filter stays applied.
        /// </summary>
        private static void RemoveLegacySameColorFilter(View view)
        {
            try
            {
                // The filter ids are copied before the loop because RemoveFilter changes the
                // view's filter list.
                foreach (var filterId in view.GetFilters().ToList())
                {
                    var element = view.Document.GetElement(filterId);
                    if (element is not ParameterFilterElement filter)
                    {
                        continue;
                    }

                    if (string.Equals(filter.Name, LegacyMonolithColorFilterName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            view.RemoveFilter(filterId);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets hidden state on every model category: visible if its raw id is in the allowed set,
        /// hidden otherwise. Example: for a walls view, Floors is not allowed and becomes hidden,
        /// while Walls stays shown. Annotation and other category types are not touched.
        /// </summary>
        private static void SetModelCategoryVisibility(
            View view,
            Document document,
            IReadOnlyCollection<BuiltInCategory> visible)
        {
            // Allowed ids are compared as raw ints, built from the given list plus three fixed raw
            // category ids.
            var allowed = new HashSet<int>(visible.Select(c => (int)c));
            allowed.Add(-2001352);
            allowed.Add(-2000220);
            allowed.Add(-2006040);

            foreach (Category category in document.Settings.Categories)
            {
                if (category == null || category.CategoryType != CategoryType.Model)
                {
                    continue;
                }

                try
                {
                    // Categories that cannot be hidden or shown throw, and they are skipped one by
                    // one.
                    var isVisible = allowed.Contains(RevitElementId.RawInt(category.Id));
                    view.SetCategoryHidden(category.Id, !isVisible);
                }
                catch { }
            }
        }

        /// <summary>
        /// Unhides each given built-in category; null inputs are ignored, and a failing category
        /// does not stop the others.
        /// </summary>
        private static void ForceCategoriesVisible(View view, IEnumerable<BuiltInCategory> categories)
        {
            if (view == null || categories == null)
            {
                return;
            }

            foreach (var category in categories)
            {
                try
                {
                    view.SetCategoryHidden(new ElementId(category), false);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sets the view's annotation-hidden switch to false, then hides every annotation category
        /// and each of its subcategories one by one, then hides the grid categories. The result is
        /// annotations hidden per category rather than through the global switch.
        /// </summary>
        private static void ConfigureAnnotationVisibility(View view, Document document)
        {
            if (view == null || document?.Settings?.Categories == null)
            {
                return;
            }

            try
            {
                // The global switch is turned off so that the per-category state set below is what
                // controls display.
                view.AreAnnotationCategoriesHidden = false;
            }
            catch { }

            foreach (Category category in document.Settings.Categories)
            {
                if (category == null)
                {
                    continue;
                }

                try
                {
                    if (category.CategoryType != CategoryType.Annotation)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                // Subcategories are hidden as well as their parent, so a subcategory left shown on
                // its own is covered too.
                try
                {
                    view.SetCategoryHidden(category.Id, true);
                }
                catch { }

                var sub = category.SubCategories;
                if (sub != null)
                {
                    foreach (Category child in sub)
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        try
                        {
                            view.SetCategoryHidden(child.Id, true);
                        }
                        catch { }
                    }
                }
            }

            // Grids are hidden by built-in id and by a raw id, and then again through
            // HideHostGrids, which also matches grid categories by name.
            try
            {
                view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true);
            }
            catch { }

            try
            {
                view.SetCategoryHidden(new ElementId((BuiltInCategory)(-2006040)), true);
            }
            catch { }

            HideHostGrids(view, document);
        }

        public static void EnsureHostGridsVisible(View view, Document document)
        {
            HideHostGrids(view, document);
        }

        /// <summary>
        /// Hides grid display in the view: by built-in id, by a raw id, and by every document
        /// category that IsGridAnnotation matches. A null view returns at once; a null document or
        /// category list skips only the name-based pass.
        /// </summary>
        public static void HideHostGrids(View view, Document document)
        {
            if (view == null)
            {
                return;
            }

            try { view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), true); }
            catch { }

            try { view.SetCategoryHidden(new ElementId((BuiltInCategory)(-2006040)), true); }
            catch { }

            // The id-based hides above do not need the document, so they run before this guard.
            if (document?.Settings?.Categories == null)
            {
                return;
            }

            foreach (Category category in document.Settings.Categories)
            {
                if (category == null)
                {
                    continue;
                }

                // The raw ids passed here are the same two that IsGridCategoryId and
                // ForceGridCategoriesVisible use.
                if (!IsGridAnnotation(category, -2000220, -2006040))
                {
                    continue;
                }

                try { view.SetCategoryHidden(category.Id, true); }
                catch { }
            }
        }

        /// <summary>
        /// Calls Maximize3DExtents on every Grid in the document, one grid at a time, so a grid
        /// that refuses does not stop the rest.
        /// </summary>
        public static void MaximizeHostGridExtents(Document document)
        {
            if (document == null)
            {
                return;
            }

            try
            {
                foreach (var element in new FilteredElementCollector(document)
                    .OfClass(typeof(Grid))
                    .WhereElementIsNotElementType())
                {
                    var grid = element as Grid;
                    if (grid == null)
                    {
                        continue;
                    }

                    try { grid.Maximize3DExtents(); }
                    catch { }
                }
            }
            catch { }
        }

        private static void ApplyHostOnlyGridVisibility(View view, Document document)
        {
            // Linked/IFC worksets: hide so IFC grid geometry does not read as host.
            HideLinkedGridWorksets(view, document);
            ShowHostGrids(view, document);
        }

        /// <summary>
        /// True when the category's raw id equals either id passed in, or when its name equals one
        /// of four listed names or contains one of two fragments, case-insensitively.
        /// </summary>
        private static bool IsGridAnnotation(Category category, int gridsId, int gridHeadsId)
        {
            if (category == null)
            {
                return false;
            }

            // The raw id check comes first, so a category matches by id whatever its display name.
            var id = RevitElementId.RawInt(category.Id);
            if (id == gridsId || id == gridHeadsId)
            {
                return true;
            }

            // A null name becomes an empty string, which matches none of the names or fragments
            // below.
            var name = category.Name ?? string.Empty;
            if (name.Equals("Grids", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Оси", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Grid Heads", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Оголовки осей", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (name.IndexOf("Grid Head", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (name.IndexOf("оголовк", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Hides worksets whose names contain " : " and whose text after that separator looks like
        /// a levels, grids or coordinates workset. Worksets without the separator are left alone.
        /// Any error ends the loop silently.
        /// </summary>
        private static void HideLinkedGridWorksets(View view, Document document)
        {
            if (view == null || document == null)
            {
                return;
            }

            try
            {
                foreach (var workset in new FilteredWorksetCollector(document).ToWorksets())
                {
                    if (workset == null)
                    {
                        continue;
                    }

                    var name = workset.Name ?? string.Empty;
                    // Ordinal search for the exact three-character separator, spaces included.
                    var sep = name.IndexOf(" : ", StringComparison.Ordinal);
                    if (sep < 0)
                    {
                        continue;
                    }

                    // Only the text after the first separator is tested; for example "Alpha :
                    // Shared Levels and Grids" gives "Shared Levels and Grids", which matches.
                    var wsPart = name.Substring(sep + 3);
                    if (!LooksLikeGridWorkset(wsPart))
                    {
                        continue;
                    }

                    try
                    {
                        view.SetWorksetVisibility(workset.Id, WorksetVisibility.Hidden);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Counterpart of HideLinkedGridWorksets: it shows the grid categories, sets visible the
        /// worksets without " : " whose names look like grid worksets, and unhides every Grid
        /// element in the document.
        /// </summary>
        private static void ShowHostGrids(View view, Document document)
        {
            if (view == null || document == null)
            {
                return;
            }

            try
            {
                view.AreAnnotationCategoriesHidden = false;
            }
            catch { }

            ForceGridCategoriesVisible(view, document);

            try
            {
                foreach (var workset in new FilteredWorksetCollector(document).ToWorksets())
                {
                    if (workset == null)
                    {
                        continue;
                    }

                    var name = workset.Name ?? string.Empty;
                    // Names containing the separator belong to the other method's set and are
                    // skipped here.
                    if (name.IndexOf(" : ", StringComparison.Ordinal) >= 0)
                    {
                        continue;
                    }

                    if (!LooksLikeGridWorkset(name))
                    {
                        continue;
                    }

                    try
                    {
                        view.SetWorksetVisibility(workset.Id, WorksetVisibility.Visible);
                    }
                    catch { }
                }
            }
            catch { }

            // UnhideElements is given all Grid instances in one call; with no grids the call is
            // skipped.
            try
            {
                var ids = new List<ElementId>();
                foreach (var element in new FilteredElementCollector(document)
                    .OfClass(typeof(Grid))
                    .WhereElementIsNotElementType())
                {
                    var grid = element as Grid;
                    if (grid == null)
                    {
                        continue;
                    }

                    ids.Add(grid.Id);
                }

                if (ids.Count > 0)
                {
                    try
                    {
                        view.UnhideElements(ids);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Unhides two raw category ids and every category IsGridAnnotation matches. It needs a
        /// non-null view; a failing document or category read is caught and ends only the
        /// name-based loop.
        /// </summary>
        private static void ForceGridCategoriesVisible(View view, Document document)
        {
            foreach (var bic in new[] { -2000220, -2006040 })
            {
                try
                {
                    view.SetCategoryHidden(new ElementId((BuiltInCategory)bic), false);
                }
                catch { }
            }

            try
            {
                foreach (Category cat in document.Settings.Categories)
                {
                    if (cat == null)
                    {
                        continue;
                    }

                    if (!IsGridAnnotation(cat, -2000220, -2006040))
                    {
                        continue;
                    }

                    try
                    {
                        view.SetCategoryHidden(cat.Id, false);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Loose, case-insensitive substring test on workset names. Because short fragments and
        /// "Grid" are included, many names match. Empty or whitespace names return false.
        /// </summary>
        private static bool LooksLikeGridWorkset(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.IndexOf("Levels and Grids", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Shared Levels", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Shared Coordinates", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("уровн", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("оси", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("ось", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("координат", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("Grid", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Hides each given built-in category one by one; the view and list must not be null, since
        /// neither is checked here.
        /// </summary>
        private static void HideCategories(View view, IEnumerable<BuiltInCategory> categories)
        {
            foreach (var category in categories)
            {
                try
                {
                    view.SetCategoryHidden(new ElementId(category), true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Hides each category whose name contains any non-empty fragment, case-insensitively,
        /// together with its subcategories. The first matching fragment is enough. Categories with
        /// empty names are skipped.
        /// </summary>
        private static void HideCategoriesByName(View view, Document document, params string[] nameParts)
        {
            if (view == null || document?.Settings?.Categories == null || nameParts == null)
            {
                return;
            }

            foreach (Category category in document.Settings.Categories)
            {
                if (category == null || string.IsNullOrEmpty(category.Name))
                {
                    continue;
                }

                var hide = false;
                foreach (var part in nameParts)
                {
                    if (string.IsNullOrEmpty(part))
                    {
                        continue;
                    }

                    if (category.Name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hide = true;
                        break;
                    }
                }

                if (!hide)
                {
                    continue;
                }

                try
                {
                    view.SetCategoryHidden(category.Id, true);
                }
                catch { }

                // Subcategories are hidden even when hiding the parent threw, because each call is
                // caught separately.
                var sub = category.SubCategories;
                if (sub != null)
                {
                    foreach (Category child in sub)
                    {
                        if (child == null)
                        {
                            continue;
                        }

                        try
                        {
                            view.SetCategoryHidden(child.Id, true);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Creates or updates the filter that hides elements by their model-group value. The filter
        /// passes an element when the parameter contains none of three text fragments. Because the
        /// view shows the filter as not visible, only elements whose value contains at least one
        /// fragment stay on screen. Throws InvalidOperationException when no model-group parameter
        /// can be found.
        /// </summary>
        private static ElementId EnsureHideNonMonolithFilter(Document document)
        {
            var parameterId = FindModelGroupParameterId(document);
            // Failing here stops every caller, including template setup and ApplyViewGraphics.
            if (parameterId == null || parameterId == ElementId.InvalidElementId)
            {
                throw new InvalidOperationException("Не найден параметр «Группа модели» для фильтра.");
            }

            // Keeps only categories where the parameter is filterable, because Revit rejects
            // filter rules on parameters that a filter's categories do not share.
            var categories = CategoriesWithFilterableParameter(document, parameterId);
            categories.RemoveAll(IsGridCategoryId);

            // When no category qualifies, all FilterCategories are used, and creating or updating
            // the filter may then be rejected by Revit.
            if (categories.Count == 0)
            {
                categories = FilterCategories.Select(c => new ElementId(c)).ToList();
            }

            // Three not-contains rules combined with AND. For example, a value containing the
            // first fragment fails the first rule, so the element does not pass the filter and
            // stays visible.
            var includeRule = CreateNotContainsRule(parameterId, "монолит");
            var excludeTemporaryRule = CreateNotContainsRule(parameterId, "ременные");
            var excludeFoundationRule = CreateNotContainsRule(parameterId, "ундамент");
            var filter = new LogicalAndFilter(
                new ElementParameterFilter(includeRule),
                new LogicalAndFilter(
                    new ElementParameterFilter(excludeTemporaryRule),
                    new ElementParameterFilter(excludeFoundationRule)));

            // The current name is tried before the legacy one, so a document holding both keeps
            // using the current filter.
            var existing = FindFilter(document, HideNonMonolithFilterName)
                ?? FindFilter(document, LegacyHideNonMonolithFilterName);
            if (existing != null)
            {
                // Each update is tried separately, so the id is returned even when Revit rejects
                // the new categories or rules, and the filter then keeps its earlier definition.
                try { existing.SetCategories(categories); } catch { }
                try { existing.SetElementFilter(filter); } catch { }
                try
                {
                    if (!string.Equals(existing.Name, HideNonMonolithFilterName, StringComparison.Ordinal))
                    {
                        existing.Name = HideNonMonolithFilterName;
                    }
                }
                catch { }
                return existing.Id;
            }

            // Only reached when no filter by either name exists; a creation failure propagates to
            // the caller.
            var created = ParameterFilterElement.Create(document, HideNonMonolithFilterName, categories, filter);
            return created.Id;
        }

        /// <summary>
        /// Finds the model-group parameter in three stages: a built-in parameter by label, then
        /// filterable parameters of each candidate category, then parameters on the first instance
        /// of each category and on its type. Returns InvalidElementId if every stage fails.
        /// </summary>
        private static ElementId FindModelGroupParameterId(Document document)
        {
            var builtIn = FindModelGroupBuiltInParameterId();
            if (builtIn != null && builtIn != ElementId.InvalidElementId)
            {
                return builtIn;
            }

            // Stage two asks each category on its own for its filterable parameters and resolves
            // their names; the first category giving a match decides.
            foreach (var bic in FilterCategories)
            {
                var ids = new List<ElementId> { new(bic) };
                var common = ParameterFilterUtilities.GetFilterableParametersInCommon(document, ids);
                var match = FindModelGroupInIds(document, common);
                if (match != ElementId.InvalidElementId)
                {
                    return match;
                }
            }

            // Stage three inspects real elements, so it can find parameters that only appear on
            // placed instances or their types.
            foreach (var bic in FilterCategories)
            {
                var element = new FilteredElementCollector(document)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType()
                    .FirstElement();
                if (element == null)
                {
                    continue;
                }

                var match = FindModelGroupOnElement(element);
                if (match != ElementId.InvalidElementId)
                {
                    return match;
                }

                // The type is checked only when the instance itself has no match; an invalid type
                // id yields null and is skipped.
                var type = document.GetElement(element.GetTypeId());
                if (type != null)
                {
                    match = FindModelGroupOnElement(type);
                    if (match != ElementId.InvalidElementId)
                    {
                        return match;
                    }
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Looks for a built-in parameter whose UI label passes IsModelGroupName. Labels follow the
        /// Revit UI language, so both Russian and English names are accepted.
        /// </summary>
        private static ElementId FindModelGroupBuiltInParameterId()
        {
            try
            {
                // A fixed raw built-in parameter value is tried first and accepted only if its
                // label passes the name test.
                var bip = (BuiltInParameter)(-1010109);
                if (IsModelGroupName(LabelUtils.GetLabelFor(bip)))
                {
                    return new ElementId(bip);
                }
            }
            catch { }

            // Fallback scans every BuiltInParameter value. Values whose label lookup throws are
            // skipped, and the first matching label wins.
            foreach (BuiltInParameter candidate in Enum.GetValues(typeof(BuiltInParameter)))
            {
                string label;
                try { label = LabelUtils.GetLabelFor(candidate); }
                catch { continue; }

                if (IsModelGroupName(label))
                {
                    return new ElementId(candidate);
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Returns the first parameter id whose resolved name passes IsModelGroupName, or
        /// InvalidElementId for null or no match.
        /// </summary>
        private static ElementId FindModelGroupInIds(Document document, IEnumerable<ElementId> parameterIds)
        {
            if (parameterIds == null)
            {
                return ElementId.InvalidElementId;
            }

            foreach (var parameterId in parameterIds)
            {
                var label = ResolveParameterName(document, parameterId);
                if (IsModelGroupName(label))
                {
                    return parameterId;
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Searches one element: the fixed built-in parameter, then lookups by the four accepted
        /// names, then all parameters, then the ordered parameters. The first hit wins, and null
        /// returns InvalidElementId.
        /// </summary>
        private static ElementId FindModelGroupOnElement(Element element)
        {
            if (element == null)
            {
                return ElementId.InvalidElementId;
            }

            try
            {
                var direct = element.get_Parameter((BuiltInParameter)(-1010109));
                if (direct != null)
                {
                    return direct.Id;
                }
            }
            catch { }

            // LookupParameter finds parameters by name; the result is checked again with
            // IsModelGroupName before it is accepted.
            foreach (var name in new[] { "Группа модели", "Model Group", "Модель", "Model" })
            {
                var named = element.LookupParameter(name);
                if (named != null && IsModelGroupName(named.Definition?.Name))
                {
                    return named.Id;
                }
            }

            foreach (Parameter parameter in element.Parameters)
            {
                if (IsModelGroupName(parameter?.Definition?.Name))
                {
                    return parameter.Id;
                }
            }

            // Used when the Parameters loop finds nothing; a null ordered list returns
            // InvalidElementId.
            var ordered = element.GetOrderedParameters();
            if (ordered == null)
            {
                return ElementId.InvalidElementId;
            }

            foreach (var parameter in ordered)
            {
                if (IsModelGroupName(parameter?.Definition?.Name))
                {
                    return parameter.Id;
                }
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Exact, case-insensitive match against four accepted names; substrings do not count, and
        /// blank input is false.
        /// </summary>
        private static bool IsModelGroupName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.Equals("Группа модели", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Model Group", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Модель", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("Model", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for the two raw category ids treated as grid categories here; used to strip them
        /// from filter categories.
        /// </summary>
        private static bool IsGridCategoryId(ElementId id)
        {
            var raw = RevitElementId.RawInt(id);
            return raw == -2000220 || raw == -2006040;
        }

        /// <summary>
        /// Returns, in FilterCategories order, each category whose filterable parameters include
        /// parameterId. A category listed twice is added twice.
        /// </summary>
        private static List<ElementId> CategoriesWithFilterableParameter(Document document, ElementId parameterId)
        {
            var result = new List<ElementId>();
            foreach (var bic in FilterCategories)
            {
                var categoryId = new ElementId(bic);
                var common = ParameterFilterUtilities.GetFilterableParametersInCommon(document, new List<ElementId> { categoryId });
                if (common != null && common.Contains(parameterId))
                {
                    result.Add(categoryId);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first parameter filter whose name matches case-insensitively, or null.
        /// </summary>
        private static ParameterFilterElement FindFilter(Document document, string name)
        {
            return new FilteredElementCollector(document)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns a parameter id into a display name: the label of a built-in parameter, falling
        /// back to its enum name, or the definition name of a shared parameter. Any other id, or
        /// any failure, gives null, which IsModelGroupName rejects.
        /// </summary>
        private static string ResolveParameterName(Document document, ElementId parameterId)
        {
            try
            {
                if (RevitEnum.TryGet<BuiltInParameter>(RevitElementId.Long(parameterId), out var bip))
                {
                    try { return LabelUtils.GetLabelFor(bip); }
                    catch { return bip.ToString(); }
                }

                // Only shared parameters are resolved this way; a project parameter that is not
                // shared yields null and is never matched.
                var element = document.GetElement(parameterId);
                if (element is SharedParameterElement shared &&
                    shared.GetDefinition() != null)
                {
                    return shared.GetDefinition().Name;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Thin wrapper over the factory, so each rule in EnsureHideNonMonolithFilter is built the
        /// same way.
        /// </summary>
        private static Autodesk.Revit.DB.FilterRule CreateNotContainsRule(
            ElementId parameterId,
            string value)
        {
            return ParameterFilterRuleFactory.CreateNotContainsRule(parameterId, value);
        }

        /// <summary>
        /// Adds the filter to the view if it is absent, turns its visibility off and clears its
        /// overrides. An invalid id does nothing. AddFilter and SetFilterVisibility are not caught,
        /// so their errors reach the caller.
        /// </summary>
        private static void ApplyHideNonMonolithFilter(View view, ElementId filterId)
        {
            if (filterId == null || filterId == ElementId.InvalidElementId)
            {
                return;
            }

            // Revit throws when a filter is added twice, so the membership check comes first.
            if (!view.GetFilters().Contains(filterId))
            {
                view.AddFilter(filterId);
            }

            // With visibility off, every element that passes the filter's rules is hidden in this
            // view.
            view.SetFilterVisibility(filterId, false);

            try
            {
                // Blank overrides stop an earlier color on this filter from tinting anything.
                view.SetFilterOverrides(filterId, new OverrideGraphicSettings());
            }
            catch { }
        }

        /// <summary>
        /// Builds overrides that paint surfaces and cut faces in one color with the given
        /// transparency. Both fill patterns are set only when a valid fill pattern id is given;
        /// otherwise only the colors are set.
        /// </summary>
        private static OverrideGraphicSettings BuildSolidOverrides(
            Color color,
            int transparency,
            ElementId solidFillId)
        {
            var settings = new OverrideGraphicSettings();

            try
            {
                settings.SetHalftone(false);
            }
            catch { }

            settings.SetSurfaceTransparency(transparency);
            settings.SetSurfaceForegroundPatternColor(color);
            settings.SetSurfaceBackgroundPatternColor(color);
            settings.SetCutForegroundPatternColor(color);
            settings.SetCutBackgroundPatternColor(color);

            // Foreground and background, surface and cut all use the same pattern, so the element
            // looks the same from every side and in section.
            if (solidFillId != null && solidFillId != ElementId.InvalidElementId)
            {
                settings.SetSurfaceForegroundPatternId(solidFillId);
                settings.SetSurfaceBackgroundPatternId(solidFillId);
                settings.SetCutForegroundPatternId(solidFillId);
                settings.SetCutBackgroundPatternId(solidFillId);
            }

            return settings;
        }

        /// <summary>
        /// Keeps the transparency within 0 to 100, the range SetSurfaceTransparency accepts; for
        /// example 130 becomes 100 and -5 becomes 0.
        /// </summary>
        private static int ClampTransparency(int value)
        {
            if (value < 0)
            {
                return 0;
            }

            if (value > 100)
            {
                return 100;
            }

            return value;
        }
    }
}
