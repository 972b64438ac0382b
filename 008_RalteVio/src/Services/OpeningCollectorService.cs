/*
 * Turns window and door family instances into envelope items attached to rooms. Each instance's
 * position is mapped into room coordinates and matched to the nearest exterior wall segment in the
 * analysis, using only the host wall's segments when the host is a wall. That segment gives the
 * room and the orientation. Sizes come from parameters, with the bounding box as fallback, and
 * items are appended to the analysis's per-room lists, so those segments must already be filled
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    public class OpeningCollectorService
    {
        public void AddOpeningsFromDocument(
            Document sourceDocument,
            Transform? sourceToRoomCoordinates,
            EnvelopeAnalysisResult analysis,
            CalculationSettingsDto settings,
            IReadOnlyDictionary<ElementId, RoomDto> roomsById)
        {
            // A null document or analysis adds nothing. A missing transform means the source
            // already shares the rooms' coordinates.
            if (sourceDocument is null || analysis is null) return;
            var transform = sourceToRoomCoordinates ?? Transform.Identity;

            // Windows and doors take one path, differing only in category, construction code and
            // display name.
            AddCategory(sourceDocument, BuiltInCategory.OST_Windows, EnvelopeClassifier.WindowCode, "Окно", transform, analysis, settings, roomsById);
            AddCategory(sourceDocument, BuiltInCategory.OST_Doors, EnvelopeClassifier.ExteriorDoorCode, "Наружная дверь", transform, analysis, settings, roomsById);
        }

        private static void AddCategory(
            Document document,
            BuiltInCategory category,
            string code,
            string name,
            Transform sourceToRoomCoordinates,
            EnvelopeAnalysisResult analysis,
            CalculationSettingsDto settings,
            IReadOnlyDictionary<ElementId, RoomDto> roomsById)
        {
            foreach (var instance in new FilteredElementCollector(document)
                         .OfCategory(category)
                         .WhereElementIsNotElementType()
                         .OfType<FamilyInstance>()
                         .ToList())
            {
                // Instances hosted by something other than a wall get an invalid id, so the search
                // considers every segment.
                var hostWallId = instance.Host is Wall w ? w.Id : ElementId.InvalidElementId;
                var point = LocationPoint(instance);
                if (point is null) continue;
                var transformedPoint = sourceToRoomCoordinates.OfPoint(point);
                var segment = FindNearestExteriorSegment(analysis.ExteriorWallSegments, hostWallId, transformedPoint);
                if (segment is null) continue;
                // The opening is skipped when the segment's room is not in roomsById.
                if (!roomsById.TryGetValue(segment.RoomId, out var room)) continue;

                // Exterior doors are skipped for rooms whose name DefaultSettingsFactory.IsPui
                // accepts; windows are kept.
                if (string.Equals(code, EnvelopeClassifier.ExteriorDoorCode, StringComparison.OrdinalIgnoreCase) && DefaultSettingsFactory.IsPui(room.Name))
                    continue;

                var (width, height) = OpeningSizeM(instance);
                width = Round2(width);
                height = Round2(height);
                // This is checked after rounding, so 0.014 m rounds to 0.01 and is rejected.
                if (width <= 0.01 || height <= 0.01) continue;
                var item = new EnvelopeItemDto
                {
                    SourceElementId = instance.Id,
                    ConstructionCode = code,
                    ConstructionName = name,
                    Orientation = segment.Orientation,
                    WidthM = width,
                    HeightM = height,
                    AreaM2 = Round2(width * height),
                    K = EnvelopeClassifier.K(settings, code),
                    DeltaT = Round1(room.TemperatureInside - settings.OutdoorTemperature),
                    AddByOrientation = 0,
                    AddByHeight = 0,
                    AddByWind = 0,
                    AddByTwoExternalWalls = 0,
                    AddTotalCoefficient = 1
                };

                // Creates the room's list on first use; items already in it are kept.
                if (!analysis.ItemsByRoom.TryGetValue(room.RoomId, out var list))
                    analysis.ItemsByRoom[room.RoomId] = list = new List<EnvelopeItemDto>();
                list.Add(item);
            }
        }

        private static ExteriorWallSegmentDto? FindNearestExteriorSegment(IEnumerable<ExteriorWallSegmentDto> segments, ElementId hostWallId, XYZ point)
        {
            var all = segments;
            if (hostWallId != ElementId.InvalidElementId)
            {
                // Ids are compared through RevitElementId.Int rather than as ElementId values. If
                // the host wall has no segments, no segment is matched.
                var hostOnly = segments.Where(s => s.SourceWallId != null && RevitElementId.Int(s.SourceWallId!) == RevitElementId.Int(hostWallId)).ToList();
                all = hostOnly;
            }

            // Only segments closer than 3.0 in plan, in the model's internal length units,
            // qualify. The closest one wins, and null means none qualified.
            return all
                .Select(s => new { Segment = s, Distance = DistanceToSegment2D(point, s.Start, s.End) })
                .Where(x => x.Distance < 3.0)
                .OrderBy(x => x.Distance)
                .Select(x => x.Segment)
                .FirstOrDefault();
        }

        /// <summary>
        /// Uses the placement point when there is one, otherwise the bounding box centre, and null
        /// when neither exists.
        /// </summary>
        private static XYZ? LocationPoint(FamilyInstance instance)
        {
            if (instance.Location is LocationPoint lp) return lp.Point;
            var bbox = instance.get_BoundingBox(null);
            if (bbox is null) return null;
            return (bbox.Min + bbox.Max) * 0.5;
        }

        /// <summary>
        /// Returns meters. Parameter values are preferred, and the bounding box only replaces a
        /// missing or implausible one.
        /// </summary>
        private static (double WidthM, double HeightM) OpeningSizeM(FamilyInstance instance)
        {
            var width = ReadLength(instance, "Ширина", "Width", "ширина", "WIDTH");
            var height = ReadLength(instance, "Высота", "Height", "высота", "HEIGHT");

            var bbox = instance.get_BoundingBox(null);
            if (bbox is not null)
            {
                var bboxW = RevitUnitService.ToMeters(Math.Abs(bbox.Max.X - bbox.Min.X));
                var bboxD = RevitUnitService.ToMeters(Math.Abs(bbox.Max.Y - bbox.Min.Y));
                var bboxH = RevitUnitService.ToMeters(Math.Abs(bbox.Max.Z - bbox.Min.Z));
                var bboxPlanMax = Math.Max(bboxW, bboxD);

                // A value outside (0.01, 5] m falls back to the box. For example, width 0 with a
                // 1.2 by 0.3 m plan box gives 1.2, the larger plan side whatever the wall
                // direction.
                if (width <= 0.01 || width > 5.0) width = bboxPlanMax;
                if (height <= 0.01 || height > 5.0) height = bboxH;
            }

            return (width, height);
        }

        /// <summary>
        /// Names are tried in order, on the instance before its type. The first positive double
        /// wins, and 0 means none was found.
        /// </summary>
        private static double ReadLength(FamilyInstance instance, params string[] names)
        {
            foreach (var name in names)
            {
                var p = instance.LookupParameter(name) ?? instance.Symbol?.LookupParameter(name);
                if (p is null) continue;
                if (p.StorageType == StorageType.Double && p.AsDouble() > 0)
                    return RevitUnitService.ToMeters(p.AsDouble());
            }
            return 0.0;
        }

        /// <summary>
        /// Gives the plan distance from p to segment ab, ignoring Z. A near zero-length segment
        /// falls back to the distance to a.
        /// </summary>
        private static double DistanceToSegment2D(XYZ p, XYZ a, XYZ b)
        {
            var ab = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            var lenSq = ab.DotProduct(ab);
            if (lenSq < 1e-9)
                return new XYZ(p.X - a.X, p.Y - a.Y, 0).GetLength();

            var ap = new XYZ(p.X - a.X, p.Y - a.Y, 0);
            // Clamping t keeps the projection on the segment. For example, a=(0,0), b=(10,0),
            // p=(12,3) gives t=1.2, clamped to 1, projection (10,0) and a distance of about 3.61.
            var t = Math.Max(0, Math.Min(1, ap.DotProduct(ab) / lenSq));
            var proj = new XYZ(a.X + ab.X * t, a.Y + ab.Y * t, 0);
            return new XYZ(p.X - proj.X, p.Y - proj.Y, 0).GetLength();
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.25 becomes 2.3, not the banker's 2.2.
        /// </summary>
        private static double Round1(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);

        private static double Round2(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
