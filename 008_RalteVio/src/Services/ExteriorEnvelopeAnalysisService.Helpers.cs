/*
 * Helpers for exterior envelope analysis. The geometry helpers move boxes and points from a source
 * document into host coordinates, find centres and midpoints, and turn box extents or the computed
 * area parameter into sizes. The text helpers build the strings used to classify openings, name
 * types and levels, find the insulation word, and escape CSV cells. Two private classes carry
 * per-segment room boundary data between the analysis steps. Apart from the level normalizer
 * field, every member is static and keeps no state.
 */
using Autodesk.Revit.DB;
using RalteVio.Model;
using RevitArchitecture = Autodesk.Revit.DB.Architecture;

namespace RalteVio.Services;

public partial class ExteriorEnvelopeAnalysisService
{
    private readonly LevelNormalizationService _levelNormalizer = new();
    /// <summary>
    /// Holds one room boundary segment: its curve in the source document and in host coordinates,
    /// the wall and candidate it was tied to, and its segment index; ElementId stays
    /// InvalidElementId until assigned.
    /// </summary>
    private class RoomBoundaryInfo
    {
        public Curve SourceCurve { get; set; }
        public Curve HostCurve { get; set; }
        public Wall Wall { get; set; }
        public ExteriorWallCandidate Candidate { get; set; }
        public int SegmentIndex { get; set; }
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
    }
    /// <summary>
    /// Holds one room-side piece of exterior wall, with its host curve, length, overlap with the
    /// base wall and flags for curtain walls and hidden wall identity.
    /// </summary>
    private class RoomExteriorSideSegment
    {
        public Wall SourceWall { get; set; }
        public ExteriorWallCandidate Candidate { get; set; }
        public ExteriorWallCandidate BaseWall { get; set; }
        public Curve HostCurve { get; set; }
        public double LengthM { get; set; }
        public double BaseOverlap { get; set; }
        public int SegmentIndex { get; set; }
        public bool IsCurtainWall { get; set; }
        public bool HideWallIdentity { get; set; }
    }

    /// <summary>
    /// Transforms all eight corners rather than just Min and Max, so a rotated box is still fully
    /// enclosed. For example, a 90° turn about Z of (0,0,0)-(2,1,1) yields X in [-1,0] and Y in
    /// [0,2].
    /// </summary>
    private static BoundingBoxXYZ TransformBox(BoundingBoxXYZ box, Transform transform)
    {
        if (box == null) return null;
        XYZ[] points = new[]
        {
            new XYZ(box.Min.X,box.Min.Y,box.Min.Z), new XYZ(box.Min.X,box.Min.Y,box.Max.Z),
            new XYZ(box.Min.X,box.Max.Y,box.Min.Z), new XYZ(box.Min.X,box.Max.Y,box.Max.Z),
            new XYZ(box.Max.X,box.Min.Y,box.Min.Z), new XYZ(box.Max.X,box.Min.Y,box.Max.Z),
            new XYZ(box.Max.X,box.Max.Y,box.Min.Z), new XYZ(box.Max.X,box.Max.Y,box.Max.Z)
        }.Select(transform.OfPoint).ToArray();
        return new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p=>p.X),points.Min(p=>p.Y),points.Min(p=>p.Z)),
            Max = new XYZ(points.Max(p=>p.X),points.Max(p=>p.Y),points.Max(p=>p.Z))
        };
    }
    /// <summary>
    /// Tries the point location first, then the curve's normalized midpoint, then the model
    /// bounding box centre; returns null when none exists.
    /// </summary>
    private static XYZ GetElementCenter(Element element, Transform sourceToHost)
    {
        if (element == null) return null;
        if (element.Location is LocationPoint point) return sourceToHost.OfPoint(point.Point);
        if (element.Location is LocationCurve curve) return sourceToHost.OfPoint(curve.Curve.Evaluate(0.5, true));
        var box = element.get_BoundingBox(null);
        return box == null ? null : sourceToHost.OfPoint((box.Min + box.Max) * 0.5);
    }
    /// <summary>
    /// If Evaluate throws, it falls back to the middle tessellated point, for example index 2 of 5
    /// points.
    /// </summary>
    private static XYZ GetCurveMidpoint(Curve curve)
    {
        if (curve == null) return null;
        try { return curve.Evaluate(0.5, true); }
        catch { var pts=Tessellate(curve); return pts==null||pts.Count==0?null:pts[pts.Count/2]; }
    }
    private static XYZ CurveStart(Curve curve) => curve?.GetEndPoint(0);
    private static XYZ CurveEnd(Curve curve) => curve?.GetEndPoint(1);
    /// <summary>
    /// Uses HOST_AREA_COMPUTED only when it is a positive double. Otherwise it multiplies the box
    /// plan length by its height, for example 3 ft × 10 ft = 30 ft² before conversion.
    /// </summary>
    private static double ReadAreaM2(Element element, BoundingBoxXYZ box)
    {
        if (element == null) return 0;
        var parameter = element.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
        if (parameter != null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > 0)
            return RevitUnitService.ToSquareMeters(parameter.AsDouble());
        return RevitUnitService.ToSquareMeters(BoxLengthFeet(box) * BoxHeightFeet(box));
    }
    private static double BoxLengthM(BoundingBoxXYZ box) => RevitUnitService.ToMeters(BoxLengthFeet(box));
    private static double BoxHeightM(BoundingBoxXYZ box) => RevitUnitService.ToMeters(BoxHeightFeet(box));
    /// <summary>
    /// Takes the larger of the X and Y spans as length, so spans of 4 and 1 give 4.
    /// </summary>
    private static double BoxLengthFeet(BoundingBoxXYZ box) => box == null ? 0 : Math.Max(Math.Abs(box.Max.X - box.Min.X), Math.Abs(box.Max.Y - box.Min.Y));
    private static double BoxHeightFeet(BoundingBoxXYZ box) => box == null ? 0 : Math.Abs(box.Max.Z - box.Min.Z);
    /// <summary>
    /// Maps the three opening categories to fixed captions; curtain panels are split by
    /// LooksLikeDoor, and any other category gets the default caption.
    /// </summary>
    private static string TypeForCategory(Element element, BuiltInCategory category)
    {
        if (category == BuiltInCategory.OST_Windows) return "ОК";
        if (category == BuiltInCategory.OST_Doors) return "НД";
        if (category == BuiltInCategory.OST_CurtainWallPanels) return LooksLikeDoor(element) ? "Витражная дверь" : "Панель витража";
        return "Не определено";
    }
    /// <summary>
    /// A plain substring test on the lowercased name, category, type and family text, so the stem
    /// can match inside a longer word.
    /// </summary>
    private static bool LooksLikeDoor(Element element) { string text = ElementSearchText(element).ToLowerInvariant(); return text.Contains("двер") || text.Contains("door"); }
    private static string ElementSearchText(Element element)
    {
        List<string> parts = new List<string>();
        Add(parts, SafeName(element));
        Add(parts, element?.Category?.Name);
        ElementId typeId = element?.GetTypeId() ?? ElementId.InvalidElementId;
        ElementType type = typeId != ElementId.InvalidElementId ? element.Document.GetElement(typeId) as ElementType : null;
        Add(parts, SafeName(type));
        Add(parts, type?.FamilyName);
        return string.Join(" ", parts);
    }
    /// <summary>
    /// Gives "Family : Type" when both are non-blank, otherwise the type name alone, which may be
    /// empty.
    /// </summary>
    private static string ElementTypeName(Element element) { ElementId tid = element?.GetTypeId() ?? ElementId.InvalidElementId; ElementType t = tid != ElementId.InvalidElementId ? element.Document.GetElement(tid) as ElementType : null; string f = t?.FamilyName, n = SafeName(t); return string.IsNullOrWhiteSpace(f) || string.IsNullOrWhiteSpace(n) ? n : f + " : " + n; }
    private static string ElementLevelName(Element element)
    {
        if (element == null) return string.Empty;
        ElementId levelId = ElementId.InvalidElementId;
        // For walls, the base constraint parameter wins; LevelId is used only when that parameter
        // is missing. A valid id whose element is not found yields null rather than an empty
        // string.
        if (element is Wall wall)
        {
            Autodesk.Revit.DB.Parameter levelParameter = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            levelId = levelParameter?.AsElementId() ?? wall.LevelId;
        }
        else
        {
            levelId = element.LevelId;
        }
        if (levelId == ElementId.InvalidElementId) return string.Empty;
        return element.Document.GetElement(levelId)?.Name;
    }
    /// <summary>
    /// Whole-word search: a match counts only if the characters on both sides are not letters or
    /// digits. After a rejected match, scanning resumes past it, so a later standalone occurrence
    /// is still found.
    /// </summary>
    private static bool ContainsExactInsulationWord(string typeName)
    {
        string text = typeName ?? string.Empty;
        for (int index = 0; index < text.Length;)
        {
            int position = text.IndexOf(InsulationWord, index, StringComparison.OrdinalIgnoreCase);
            if (position < 0) return false;
            int before = position - 1, after = position + InsulationWord.Length;
            bool validStart = before < 0 || !char.IsLetterOrDigit(text[before]), validEnd = after >= text.Length || !char.IsLetterOrDigit(text[after]);
            if (validStart && validEnd) return true;
            index = position + InsulationWord.Length;
        }
        return false;
    }
    private static double FeetToMm(double feet) => RevitUnitService.ToMeters(feet) * 1000.0;
    /// <summary>
    /// Midpoints round away from zero, so 0.125 becomes 0.13.
    /// </summary>
    private static double Round2(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Quotes only values holding a semicolon, quote or line break, doubling inner quotes, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string value) { value = value ?? string.Empty; return value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\""; }
    /// <summary>
    /// The number and its trailing space are left out when blank, and a placeholder replaces a
    /// blank name.
    /// </summary>
    private static string RoomGroupCaption(ExteriorEnvelopeRow row) { string number = string.IsNullOrWhiteSpace(row?.RoomNumber) ? string.Empty : row.RoomNumber.Trim() + " "; string name = string.IsNullOrWhiteSpace(row?.RoomName) ? "<не найдено>" : row.RoomName.Trim(); return "Помещение: " + number + name; }
    /// <summary>
    /// Any exception from the Name getter is swallowed and becomes an empty string.
    /// </summary>
    private static string SafeName(Element element) { try { return element?.Name ?? string.Empty; } catch { return string.Empty; } }
    /// <summary>
    /// Skips blank values so the space-joined search text has no empty gaps.
    /// </summary>
    private static void Add(List<string> parts, string value) { if (!string.IsNullOrWhiteSpace(value)) parts.Add(value); }
}
