/*
 * Builds per-storey 3D views in the host Revit document for comparing architecture and structure
 * models, where one of the two is a loaded link. Run checks its inputs and computes one XY outline
 * of walls and floors across the host and the transformed link. Inside a single transaction it
 * ensures a view template per requested category. Then, for each selected level, it reuses or
 * creates a named isometric view, resets the link's overrides, applies graphics through
 * ArKjViewGraphicsService and fits a section box to that storey. The settings loaded in the
 * constructor feed the templates, the view graphics and the fallback storey height.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Визуальный анализ АР и КЖ: 3D-виды на этаж (стены, перекрытия).
    /// </summary>
    public sealed class ArKjVisualAnalysisService
    {
        /// <summary>Префикс имени видов.</summary>
        public const string ViewNamePrefix = "Визуальный анализ АР-КЖ";

        /// <summary>
        /// These suffixes become part of each view name, and views are found again by that name, so
        /// changing them makes the next run create new views instead of updating the old ones.
        /// </summary>
        public const string WallsSuffix = "Стены";
        public const string FloorsSuffix = "Плиты";

        /// <summary>
        /// Shared by every run of this instance: passed to template and graphics setup, and its
        /// DefaultStoreyHeightMm sizes boxes for the topmost level.
        /// </summary>
        private readonly ArKjVisualSettings _settings;

        public ArKjVisualAnalysisService(ArKjVisualSettings settings = null)
        {
            // The store returns defaults when the file is missing or unreadable, so _settings is
            // not null after construction.
            _settings = settings ?? new ArKjVisualSettingsStore().Load();
        }

        /// <summary>
        /// Определяет роль по имени модели (грубо для ручного назначения в UI).
        /// </summary>
        public static ArKjDisciplineRole GuessRole(string name)
        {
            // Null, empty or whitespace names give Unknown, which Run rejects.
            if (string.IsNullOrWhiteSpace(name))
                return ArKjDisciplineRole.Unknown;

            // Upper-casing once lets every marker below match regardless of case, for both Latin
            // and Cyrillic text.
            var n = name.ToUpperInvariant();
            // Structure markers are tested first, so a name holding both kinds of marker, such as
            // "DOM_AR_KJ", is classed as Structure.
            if (n.Contains("КЖ") || n.Contains("KJ") || n.Contains("_STR") || n.Contains("-STR") ||
                n.Contains("CONSTRUCT") || n.Contains("КАРКАС"))
                return ArKjDisciplineRole.Structure;
            // These are plain substring tests, so "House_ARCH" gives Architecture, and so does any
            // other name containing "AR", such as "GARAGE".
            if (n.Contains("АР") || n.Contains("AR") || n.Contains("_ARC") || n.Contains("-ARC") ||
                n.Contains("ARCH"))
                return ArKjDisciplineRole.Architecture;
            return ArKjDisciplineRole.Unknown;
        }

        /// <summary>
        /// Returns the short discipline label for UI display, with a dash for Unknown or any other
        /// value.
        /// </summary>
        public static string RoleLabel(ArKjDisciplineRole role)
        {
            switch (role)
            {
                case ArKjDisciplineRole.Architecture:
                    return "АР";
                case ArKjDisciplineRole.Structure:
                    return "КЖ";
                default:
                    return "—";
            }
        }

        /// <summary>
        /// Returns the views it created or reused, in order of level elevation; any validation
        /// failure throws before the transaction starts, so the document is left unchanged.
        /// </summary>
        public ArKjVisualRunResult Run(
            Document hostDocument,
            UIDocument uiDocument,
            ArKjDisciplineRole hostRole,
            RevitLinkInstance linkInstance,
            ArKjDisciplineRole linkRole,
            IList<Level> levels,
            bool includeWalls,
            bool includeFloors)
        {
            if (hostDocument == null) throw new System.ArgumentNullException(nameof(hostDocument));
            // Both a null link and a link whose document is not loaded are reported as
            // ArgumentException.
            if (linkInstance == null) throw new System.ArgumentException("Нужна загруженная связь смежного раздела (АР или КЖ).");
            if (linkInstance.GetLinkDocument() == null)
                throw new System.ArgumentException("Связь не загружена. Загрузите файл АР или КЖ.");
            // Both roles must be assigned and must differ, so one side is AR and the other KJ.
            if (hostRole == ArKjDisciplineRole.Unknown || linkRole == ArKjDisciplineRole.Unknown)
                throw new System.ArgumentException("Назначьте роли АР и КЖ для текущей модели и связи.");
            if (hostRole == linkRole)
                throw new System.ArgumentException("Роли текущей модели и связи должны отличаться (АР и КЖ).");
            if (levels == null || levels.Count == 0)
                throw new System.ArgumentException("Выберите хотя бы один этаж.");
            if (!includeWalls && !includeFloors)
                throw new System.ArgumentException("Включите Стены и/или Перекрытия.");

            // This link-to-host transform is used only to place the link's element boxes into host
            // coordinates for the XY extents.
            var transform = linkInstance.GetTotalTransform();
            if (transform == null)
                throw new System.InvalidOperationException(
                    "Не удалось получить Transform связи. Проверьте общие координаты.");

            var result = new ArKjVisualRunResult();
            // Looked up once and passed to both the template setup and the per-view graphics.
            var solidFillId = ArKjViewGraphicsService.FindSolidFillId(hostDocument);
            // The first 3D view family type found is used for every created view and template.
            var viewType = new FilteredElementCollector(hostDocument)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional);
            if (viewType == null)
                throw new System.InvalidOperationException("В проекте нет типа 3D-вида.");

            // Selected levels are processed bottom to top, while allLevels holds every level in
            // the project, so that an upper bound exists even for storeys whose next level was not
            // selected.
            var orderedLevels = levels.OrderBy(l => l.Elevation).ToList();
            var allLevels = new FilteredElementCollector(hostDocument)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Computed once, before the transaction, and shared by all views; only its X and Y are
            // used, because the heights come from the levels.
            var xyExtents = ComputeProjectXyExtents(hostDocument, linkInstance, transform, includeWalls, includeFloors);

            // All template, view and section-box changes happen in this one transaction; an
            // exception before Commit disposes it uncommitted, and Revit then rolls the changes
            // back.
            using (var tx = new Transaction(hostDocument, "ZALLAVEL: Визуальный анализ АР-КЖ"))
            {
                tx.Start();

                // Templates are ensured once per requested category, before any view is
                // configured.
                if (includeWalls)
                    ArKjViewGraphicsService.EnsureViewTemplate(hostDocument, viewType, ArKjCheckCategoryKind.Walls, _settings, solidFillId);
                if (includeFloors)
                    ArKjViewGraphicsService.EnsureViewTemplate(hostDocument, viewType, ArKjCheckCategoryKind.Floors, _settings, solidFillId);

                foreach (var level in orderedLevels)
                {
                    // The next level is the first project level strictly above this one (with a
                    // 1e-6 tolerance for equal elevations); for the topmost level it is null, and
                    // the default storey height is used instead.
                    var nextLevel = allLevels.FirstOrDefault(l => l.Elevation > level.Elevation + 1e-6);

                    if (includeWalls)
                    {
                        // Found by case-insensitive name if it already exists, so a rerun
                        // reconfigures the same view.
                        var wallView = GetOrCreateView(hostDocument, viewType,
                            BuildViewName(WallsSuffix, level.Name));
                        // The link's element overrides are cleared before the graphics are
                        // applied, so settings from an earlier run do not linger on the link.
                        ClearLegacyOverrides(wallView, linkInstance);
                        ArKjViewGraphicsService.PrepareAnalysisView(wallView);
                        ArKjViewGraphicsService.ApplyViewGraphics(
                            wallView, hostDocument, ArKjCheckCategoryKind.Walls,
                            hostRole, linkInstance, linkRole, _settings, solidFillId);
                        // Example for walls: level at 0 and next level at 3000 mm give Z from -100
                        // mm to 2800 mm.
                        ApplySectionBox(wallView, BuildSectionBoxFromExtents(
                            xyExtents, level, nextLevel, bottomOffsetMm: -100, topOffsetFromNextMm: -200));
                        ArKjViewGraphicsService.HideHostGrids(wallView, hostDocument);
                        result.Views.Add(new ArKjCreatedViewInfo
                        {
                            ViewId = wallView.Id,
                            LevelId = level.Id,
                            LevelName = level.Name,
                            Category = ArKjCheckCategoryKind.Walls,
                            Name = wallView.Name
                        });
                    }

                    if (includeFloors)
                    {
                        var floorView = GetOrCreateView(hostDocument, viewType,
                            BuildViewName(FloorsSuffix, level.Name));
                        ClearLegacyOverrides(floorView, linkInstance);
                        ArKjViewGraphicsService.PrepareAnalysisView(floorView);
                        ArKjViewGraphicsService.ApplyViewGraphics(
                            floorView, hostDocument, ArKjCheckCategoryKind.Floors,
                            hostRole, linkInstance, linkRole, _settings, solidFillId);
                        // Example for floors: level at 0 and next level at 3000 mm give Z from
                        // -500 mm to 2500 mm, so the slab lying under the storey is included.
                        ApplySectionBox(floorView, BuildSectionBoxFromExtents(
                            xyExtents, level, nextLevel, bottomOffsetMm: -500, topOffsetFromNextMm: -500));
                        ArKjViewGraphicsService.HideHostGrids(floorView, hostDocument);
                        result.Views.Add(new ArKjCreatedViewInfo
                        {
                            ViewId = floorView.Id,
                            LevelId = level.Id,
                            LevelName = level.Name,
                            Category = ArKjCheckCategoryKind.Floors,
                            Name = floorView.Name
                        });
                    }
                }

                // The views exist in the document only after this commit.
                tx.Commit();
            }

            // The count includes views that were reused, not just newly created ones.
            result.Message = $"Создано видов: {result.Views.Count}. Откройте их в диспетчере проекта (Визуальный анализ АР-КЖ_…).";
            return result;
        }

        /// <summary>
        /// Имя вида без спецсимволов Revit (двоеточия в имени вызывали исключение транзакции).
        /// </summary>
        public static string BuildViewName(string categoryLabel, string levelName)
        {
            // Example: category "Стены" and level "Уровень 1:0" give "Визуальный анализ
            // АР-КЖ_Стены_Уровень 1_0".
            var safe = SanitizeName(levelName);
            return $"{ViewNamePrefix}_{categoryLabel}_{safe}";
        }

        private static string SanitizeName(string name)
        {
            // Blank level names all map to the same placeholder, so such levels share one view
            // name.
            if (string.IsNullOrWhiteSpace(name))
                return "Этап";

            var sb = new StringBuilder(name.Length);
            // The name is trimmed before characters are replaced; the builder capacity is taken
            // from the untrimmed length.
            var trimmed = name.Trim();
            foreach (var ch in trimmed)
            {
                // Each listed character is replaced with an underscore and all other characters
                // are kept, so the output has the same length as the trimmed input.
                switch (ch)
                {
                    case '{':
                    case '}':
                    case '[':
                    case ']':
                    case ';':
                    case '\\':
                    case ':':
                    case '<':
                    case '>':
                    case '?':
                    case '`':
                    case '~':
                        sb.Append('_');
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }

        private View3D GetOrCreateView(Document document, ViewFamilyType viewType, string name)
        {
            // Only non-template 3D views are matched, and the comparison ignores case; the first
            // match is returned.
            var existing = new FilteredElementCollector(document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name, System.StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            // New views are isometric 3D views of the shared view type.
            var view = View3D.CreateIsometric(document, viewType.Id);
            try
            {
                view.Name = name;
            }
            catch
            {
                // If Revit rejects the name, a time suffix (HHmmss) is appended; a later run will
                // not find that view under the plain name and will create another one.
                view.Name = $"{name} {System.DateTime.Now:HHmmss}";
            }

            return view;
        }

        private static void ClearLegacyOverrides(View3D view, RevitLinkInstance linkInstance)
        {
            // With no link instance there is nothing to reset.
            if (linkInstance == null)
                return;

            try
            {
                // An empty OverrideGraphicSettings removes any element override on the link
                // instance in this view; failures are ignored.
                view.SetElementOverrides(linkInstance.Id, new OverrideGraphicSettings());
            }
            catch
            {
                // У импортов в 3D override ссылки не всегда поддерживается.
            }
        }

        private static void ApplySectionBox(View3D view, BoundingBoxXYZ sectionBox)
        {
            // A null view or box leaves the view untouched.
            if (view == null || sectionBox == null)
                return;

            try
            {
                // The crop box is turned off so that only the section box limits what the view
                // shows; a failure here does not stop the section box from being set.
                view.CropBoxActive = false;
            }
            catch
            {
                // CropBoxActive может быть недоступен.
            }

            // The section box is switched on before it is set, so the new box takes effect.
            view.IsSectionBoxActive = true;
            view.SetSectionBox(sectionBox);
        }

        /// <summary>
        /// Расширяет section box, если оси лежат за его пределами.
        /// </summary>
        private static void ExpandSectionBoxForHostGrids(View3D view, Document document)
        {
            if (view == null || document == null || !view.IsSectionBoxActive)
                return;

            try
            {
                var box = view.GetSectionBox();
                if (box == null)
                    return;

                var boxTransform = box.Transform ?? Transform.Identity;
                var inverse = boxTransform.Inverse;
                var min = box.Min;
                var max = box.Max;
                var changed = false;

                foreach (var element in new FilteredElementCollector(document)
                             .OfClass(typeof(Grid))
                             .WhereElementIsNotElementType())
                {
                    var grid = element as Grid;
                    var curve = grid?.Curve;
                    if (curve == null)
                        continue;

                    IList<XYZ> points;
                    try
                    {
                        points = curve.Tessellate();
                    }
                    catch
                    {
                        continue;
                    }

                    if (points == null)
                        continue;

                    foreach (var p in points)
                    {
                        var local = inverse.OfPoint(p);
                        min = new XYZ(
                            System.Math.Min(min.X, local.X),
                            System.Math.Min(min.Y, local.Y),
                            min.Z);
                        max = new XYZ(
                            System.Math.Max(max.X, local.X),
                            System.Math.Max(max.Y, local.Y),
                            max.Z);
                        changed = true;
                    }
                }

                if (!changed)
                    return;

                var padding = RevitUnitService.FromMeters(2.0);
                box.Min = new XYZ(min.X - padding, min.Y - padding, min.Z);
                box.Max = new XYZ(max.X + padding, max.Y + padding, max.Z);
                view.SetSectionBox(box);
            }
            catch
            {
                // Оси не критичны.
            }
        }

        private BoundingBoxXYZ BuildSectionBoxFromExtents(
            Outline xyExtents, Level level, Level nextLevel, double bottomOffsetMm, double topOffsetFromNextMm)
        {
            // Offsets are given in millimetres and converted to internal units before they are
            // added to the elevations.
            var z0 = level.Elevation + RevitUnitService.FromMillimeters(bottomOffsetMm);
            // With no level above, the top is taken one default storey height above this level.
            var nextElevation = nextLevel != null
                ? nextLevel.Elevation
                : level.Elevation + RevitUnitService.FromMillimeters(_settings.DefaultStoreyHeightMm);
            var z1 = nextElevation + RevitUnitService.FromMillimeters(topOffsetFromNextMm);
            // If the offsets cross over, the box gets a minimum height: with a default storey
            // height of 3000 mm that is max(300, 750) = 750 mm above z0.
            if (z1 <= z0 + 1e-6)
                z1 = z0 + RevitUnitService.FromMillimeters(System.Math.Max(300, _settings.DefaultStoreyHeightMm * 0.25));

            // XY padding of 8 m on each side of the combined wall and floor outline.
            double padding = RevitUnitService.FromMeters(8.0);
            XYZ min;
            XYZ max;
            // A null outline, meaning no walls or floors had a bounding box, falls back to a 100 m
            // square centred on the internal origin.
            if (xyExtents == null)
            {
                double half = RevitUnitService.FromMeters(50.0);
                min = new XYZ(0 - half, 0 - half, z0);
                max = new XYZ(half, half, z1);
            }
            else
            {
                min = new XYZ(xyExtents.MinimumPoint.X - padding, xyExtents.MinimumPoint.Y - padding, z0);
                max = new XYZ(xyExtents.MaximumPoint.X + padding, xyExtents.MaximumPoint.Y + padding, z1);
            }

            // No Transform is set, so the box is axis-aligned in model coordinates.
            return new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>
        /// Габарит по объектам КЖ и АР, чтобы бокс не обрезал половину проекта (Z оставляем из этажа).
        /// </summary>
        private static Outline ComputeProjectXyExtents(
            Document hostDocument,
            RevitLinkInstance linkInstance,
            Transform linkTransform,
            bool includeWalls,
            bool includeFloors)
        {
            // Stays null until the first element with a bounding box is found, and is returned as
            // null if none is found.
            Outline combined = null;
            // The host pass uses a null transform, so its boxes are taken as they are.
            AccumulateXyOutline(ref combined, hostDocument, null, includeWalls, includeFloors);

            var linkDoc = linkInstance?.GetLinkDocument();
            if (linkDoc != null)
                AccumulateXyOutline(ref combined, linkDoc, linkTransform, includeWalls, includeFloors);

            // Null when neither model has a wall or floor with a bounding box.
            return combined;
        }

        private static void AccumulateXyOutline(
            ref Outline outline,
            Document document,
            Transform transform,
            bool includeWalls,
            bool includeFloors)
        {
            // Only the categories requested for the run count toward the extents.
            var cats = new List<BuiltInCategory>();
            if (includeWalls)
                cats.Add(BuiltInCategory.OST_Walls);
            if (includeFloors)
                cats.Add(BuiltInCategory.OST_Floors);
            // With no categories requested, the outline is left unchanged.
            if (cats.Count == 0)
                return;

            var multiFilter = new ElementMulticategoryFilter(cats);
            foreach (var element in new FilteredElementCollector(document)
                         .WherePasses(multiFilter)
                         .WhereElementIsNotElementType())
            {
                // A null view gives the model bounding box; elements without one are skipped.
                var bbox = element.get_BoundingBox(null);
                if (bbox == null)
                    continue;

                var min = bbox.Min;
                var max = bbox.Max;
                // For a link, all eight corners are transformed and re-boxed, because a rotated
                // link would make the transformed Min and Max alone wrong; for example, a 90°
                // rotation swaps the roles of the X and Y ranges.
                if (transform != null)
                {
                    var corners = new[]
                    {
                        new XYZ(min.X, min.Y, min.Z),
                        new XYZ(max.X, min.Y, min.Z),
                        new XYZ(min.X, max.Y, min.Z),
                        new XYZ(max.X, max.Y, min.Z),
                        new XYZ(min.X, min.Y, max.Z),
                        new XYZ(max.X, min.Y, max.Z),
                        new XYZ(min.X, max.Y, max.Z),
                        new XYZ(max.X, max.Y, max.Z)
                    };
                    min = transform.OfPoint(corners[0]);
                    max = min;
                    for (var i = 1; i < corners.Length; i++)
                    {
                        var p = transform.OfPoint(corners[i]);
                        min = new XYZ(System.Math.Min(min.X, p.X), System.Math.Min(min.Y, p.Y), System.Math.Min(min.Z, p.Z));
                        max = new XYZ(System.Math.Max(max.X, p.X), System.Math.Max(max.Y, p.Y), System.Math.Max(max.Z, p.Z));
                    }
                }

                // Z is flattened to 0, so the outline covers only the plan extent.
                var xyMin = new XYZ(min.X, min.Y, 0);
                var xyMax = new XYZ(max.X, max.Y, 0);
                // The first box creates the outline and later boxes only extend it.
                if (outline == null)
                    outline = new Outline(xyMin, xyMax);
                else
                {
                    outline.AddPoint(xyMin);
                    outline.AddPoint(xyMax);
                }
            }
        }
    }

    /// <summary>
    /// Returned by Run: a summary message plus one entry per configured view.
    /// </summary>
    public sealed class ArKjVisualRunResult
    {
        public string Message { get; set; }
        /// <summary>
        /// Entries follow processing order: levels from low to high, with walls before floors
        /// within each level.
        /// </summary>
        public List<ArKjCreatedViewInfo> Views { get; } = new List<ArKjCreatedViewInfo>();
    }
}
