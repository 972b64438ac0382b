/*
 * Helpers that prepare generated floor plan views in a Revit document, plus private data holders
 * for walls, openings, grid axes, dimension chain segments and room labels. The view helpers
 * switch a plan to a floor plan type found by name, hide a fixed set of model categories, pick the
 * host level that matches a source level, and build view names that are valid and unused. Every
 * helper that changes the model ignores API exceptions, so a failed step leaves that element as it
 * was. As with any Revit model change, the view and parameter writes need an open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using RalteVio.Model;

namespace RalteVio.Services
{
    public partial class GostPlanDimensionService
    {
        /// <summary>
        /// Writes only when the element is non-null and has a writable, string-typed parameter with
        /// this name. In every other case, and when Set throws, it returns without writing, so
        /// callers never see an error from it.
        /// </summary>
        private static void SetTextParameter(Element element, string parameterName, string value)
        {
            Parameter parameter = element?.LookupParameter(parameterName);
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != StorageType.String)
                return;
            try { parameter.Set(value); } catch { }
        }
    
        /// <summary>
        /// Fixed schema identifier for dimension metadata. Extensible storage finds a schema by its
        /// GUID, so changing this value would stop earlier saved data from being read back.
        /// </summary>
        private static readonly Guid DimensionMetadataSchemaId = new Guid("E3B6A4BB-7B58-4B72-9DB7-5B373B7FC78A");
    
        /// <summary>
        /// Snapshot of one wall: its location line, width and height in feet, type and level names,
        /// classification flags and an outward direction vector.
        /// </summary>
        private class ExtWall
        {
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public Line Line { get; set; }
            public double WidthFeet { get; set; }
            public double HeightFeet { get; set; }
            public string TypeName { get; set; }
            public bool IsFinishLayer { get; set; }
            public bool IsCurtain { get; set; }
            public bool FunctionExterior { get; set; }
            public string LevelName { get; set; }
            public bool IsExterior { get; set; }
            public XYZ Outward { get; set; }
        }
    
        /// <summary>
        /// Opening data. The host wall and room ids stay InvalidElementId until they are known.
        /// </summary>
        private class OpeningInfo
        {
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public ElementId HostId { get; set; } = ElementId.InvalidElementId;
            public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
            public XYZ Center { get; set; }
            public double WidthFeet { get; set; }
            public double HeightFeet { get; set; }
            public XYZ Outward { get; set; }
            public string Kind { get; set; }
            public string Mark { get; set; }
            public bool IsCurtain { get; set; }
        }
    
        private class GridAxis
        {
            public string Name { get; set; }
            public Line Line { get; set; }
        }
    
        /// <summary>
        /// Span from TStart to TEnd along a line, with the openings that fall in it. The list has
        /// only a getter and starts empty, so it is never null.
        /// </summary>
        private class OpeningBlock
        {
            public double TStart { get; set; }
            public double TEnd { get; set; }
            public List<OpeningInfo> Openings { get; } = new List<OpeningInfo>();
        }
    
        /// <summary>
        /// Zone described by a unit direction, an outward vector, two coordinates measured along
        /// it, and a TMin..TMax span along the unit direction.
        /// </summary>
        private class UnheatedZone
        {
            public XYZ Unit { get; set; }
            public XYZ Outward { get; set; }
            public double AxisC { get; set; }
            public double OuterC { get; set; }
            public double TMin { get; set; }
            public double TMax { get; set; }
        }
    
        /// <summary>
        /// One dimension segment from TStart to TEnd along Unit. Chain tells which row the segment
        /// belongs to. SubText and TextShiftT carry optional extra text and how far to move it
        /// along the line.
        /// </summary>
        private class ChainSegment
        {
            public double TStart { get; set; }
            public double TEnd { get; set; }
            public double FaceCoordinate { get; set; }   // координата плоскости фасада вдоль outward
            public double DimCoordinate { get; set; }    // координата размерной линии вдоль outward
            public XYZ Unit { get; set; }
            public XYZ Normal { get; set; }
            public int Chain { get; set; }
            public string SubText { get; set; }
            public double TextShiftT { get; set; }
        }
    
        /// <summary>
        /// Room label with its text, the room values it shows (area in square metres, height in
        /// metres), an anchor point and a BoxMin/BoxMax extent.
        /// </summary>
        private class PlanLabel
        {
            public Room SourceRoom { get; set; }
            public ElementId RoomId { get; set; } = ElementId.InvalidElementId;
            public XYZ Point { get; set; }
            public string LevelName { get; set; }
            public string RoomName { get; set; }
            public double AreaM2 { get; set; }
            public double HeightM { get; set; }
            public string Text { get; set; }
            public XYZ BoxMin { get; set; }
            public XYZ BoxMax { get; set; }
        }
    
        /// <summary>
        /// Looks for a floor plan type whose name matches exactly, ignoring case. If there is none,
        /// it takes the first type whose name contains that string. It does nothing if no type
        /// matches or the view already uses that type.
        /// </summary>
        private static void EnsureFloorPlanViewType(Document document, ViewPlan view)
        {
            List<ViewFamilyType> types = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(v => v.ViewFamily == ViewFamily.FloorPlan)
                .ToList();
            ViewFamilyType floorPlanType = types.FirstOrDefault(t => string.Equals(t.Name, "План этажа", StringComparison.OrdinalIgnoreCase))
                                          ?? types.FirstOrDefault(t => t.Name.IndexOf("План этажа", StringComparison.OrdinalIgnoreCase) >= 0);
            if (floorPlanType == null || view.GetTypeId() == floorPlanType.Id)
                return;
            try { view.ChangeTypeId(floorPlanType.Id); } catch { }
        }
        /// <summary>
        /// Hides categories twice over: first by built-in id, then by localized name against the
        /// document's top-level categories. This catches names the built-in list misses. Categories
        /// missing from the document, or ones the view cannot hide, are skipped, and hiding the
        /// same category twice does no harm.
        /// </summary>
        private static void HideCategories(Document document, View view)
        {
            foreach (BuiltInCategory bic in HiddenBuiltInCategories())
            {
                Category category = Category.GetCategory(document, bic);
                if (category != null && view.CanCategoryBeHidden(category.Id))
                { try { view.SetCategoryHidden(category.Id, true); } catch { } }
            }
            foreach (string categoryName in HiddenCategoryNames())
            {
                Category category = document.Settings.Categories.Cast<Category>()
                    .FirstOrDefault(c => string.Equals(c.Name, categoryName, StringComparison.OrdinalIgnoreCase));
                if (category != null && view.CanCategoryBeHidden(category.Id))
                { try { view.SetCategoryHidden(category.Id, true); } catch { } }
            }
        }
        private static IEnumerable<BuiltInCategory> HiddenBuiltInCategories()
        {
            yield return BuiltInCategory.OST_GenericModel;
            yield return BuiltInCategory.OST_Furniture;
            yield return BuiltInCategory.OST_Sections;
            yield return BuiltInCategory.OST_PlumbingFixtures;
            yield return BuiltInCategory.OST_PipeInsulations;
            yield return BuiltInCategory.OST_DuctInsulations;
            yield return BuiltInCategory.OST_DuctTerminal;
            yield return BuiltInCategory.OST_DuctAccessory;
            yield return BuiltInCategory.OST_PipeAccessory;
            yield return BuiltInCategory.OST_PipeCurves;
            yield return BuiltInCategory.OST_FlexPipeCurves;
            yield return BuiltInCategory.OST_DuctCurves;
            yield return BuiltInCategory.OST_FlexDuctCurves;
            yield return BuiltInCategory.OST_MechanicalEquipment;
            yield return BuiltInCategory.OST_DuctFitting;
            yield return BuiltInCategory.OST_PipeFitting;
            yield return BuiltInCategory.OST_StructuralFraming;
            yield return BuiltInCategory.OST_EdgeSlab;
        }
        /// <summary>
        /// Some names come in both a "е" and an "ё" spelling, so either form in a model's category
        /// list is matched. The comparison also ignores case.
        /// </summary>
        private static IEnumerable<string> HiddenCategoryNames()
        {
            yield return "Обобщенные модели";
            yield return "Обобщённые модели";
            yield return "Мебель";
            yield return "Разрезы";
            yield return "Сантехнические приборы";
            yield return "Сантехническое оборудование";
            yield return "Материалы изоляции труб";
            yield return "Материалы изоляции воздуховодов";
            yield return "Воздухораспределители";
            yield return "Арматура воздуховодов";
            yield return "Арматура трубопроводов";
            yield return "Трубы";
            yield return "Воздуховоды";
            yield return "Оборудование";
            yield return "Соединительные детали воздуховодов";
            yield return "Соединительные детали трубопроводов";
            yield return "Соеденительные детали воздуховодов";
            yield return "Соеденительные детали трубопроводов";
            yield return "Каркас несущий";
            yield return "Несущий каркас";
            yield return "Ребра плит";
            yield return "Рёбра плит";
        }
        /// <summary>
        /// Tries three ways in turn: an exact trimmed name match (ignoring case), then the same
        /// floor index taken from the level name, then the nearest elevation. It returns null only
        /// when the host has no levels.
        /// </summary>
        private static Level FindHostLevel(Document hostDocument, Document sourceDocument, string levelName, int floorIndex, Transform sourceToHost)
        {
            List<Level> hostLevels = new FilteredElementCollector(hostDocument).OfClass(typeof(Level)).Cast<Level>().ToList();
            if (hostLevels.Count == 0)
                return null;

            // 1) Точное имя уровня
            Level named = hostLevels.FirstOrDefault(l =>
                string.Equals((l.Name ?? string.Empty).Trim(), (levelName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (named != null)
                return named;

            // 2) Поиск по этажности
            if (floorIndex != 0)
            {
                Level byFloor = hostLevels.FirstOrDefault(l => RoomCollectorService.FloorIndex(l.Name) == floorIndex);
                if (byFloor != null)
                    return byFloor;
            }

            // 3) Совпадение высоты с уровнем-источником
            Level sourceLevel = new FilteredElementCollector(sourceDocument)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault(l => string.Equals((l.Name ?? string.Empty).Trim(), (levelName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            // If the source level cannot be found by name, this falls back to the host level whose
            // elevation is closest to zero.
            if (sourceLevel == null)
                return hostLevels.OrderBy(l => Math.Abs(l.Elevation)).FirstOrDefault();

            // Only Z is used from the transformed point. For example, if the transform lifts by 3
            // ft, a source elevation of 10 ft maps to 13 ft, and the host level nearest 13 ft
            // wins. On a tie, the first level in collector order is kept.
            double hostElevation = sourceToHost.OfPoint(new XYZ(0, 0, sourceLevel.Elevation)).Z;
            return hostLevels.OrderBy(l => Math.Abs(l.Elevation - hostElevation)).FirstOrDefault();
        }
        /// <summary>
        /// Blank input becomes "Level". Otherwise the text is trimmed and each listed character is
        /// replaced with '_', so " Level {2} " becomes "Level _2_".
        /// </summary>
        private static string SafeViewName(string value)
        {
            string result = string.IsNullOrWhiteSpace(value) ? "Level" : value.Trim();
            foreach (char bad in new[] { '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                result = result.Replace(bad, '_');
            return result;
        }
        /// <summary>
        /// Existing view names are compared without case, because the set uses OrdinalIgnoreCase.
        /// If "Plan" and "Plan 2" both exist, the result is "Plan 3". After 998 taken suffixes, a
        /// timestamp suffix is used instead.
        /// </summary>
        private static string UniqueViewName(Document document, string preferred)
        {
            HashSet<string> names = new FilteredElementCollector(document)
                .OfClass(typeof(View))
                .Cast<View>()
                .Select(v => v.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(preferred))
                return preferred;
            for (int i = 2; i < 1000; i++)
            {
                string candidate = preferred + " " + i.ToString(CultureInfo.InvariantCulture);
                if (!names.Contains(candidate))
                    return candidate;
            }
            return preferred + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }
    
        /// <summary>
        /// Converts metres to whole millimetres, rounding halves away from zero, with invariant
        /// formatting. For example, 1.2345 becomes 1234.5 and then "1235", and -0.0005 becomes
        /// "-1".
        /// </summary>
        private static string Mm(double meters)
        {
            return Math.Round(meters * 1000.0, 0, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
