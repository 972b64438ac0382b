/*
 * Draws plan dimension chains as detail lines with text notes on a derived plan view, and prepares
 * that view. It also supplies the geometry helpers those chains rely on. The helpers share one
 * plan coordinate system: a unit vector u along a wall and a perpendicular n, so that At turns a
 * pair (t, c) into the point u·t + n·c. GetOrCreatePlanView finds, renames or builds the view and
 * passes every result through ConfigureView. DrawSegment turns one ChainSegment into a dimension
 * line, extension lines, ticks and a label. Every created annotation is tagged through
 * MarkElement. AddCurtainZones derives shallow zones behind short curtain walls from wall geometry
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RalteVio.Services;

/// <summary>
/// Построение размерного контура на ПРОИЗВОДНОМ виде (копии
/// вида-источника): размерные цепи в плане с выносными линиями,
/// линией размера и засечками под 45°.
/// </summary>
public partial class GostPlanDimensionService
{
    private static void AddCurtainZones(
        IReadOnlyList<ExtWall> exteriorWalls,
        IReadOnlyList<ExtWall> allFloorWalls,
        List<UnheatedZone> zones)
    {
        // Only curtain walls that have a known outward direction can produce a zone, because n
        // must be oriented to the street side.
        foreach (var cw in exteriorWalls.Where(w => w.IsCurtain && w.Outward != null))
        {
            var u = WallUnit(cw.Line);
            if (u == null) continue;
            // n is u turned 90° counter-clockwise. It is flipped when it points against Outward,
            // so positive c always runs outward.
            var n = new XYZ(-u.Y, u.X, 0);
            if (cw.Outward!.X * n.X + cw.Outward.Y * n.Y < 0) n = n.Negate();
            // tLo and tHi are the curtain's extent along u, whatever the direction of its
            // endpoints. A segment from t=12 to t=3 ft gives tLo=3 and tHi=12.
            var cTMin = cw.Line.GetEndPoint(0).X * u.X + cw.Line.GetEndPoint(0).Y * u.Y;
            var cTMax = cw.Line.GetEndPoint(1).X * u.X + cw.Line.GetEndPoint(1).Y * u.Y;
            var tLo = Math.Min(cTMin, cTMax);
            var tHi = Math.Max(cTMin, cTMax);
            var length = RevitUnitService.ToMeters(tHi - tLo);
            // Curtain walls longer than 4.5 m are skipped, so only short glazed bays produce a
            // zone.
            if (length > 4.5) continue;

            // координата внешней (уличной) грани витража
            var cMid = cw.Line.Evaluate(0.5, true);
            var cExt = cMid.X * n.X + cMid.Y * n.Y;

            // внутренний просвет: ближайшая к витражу внутренняя сторона по нормали
            ExtWall? innerWall = null;
            var dMin = double.MaxValue;
            foreach (var w in allFloorWalls)
            {
                // The curtain wall itself is excluded twice, once by reference and once by element
                // id, since allFloorWalls may hold a different ExtWall object for the same wall.
                if (ReferenceEquals(w, cw)) continue;
                if (RevitElementId.Int(w.Id) == RevitElementId.Int(cw.Id)) continue;
                var wu = WallUnit(w.Line);
                if (wu == null) continue;
                // |cos| ≥ 0.9 keeps walls within about 26° of the curtain direction, in either
                // orientation.
                if (Math.Abs(wu.DotProduct(u)) < 0.9) continue; // параллельные
                if (RevitUnitService.ToMeters(w.WidthFeet) < 0.08) continue;
                if (w.IsFinishLayer) continue; // слои отделки — не границы зоны
                var wMid = w.Line.Evaluate(0.5, true);
                // proj is how far the candidate's midpoint lies inward from the curtain face. Only
                // walls 0.20–3.0 m behind it qualify, so walls beside the curtain or outside it
                // are ignored.
                var proj = cExt - (wMid.X * n.X + wMid.Y * n.Y);
                if (proj < RevitUnitService.FromMeters(0.20) ||
                    proj > RevitUnitService.FromMeters(3.0))
                    continue;
                var wTMin = w.Line.GetEndPoint(0).X * u.X + w.Line.GetEndPoint(0).Y * u.Y;
                var wTMax = w.Line.GetEndPoint(1).X * u.X + w.Line.GetEndPoint(1).Y * u.Y;
                // overlap is the shared length of the two t-ranges. With the curtain at t 0..10
                // and a wall at t 4..20, overlap is 6, which passes the half-length test of 5.
                var overlap = Math.Min(Math.Max(wTMin, wTMax), tHi) -
                              Math.Max(Math.Min(wTMin, wTMax), tLo);
                if (overlap < (tHi - tLo) * 0.5) continue;
                // When several walls qualify, the one nearest the curtain bounds the zone.
                if (proj < dMin) { dMin = proj; innerWall = w; }
            }
            if (innerWall == null) continue;
            var wMidU = innerWall.Line.Evaluate(0.5, true);
            // AxisC is the inner wall's midpoint offset along n. OuterC is the curtain's outer
            // face, half its width beyond its axis.
            var cAxisC = wMidU.X * n.X + wMidU.Y * n.Y;

            zones.Add(new UnheatedZone
            {
                Unit = u,
                Outward = n,
                AxisC = cAxisC,
                OuterC = cExt + cw.WidthFeet / 2,
                TMin = tLo,
                TMax = tHi
            });
        }
    }
    /// <summary>
    /// chain defaults to 0, which DrawSegment treats as a contour chain. Only values from 3 up are
    /// drawn as axis chains.
    /// </summary>
    private static ChainSegment NewSegment(double tStart, double tEnd, double faceCoordinate, XYZ u, XYZ n, int chain = 0, string subText = null)
    {
        return new ChainSegment
        {
            TStart = tStart,
            TEnd = tEnd,
            FaceCoordinate = faceCoordinate,
            Unit = u,
            Normal = n,
            Chain = chain,
            SubText = subText
        };
    }
    /// <summary>
    /// Any value other than TOP, BOTTOM or LEFT, including null, maps to "право".
    /// </summary>
    private static string RusSide(string side) => side switch
    {
        "TOP" => "верх",
        "BOTTOM" => "низ",
        "LEFT" => "лево",
        _ => "право"
    };
    /// <summary>
    /// Sorts a copy and merges runs whose values lie within tolerance of the run's first value into
    /// their mean. With tolerance 0.1, [1.0, 0.08, 0, 0.05] gives [0.0433, 1.0]. Because each run
    /// is anchored on its first value, [0, 0.08, 0.16] gives [0.04, 0.16] rather than one value.
    /// Empty input returns an empty list.
    /// </summary>
    private static List<double> CollapseAverage(List<double> values, double tolerance)
    {
        var result = new List<double>();
        var ordered = values.OrderBy(v => v).ToList();
        for (int i = 0; i < ordered.Count; )
        {
            int j = i;
            double sum = 0;
            while (j < ordered.Count && ordered[j] - ordered[i] <= tolerance)
            {
                sum += ordered[j];
                j++;
            }

            result.Add(sum / (j - i));
            i = j;
        }
        return result;
    }
    /// <summary>
    /// Keeps a value only when it is at least tolerance above the last kept one, and does not sort.
    /// Ascending input is therefore expected: with tolerance 0.1, [0, 0.05, 0.12] gives [0, 0.12].
    /// </summary>
    private static List<double> CollapseClose(List<double> values, double tolerance)
    {
        var result = new List<double>();
        foreach (var value in values)
        {
            if (result.Count == 0 || value - result[^1] >= tolerance)
            {
                result.Add(value);
            }
        }
        return result;
    }
    /// <summary>
    /// The larger component decides the side, and a tie goes to TOP/BOTTOM. (0.7, 0.7) gives TOP;
    /// (−0.8, 0.6) gives LEFT.
    /// </summary>
    private static string FacadeSide(XYZ outward)
    {
        if (Math.Abs(outward.Y) >= Math.Abs(outward.X)) return outward.Y >= 0 ? "TOP" : "BOTTOM";
        return outward.X >= 0 ? "RIGHT" : "LEFT";
    }
    /// <summary>
    /// Facades facing up or down run along X, and the others run along Y. SideNormal treats any
    /// unknown string as LEFT.
    /// </summary>
    private static XYZ SideUnit(string side) => side is "TOP" or "BOTTOM" ? XYZ.BasisX : XYZ.BasisY;
    private static XYZ SideNormal(string side) => side switch
    {
        "TOP" => XYZ.BasisY,
        "BOTTOM" => XYZ.BasisY.Negate(),
        "RIGHT" => XYZ.BasisX,
        _ => XYZ.BasisX.Negate()
    };
    /// <summary>
    /// Only the XY part of the line is used, so a sloped line still yields a horizontal direction.
    /// A null or zero-length line gives null, and callers skip that wall.
    /// </summary>
    private static XYZ? WallUnit(Autodesk.Revit.DB.Line line)
    {
        if (line == null) return null;
        var direction = new XYZ(line.GetEndPoint(1).X - line.GetEndPoint(0).X, line.GetEndPoint(1).Y - line.GetEndPoint(0).Y, 0);
        return direction.GetLength() < 1e-9 ? null : direction.Normalize();
    }
    private static void DrawSegment(
        Document document,
        View view,
        ChainSegment segment,
        GraphicsStyle? contourStyle,
        GraphicsStyle? axisStyle,
        TextNoteType? textType)
    {
        // All drawn points sit at the view's level elevation, or at 0 when the view has no
        // generating level.
        double levelElevation = view.GenLevel?.Elevation ?? 0;
        var u = segment.Unit;
        var n = segment.Normal;

        // The line points lie on the measured face (FaceCoordinate). The dim points lie on the
        // offset dimension line (DimCoordinate), at the same t.
        var linePs = At(u, segment.TStart, n, segment.FaceCoordinate, levelElevation);
        var linePe = At(u, segment.TEnd, n, segment.FaceCoordinate, levelElevation);
        var dimPs = At(u, segment.TStart, n, segment.DimCoordinate, levelElevation);
        var dimPe = At(u, segment.TEnd, n, segment.DimCoordinate, levelElevation);

        // цепи контура и осей рисуются разными стилями; линии контура — пурпурные
        var ext = RevitUnitService.FromMeters(0.18);
        bool isAxisChain = segment.Chain >= 3; // цепи от 3 — внутренние оси
        var lineStyle = isAxisChain ? axisStyle : contourStyle;
        var dimColor = isAxisChain ? null : new Autodesk.Revit.DB.Color(255, 0, 255);
        // outSign points from the face toward the dimension line. Extension lines therefore
        // overshoot the dimension line by 0.18 m on the far side, whichever side of the face the
        // chain sits on.
        var outSign = segment.DimCoordinate >= segment.FaceCoordinate ? 1.0 : -1.0;
        var perp = n * (ext * outSign);
        CreateDetailLine(document, view, Autodesk.Revit.DB.Line.CreateBound(dimPs, dimPe), lineStyle, dimColor);
        // When the dimension line lies on the face itself, extension lines would have zero length,
        // so they are not drawn.
        if ((dimPs - linePs).GetLength() > 1e-6)
            CreateDetailLine(document, view, Autodesk.Revit.DB.Line.CreateBound(linePs, dimPs + perp), lineStyle, dimColor);
        if ((dimPe - linePe).GetLength() > 1e-6)
            CreateDetailLine(document, view, Autodesk.Revit.DB.Line.CreateBound(linePe, dimPe + perp), lineStyle, dimColor);

        // Since u and n are perpendicular unit vectors, u+n is at 45° to both. Each tick is a 0.36
        // m stroke centred on the chain end.
        var diag = (u + n).Normalize();
        CreateDetailLine(document, view, Autodesk.Revit.DB.Line.CreateBound(dimPs - diag * ext, dimPs + diag * ext), lineStyle, dimColor);
        CreateDetailLine(document, view, Autodesk.Revit.DB.Line.CreateBound(dimPe - diag * ext, dimPe + diag * ext), lineStyle, dimColor);

        // The label is the segment length along u, converted to meters and formatted by Mm. An
        // optional SubText goes on a second line.
        var length = RevitUnitService.ToMeters(segment.TEnd - segment.TStart);
        var text = Mm(length);
        if (!string.IsNullOrWhiteSpace(segment.SubText)) text += "\n" + segment.SubText;
        var mid = (segment.TStart + segment.TEnd) / 2 + segment.TextShiftT;
        // The text sits 0.22 m along +n from the dimension line, at the segment midpoint shifted
        // by TextShiftT. This lets neighbouring labels be moved apart along the chain.
        var textPoint = At(u, mid, n, segment.DimCoordinate, levelElevation) + n * RevitUnitService.FromMeters(0.22);
        var options = textType == null
            ? new TextNoteOptions()
            : new TextNoteOptions(textType.Id);
        var note = TextNote.Create(document, view.Id, textPoint, text, options);
        MarkElement(note);
        StoreDimensionMetadata(note, view, segment, length);
        RotateTextAlongLine(document, note, textPoint, u);
        // Axis chains have no colour override and keep the style's own colour. Contour chains,
        // including their text, are forced to magenta in this view.
        if (dimColor != null)
        {
            var overrides = new OverrideGraphicSettings();
            overrides.SetProjectionLineColor(dimColor);
            view.SetElementOverrides(note.Id, overrides);
        }
    }
    private static void StoreDimensionMetadata(
        Element element,
        View? view,
        ChainSegment segment,
        double widthM)
    {
        try
        {
            // The schema is created on first use in the session and looked up by its fixed id
            // afterwards. Its fields must match the names read back in the Set calls below.
            var schema = Schema.Lookup(DimensionMetadataSchemaId);
            if (schema == null)
            {
                var builder = new SchemaBuilder(DimensionMetadataSchemaId);
                builder.SetSchemaName("RalteVioDimensionSegment");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("StableId", typeof(string));
                builder.AddSimpleField("ViewName", typeof(string));
                builder.AddSimpleField("WidthM", typeof(double)).SetSpec(SpecTypeId.Length);
                builder.AddSimpleField("Chain", typeof(int));
                schema = builder.Finish();
            }

            // StableId joins view name, chain, width rounded to mm and the t-range rounded to 1e-4
            // ft. Redrawing the same segment on the same view therefore yields the same key.
            var stableId = $"VIEWDIM|{view?.Name}|{segment.Chain}|{Math.Round(widthM, 3):0.000}|{Math.Round(segment.TStart, 4):0.0000}|{Math.Round(segment.TEnd, 4):0.0000}";
            var entity = new Entity(schema);
            entity.Set(schema.GetField("StableId"), stableId);
            entity.Set(schema.GetField("ViewName"), view?.Name ?? string.Empty);
            entity.Set(schema.GetField("WidthM"), widthM, UnitTypeId.Meters);
            entity.Set(schema.GetField("Chain"), segment.Chain);
            element.SetEntity(entity);
        }
        catch
        {
            // Метаданные сегмента облегчают повторную сверку, но не являются
            // обязательным условием построения размерного контура.
        }
    }
    private static void DrawLabel(Document document, View view, PlanLabel? label, TextNoteType? textType)
    {
        // Labels without a point or with blank text produce nothing. Only the label's X and Y are
        // used, and Z is replaced by the level elevation.
        if (label?.Point == null || string.IsNullOrWhiteSpace(label.Text)) return;

        double levelElevation = view.GenLevel?.Elevation ?? 0;
        var point = new XYZ(label.Point.X, label.Point.Y, levelElevation);
        var options = textType == null
            ? new TextNoteOptions()
            : new TextNoteOptions(textType.Id);
        MarkElement(TextNote.Create(document, view.Id, point, label.Text, options));
    }
    /// <summary>
    /// Interprets t as a coordinate along u and c as a coordinate along n. With u=(1,0,0),
    /// n=(0,1,0), t=5, c=2, the result is (5, 2, z).
    /// </summary>
    private static XYZ At(XYZ u, double t, XYZ n, double c, double z)
    {
        return new XYZ(u.X * t + n.X * c, u.Y * t + n.Y * c, z);
    }
    private static void RotateTextAlongLine(Document document, TextNote note, XYZ point, XYZ unit)
    {
        // Текст читается вдоль размерной линии, без переворота вверх ногами.
        var angle = Math.Atan2(unit.Y, unit.X);
        // Folds the angle into [−90°, 90°] so text is never upside down. A chain along −X gives
        // 180°, which becomes 0, and nothing is rotated.
        if (angle > Math.PI / 2) angle -= Math.PI;
        if (angle < -Math.PI / 2) angle += Math.PI;
        if (Math.Abs(angle) < 1e-6) return;

        try
        {
            // The rotation axis is vertical through the text's insertion point, so the note turns
            // in plan about where it was placed.
            var axis = Autodesk.Revit.DB.Line.CreateBound(point, point + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(document, note.Id, axis, angle);
        }
        catch
        {
            // Поворот текста является оформлением, не может отменить
            // построение уже созданного размерного ребра.
        }
    }
    private static void CreateDetailLine(Document document, View view, Autodesk.Revit.DB.Line line, GraphicsStyle? lineStyle, Autodesk.Revit.DB.Color? color)
    {
        // Lines shorter than 1e-6 ft are silently skipped instead of being created.
        if (line.Length < 1e-6) return;
        var detailCurve = document.Create.NewDetailCurve(view, line);
        if (lineStyle != null) detailCurve.LineStyle = lineStyle;
        MarkElement(detailCurve);
        if (color != null)
        {
            var overrides = new OverrideGraphicSettings();
            overrides.SetProjectionLineColor(color);
            view.SetElementOverrides(detailCurve.Id, overrides);
        }
    }
    private static GraphicsStyle? EnsureLineStyle(Document document, string styleName, Autodesk.Revit.DB.Color color, int weight)
    {
        // Line styles are subcategories of the Lines category, matched by name ignoring case.
        var linesCategory = document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        var subCategory = linesCategory.SubCategories
            .Cast<Category>()
            .FirstOrDefault(c => string.Equals(c.Name, styleName, StringComparison.OrdinalIgnoreCase));

        if (subCategory == null)
        {
            subCategory = document.Settings.Categories.NewSubcategory(linesCategory, styleName);
        }

        // Colour and weight are rewritten even for an existing style, so these arguments always
        // win over manual edits to the style.
        subCategory.LineColor = color;
        subCategory.SetLineWeight(weight, GraphicsStyleType.Projection);

        return subCategory.GetGraphicsStyle(GraphicsStyleType.Projection);
    }
    private static void MarkElement(Element? element)
    {
        // Elements without a writable Mark parameter, or a null element, are left unmarked without
        // error.
        var parameter = element?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (parameter != null && !parameter.IsReadOnly)
            parameter.Set(Marker);
    }
    private static void ClearPreviousAnnotations(Document document, View view)
    {
        // Every detail curve, text note, dimension and tag owned by the view is collected, whether
        // or not MarkElement tagged it.
        var ids = new FilteredElementCollector(document, view.Id)
                        .WhereElementIsNotElementType()
                        .Where(e =>
                            e is DetailCurve ||
                            e is TextNote ||
                            e is Dimension ||
                            e is IndependentTag)
                        .Select(e => e.Id)
                        .ToList();
        if (ids.Count > 0)
        {
            try
            {
                // The ids are deleted in one batch call. An exception from that call is swallowed.
                document.Delete(ids);
            }
            catch
            {
                // Старые аннотации могут быть защищены Revit и не мешают повторному построению.
            }
        }
    }
    private static string ReplaceFloorNumberWithRange(string levelName, int firstFloor, int lastFloor)
    {
        if (string.IsNullOrWhiteSpace(levelName)) return levelName;
        // The first integer in the name, with an optional leading minus, is replaced by the range.
        // "Floor 02" with 2 and 5 becomes "Floor 02-05", and "Floor 3" becomes "Floor 2-5". A name
        // without digits gets the range appended.
        var match = Regex.Match(levelName, @"-?\d+");
        if (!match.Success) return levelName + " " + firstFloor + "-" + lastFloor;
        // Two-digit padding is applied only when the matched number had two or more digits and the
        // floor is non-negative. Negative floors are written unpadded.
        var first = firstFloor.ToString(match.Value.TrimStart('-').Length >= 2 && firstFloor >= 0 ? "00" : "0", System.Globalization.CultureInfo.InvariantCulture);
        var last = lastFloor.ToString(match.Value.TrimStart('-').Length >= 2 && lastFloor >= 0 ? "00" : "0", System.Globalization.CultureInfo.InvariantCulture);
        return levelName.Substring(0, match.Index) + first + "-" + last + levelName.Substring(match.Index + match.Length);
    }
    private static ViewPlan? GetOrCreatePlanView(Document hostDocument, Document sourceDocument, string levelName, int floorIndex, Transform sourceToHost, string? viewLevelName = null)
    {
        // viewLevelName, when given, replaces levelName in the new view name. The legacy lookup
        // below still uses levelName.
        var viewName = ViewPrefix + SafeViewName(string.IsNullOrWhiteSpace(viewLevelName) ? levelName : viewLevelName);

        var existing = new FilteredElementCollector(hostDocument)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, viewName, StringComparison.OrdinalIgnoreCase));
        // A view that already has the current name is reused. It is reconfigured, but its contents
        // are left to later steps.
        if (existing != null)
        {
            ConfigureView(hostDocument, existing);
            return existing;
        }

        var legacyName = LegacyViewPrefix + SafeViewName(levelName);
        var legacy = new FilteredElementCollector(hostDocument)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, legacyName, StringComparison.OrdinalIgnoreCase));
        if (legacy != null)
        {
            // A view with the older prefix is renamed to the current name and reused. If the
            // rename fails, the view is still used under its old name.
            try { legacy.Name = UniqueViewName(hostDocument, viewName); } catch { }
            ConfigureView(hostDocument, legacy);
            return legacy;
        }

        var hostLevel = FindHostLevel(hostDocument, sourceDocument, levelName, floorIndex, sourceToHost);
        if (hostLevel == null) return null;

        // The first ordinary floor plan on the host level becomes the template to duplicate. Views
        // this code generates, and heat-loss report views, are excluded so generated views are
        // never copied from each other.
        var source = new FilteredElementCollector(hostDocument)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan)
            .Where(v => !v.Name.StartsWith(ViewPrefix, StringComparison.OrdinalIgnoreCase))
            .Where(v => !v.Name.StartsWith(LegacyViewPrefix, StringComparison.OrdinalIgnoreCase))
            .Where(v => !v.Name.StartsWith("Контур_Теплопотерь_", StringComparison.OrdinalIgnoreCase))
            .Where(v => !v.Name.StartsWith("REPORT_HEATLOSS_", StringComparison.OrdinalIgnoreCase))
            .Where(v => v.GenLevel != null && RevitElementId.Int(v.GenLevel.Id) == RevitElementId.Int(hostLevel.Id))
            .FirstOrDefault();

        ViewPlan? created;
        if (source != null)
        {
            // ViewDuplicateOption.Duplicate copies the view without its detailing, so the copy
            // starts without annotations.
            var id = source.Duplicate(ViewDuplicateOption.Duplicate);
            created = hostDocument.GetElement(id) as ViewPlan;
        }
        else
        {
            var floorPlanType = new FilteredElementCollector(hostDocument)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
            // With no floor-plan view type in the document, no view can be created and the method
            // returns null.
            if (floorPlanType == null) return null;
            created = ViewPlan.Create(hostDocument, floorPlanType.Id, hostLevel.Id);
        }

        if (created == null) return null;
        created.Name = UniqueViewName(hostDocument, viewName);
        ConfigureView(hostDocument, created);
        return created;
    }
    private static void ConfigureView(Document document, ViewPlan view)
    {
        try
        {
            // Parameters controlled by a view template are read-only on the view, so the template
            // is detached before scale and filters are changed.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
                view.ViewTemplateId = ElementId.InvalidElementId;
        }
        catch
        {
            // Отвязка шаблона не обязательна для построения размеров.
        }

        // Scale 1:100 is requested, and a failure is ignored.
        try { view.Scale = 100; } catch { }
        SetTextParameter(view, "BI_назначение_вида", "⓿ Вспомогательные виды");
        SetTextParameter(view, "BI_группирование", "⏺ Расчет");
        // Category hiding and finish-layer filters run on every call, including for reused views,
        // so a previously configured view is brought back to the same state.
        EnsureFloorPlanViewType(document, view);

        HideCategories(document, view);
        ApplyFinishLayerFilters(document, view);
    }
    private static void ApplyFinishLayerFilters(Document document, View view)
    {
        // Wall types whose name contains these substrings are hidden. This keeps insulation and
        // facade layers out of the dimensioned contour.
        ApplyTypeNameFilter(document, view, "BI_ГОСТ_скрыть_утеплитель", "утеплитель");
        ApplyTypeNameFilter(document, view, "BI_ГОСТ_скрыть_фасад", "(фасад)");
    }
    private static void ApplyTypeNameFilter(Document document, View view, string filterName, string typeNamePart)
    {
        try
        {
            var filter = new FilteredElementCollector(document)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => string.Equals(f.Name, filterName, StringComparison.OrdinalIgnoreCase));
            // An existing filter with this name is reused as it is, even if its rule differs. Only
            // a missing filter is created, as a Walls-only "type name contains" rule.
            if (filter == null)
            {
                var categoryIds = new List<ElementId> { new ElementId(BuiltInCategory.OST_Walls) };
                var rule = ParameterFilterRuleFactory.CreateContainsRule(
                    new ElementId(BuiltInParameter.SYMBOL_NAME_PARAM),
                    typeNamePart);
                filter = ParameterFilterElement.Create(
                    document,
                    filterName,
                    categoryIds,
                    new ElementParameterFilter(rule));
            }

            // The filter is added to the view only once, and is then set hidden whether it was new
            // to the view or already applied.
            if (!view.GetFilters().Contains(filter.Id))
                view.AddFilter(filter.Id);
            view.SetFilterVisibility(filter.Id, false);
        }
        catch
        {
            // Фильтр является вспомогательной настройкой вида и не
            // должен мешать построению размерного контура этажа.
        }
    }
}
