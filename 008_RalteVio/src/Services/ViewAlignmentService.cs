/*
 * Moves placed views and schedules on sheets so that each target keeps the same position relative
 * to its sheet's title block as a chosen source item. CollectPlacedViews builds the list of
 * viewports and schedule instances the caller chooses from. Align then measures the source against
 * the bottom-right corner of its title block and moves every target inside one transaction. For
 * views the measured point is the intersection of two grids, found by FindGridReference and
 * projected by ModelPointToSheet. Schedules use their insertion point instead. The result counts
 * aligned, skipped and missing-axes targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// Перемещает размещённые на листах виды и спецификации. Для видов использует
    /// пересечение осей модели относительно основной надписи; для спецификаций переносит
    /// экземпляр относительно основной надписи.
    /// </summary>
    public sealed class ViewAlignmentService
    {
        /// <summary>
        /// Viewports and schedule instances are collected separately and then merged. Items whose
        /// sheet or view cannot be resolved, and items on placeholder sheets, are dropped by
        /// CreateItem. The list is sorted naturally by sheet number, then by view name.
        /// </summary>
        public List<ViewAlignmentItem> CollectPlacedViews(Document document)
        {
            List<ViewAlignmentItem> allItems = new FilteredElementCollector(document)
                .OfClass(typeof(Viewport))
                .WhereElementIsNotElementType()
                .Cast<Viewport>()
                .Select(viewport => CreateItem(document, viewport))
                .Where(item => item != null)
                .ToList();

            allItems.AddRange(new FilteredElementCollector(document)
                .OfClass(typeof(ScheduleSheetInstance))
                .WhereElementIsNotElementType()
                .Cast<ScheduleSheetInstance>()
                .Select(instance => CreateItem(document, instance))
                .Where(item => item != null));

            return allItems
                .OrderBy(item => item.SheetNumber, NaturalStringComparer.Instance)
                .ThenBy(item => item.ViewName, NaturalStringComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// This method validates the source, fixes its offset from the title-block corner, and then
        /// moves each target to the same offset on its own sheet. When the source is a schedule,
        /// the work is handed to AlignScheduleTargets. Otherwise the source must show two crossing
        /// grids, or it throws before any transaction starts.
        /// </summary>
        public ViewAlignmentResult Align(
            Document document,
            ViewAlignmentItem source,
            IEnumerable<ViewAlignmentItem> targets)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (source == null) throw new ArgumentNullException("source");

            ViewSheet sheet = document.GetElement(source.SheetId) as ViewSheet;
            Element sourcePlacement = document.GetElement(source.ViewportId);
            Viewport sourceViewport = sourcePlacement as Viewport;
            ScheduleSheetInstance sourceScheduleInstance = sourcePlacement as ScheduleSheetInstance;
            // The source item may have been deleted or unplaced since CollectPlacedViews ran. Only
            // a Viewport or a ScheduleSheetInstance can serve as the source.
            if (sheet == null || (sourceViewport == null && sourceScheduleInstance == null))
            {
                throw new InvalidOperationException("Эталонный вид больше не размещён на листе.");
            }

            // This throws if the source sheet has no title block, which aborts the whole call.
            XYZ titleBlockAnchor = GetTitleBlockAnchor(document, sheet);
            // This is the source's own placement offset. It drives TryMoveSchedule for schedule
            // targets, including schedule targets reached on the view path below.
            XYZ sourcePlacementOffset = sourceScheduleInstance != null
                ? sourceScheduleInstance.Point - titleBlockAnchor
                : sourceViewport.GetBoxCenter() - titleBlockAnchor;

            if (sourceScheduleInstance != null)
            {
                ViewAlignmentResult scheduleResult = new ViewAlignmentResult
                {
                    ReferenceName = "положению спецификации относительно основной надписи"
                };
                AlignScheduleTargets(document, source, targets, sourcePlacementOffset, scheduleResult);
                return scheduleResult;
            }

            // No preferred pair is passed for the source, so only grid roles, the "1"/"A" bonus
            // and perpendicularity decide which intersection is chosen.
            GridReferencePoint sourcePoint = FindGridReference(document, sourceViewport, null);
            if (sourcePoint == null)
            {
                throw new InvalidOperationException(
                    "На эталонном виде не найдены две пересекающиеся оси. " +
                    "Покажите на виде минимум две непараллельные оси (например, 1 и А) и повторите команду.");
            }

            XYZ sourceGridSheetPoint = ModelPointToSheet(sourceViewport, sourcePoint.View, sourcePoint.Point);
            // This offset is what every target view must reproduce: its grid intersection is moved
            // to targetAnchor + sourceOffset.
            XYZ sourceOffset = sourceGridSheetPoint - titleBlockAnchor;

            XYZ sourceLabelOffset = null;
            XYZ sourceLabelCenter;
            // The label offset stays null when the source has no measurable label, and then target
            // labels are left where they are.
            if (TryGetLabelCenter(sourceViewport, out sourceLabelCenter))
            {
                sourceLabelOffset = sourceLabelCenter - titleBlockAnchor;
            }

            ViewAlignmentResult result = new ViewAlignmentResult
            {
                ReferenceName = "пересечению осей " + sourcePoint.FirstName + "–" + sourcePoint.SecondName + " относительно основной надписи"
            };

            using (Transaction transaction = new Transaction(document, "ZALLAVEL: выравнивание видов по осям и основной надписи"))
            {
                transaction.Start();

                // A null targets sequence is treated as empty, so the transaction commits with
                // zero counts. The source itself is skipped if it also appears among the targets.
                foreach (ViewAlignmentItem target in targets ?? Enumerable.Empty<ViewAlignmentItem>())
                {
                    if (target == null || target.ViewportId == source.ViewportId)
                    {
                        continue;
                    }

                    if (target.IsScheduleInstance)
                    {
                        if (TryMoveSchedule(document, target, sourcePlacementOffset))
                        {
                            result.AlignedCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        continue;
                    }

                    Viewport viewport = document.GetElement(target.ViewportId) as Viewport;
                    ViewSheet targetSheet = document.GetElement(target.SheetId) as ViewSheet;
                    if (viewport == null || targetSheet == null)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // The source pair is passed as the preferred pair, so the same-named grids are
                    // chosen on the target when present (+200 in ScorePair). Failing that, grids
                    // of the same numeric and letter roles score +75.
                    GridReferencePoint targetPoint = FindGridReference(document, viewport, sourcePoint);
                    if (targetPoint == null)
                    {
                        result.SkippedCount++;
                        result.MissingAxesCount++;
                        continue;
                    }

                    // Pinned elements are unpinned for the move. The finally block restores the
                    // pin, even when the move throws.
                    bool wasPinned = viewport.Pinned;
                    try
                    {
                        if (wasPinned)
                        {
                            viewport.Pinned = false;
                        }

                        XYZ targetAnchor = GetTitleBlockAnchor(document, targetSheet);
                        XYZ targetGridSheetPoint = ModelPointToSheet(viewport, targetPoint.View, targetPoint.Point);
                        // ModelPointToSheet returns the box centre plus a fixed offset, so
                        // shifting the box centre by delta shifts the grid point by exactly delta.
                        // For example, with the anchor at (2,0), sourceOffset (-1,0.5) and the
                        // grid point at (0.7,0.4), delta is (0.3,0.1).
                        XYZ delta = targetAnchor + sourceOffset - targetGridSheetPoint;
                        viewport.SetBoxCenter(viewport.GetBoxCenter() + delta);

                        if (sourceLabelOffset != null)
                        {
                            // The label is positioned independently of the viewport box, at the
                            // source label's offset from this sheet's title-block corner.
                            XYZ targetLabelTarget = targetAnchor + sourceLabelOffset;
                            AlignLabelCenter(viewport, targetLabelTarget);
                        }

                        result.AlignedCount++;
                    }
                    catch
                    {
                        result.SkippedCount++;
                    }
                    finally
                    {
                        if (wasPinned && viewport.IsValidObject)
                        {
                            viewport.Pinned = true;
                        }
                    }
                }

                transaction.Commit();
            }

            return result;
        }

        /// <summary>
        /// Used when the source is a schedule. Each schedule target gets its insertion point at the
        /// source's offset from the title-block corner. View targets are counted as skipped.
        /// </summary>
        private static void AlignScheduleTargets(
            Document document,
            ViewAlignmentItem source,
            IEnumerable<ViewAlignmentItem> targets,
            XYZ sourcePlacementOffset,
            ViewAlignmentResult result)
        {
            using (Transaction transaction = new Transaction(document, "ZALLAVEL: выравнивание спецификаций относительно основной надписи"))
            {
                transaction.Start();
                foreach (ViewAlignmentItem target in targets ?? Enumerable.Empty<ViewAlignmentItem>())
                {
                    if (target == null || target.ViewportId == source.ViewportId)
                    {
                        continue;
                    }
                    if (!target.IsScheduleInstance)
                    {
                        result.SkippedCount++;
                        continue;
                    }
                    if (TryMoveSchedule(document, target, sourcePlacementOffset))
                    {
                        result.AlignedCount++;
                    }
                    else
                    {
                        result.SkippedCount++;
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns false instead of throwing, so callers only count the outcome. The target's
        /// ViewportId holds the schedule instance id, as set by the ScheduleSheetInstance overload
        /// of CreateItem.
        /// </summary>
        private static bool TryMoveSchedule(Document document, ViewAlignmentItem target, XYZ sourcePlacementOffset)
        {
            ScheduleSheetInstance instance = document.GetElement(target.ViewportId) as ScheduleSheetInstance;
            ViewSheet targetSheet = document.GetElement(target.SheetId) as ViewSheet;
            if (instance == null || targetSheet == null || sourcePlacementOffset == null) return false;
            bool wasPinned = instance.Pinned;
            try
            {
                if (wasPinned) instance.Pinned = false;
                XYZ targetAnchor = GetTitleBlockAnchor(document, targetSheet);
                // The new point is the target title-block corner plus the offset, so sheets with
                // title blocks in different places still get the same relative layout.
                instance.Point = targetAnchor + sourcePlacementOffset;
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (wasPinned && instance.IsValidObject) instance.Pinned = true;
            }
        }

        /// <summary>
        /// Tries every unordered pair of straight, visible grids and keeps the highest-scoring pair
        /// that is not nearly parallel. The intersection is computed in the view plane and then
        /// carried back to model space along the first grid. Returns null when the view is missing
        /// or no crossing pair exists.
        /// </summary>
        private static GridReferencePoint FindGridReference(
            Document document,
            Viewport viewport,
            GridReferencePoint preferred)
        {
            View view = document.GetElement(viewport.ViewId) as View;
            if (view == null)
            {
                return null;
            }

            // Collecting with the view id limits the search to grids visible in that view.
            List<GridLine> lines = new FilteredElementCollector(document, view.Id)
                .OfClass(typeof(Grid))
                .WhereElementIsNotElementType()
                .Cast<Grid>()
                .Select(grid => CreateGridLine(view, grid))
                .Where(line => line != null)
                .ToList();

            GridPair bestPair = null;

            for (int i = 0; i < lines.Count; i++)
            {
                for (int j = i + 1; j < lines.Count; j++)
                {
                    GridLine first = lines[i];
                    GridLine second = lines[j];
                    double determinant = Cross(first.Direction, second.Direction);
                    // The directions are unit vectors, so the cross product is the sine of the
                    // angle between the grids. Pairs closer than about 0.05 (under three degrees)
                    // are treated as parallel.
                    if (Math.Abs(determinant) < 0.05)
                    {
                        continue;
                    }

                    double dx = second.Origin.U - first.Origin.U;
                    double dy = second.Origin.V - first.Origin.V;
                    // This solves first.Origin + t·first.Direction = second.Origin +
                    // s·second.Direction for t. For example, a first grid from (0,0) along (1,0)
                    // and a second from (5,3) along (0,1) give determinant 1, cross((5,3),(0,1)) =
                    // 5, so t = 5 and the crossing is at (5,0).
                    double amount = Cross(new UV(dx, dy), second.Direction) / determinant;
                    XYZ point = first.ModelOrigin + first.ModelDirection.Multiply(amount);
                    // The perpendicularity term 1 − |dot| adds at most 1, so it only breaks ties
                    // between the larger name and role bonuses. With equal scores, the earlier
                    // pair is kept because the comparison is strict.
                    double score = ScorePair(first, second, preferred) + (1 - Math.Abs(Dot(first.Direction, second.Direction)));

                    if (bestPair == null || score > bestPair.Score)
                    {
                        bestPair = new GridPair
                        {
                            First = first,
                            Second = second,
                            Point = point,
                            Score = score
                        };
                    }
                }
            }

            if (bestPair == null)
            {
                return null;
            }

            return new GridReferencePoint
            {
                View = view,
                Point = bestPair.Point,
                FirstName = bestPair.First.Name,
                SecondName = bestPair.Second.Name,
                FirstRole = bestPair.First.Role,
                SecondRole = bestPair.Second.Role
            };
        }

        /// <summary>
        /// Returns null for curved grids, since only a Line exposes one direction. It also returns
        /// null for grids whose direction has no component in the view plane, such as a grid seen
        /// end-on.
        /// </summary>
        private static GridLine CreateGridLine(View view, Grid grid)
        {
            Line line = grid.Curve as Line;
            if (line == null)
            {
                return null;
            }

            XYZ modelDirection = line.Direction.Normalize();
            UV projectedDirection = new UV(
                modelDirection.DotProduct(view.RightDirection),
                modelDirection.DotProduct(view.UpDirection));
            double length = Math.Sqrt(projectedDirection.U * projectedDirection.U + projectedDirection.V * projectedDirection.V);
            if (length < DirectionTolerance)
            {
                return null;
            }

            XYZ modelOrigin = line.Origin;
            // The origin is expressed in the view's right/up coordinates, relative to the view
            // origin. This puts both grids of a pair in the same 2D frame.
            XYZ relative = modelOrigin - view.Origin;
            UV origin = new UV(
                relative.DotProduct(view.RightDirection),
                relative.DotProduct(view.UpDirection));

            return new GridLine
            {
                Name = grid.Name ?? string.Empty,
                Role = ClassifyGridName(grid.Name),
                Origin = origin,
                Direction = new UV(projectedDirection.U / length, projectedDirection.V / length),
                ModelOrigin = modelOrigin,
                ModelDirection = modelDirection
            };
        }

        /// <summary>
        /// The bonuses are +50 when one grid is numeric and the other lettered, and +200 when the
        /// names match the preferred pair in either order. Otherwise +75 is given for matching
        /// roles, and +25 for the pair "1" and "A". For example, grids 1 and A with no preference
        /// score 50 + 25 = 75.
        /// </summary>
        private static double ScorePair(GridLine first, GridLine second, GridReferencePoint preferred)
        {
            double score = 0;

            bool hasRoles = first.Role != GridNameRole.Other && second.Role != GridNameRole.Other;
            if (hasRoles && first.Role != second.Role)
            {
                score += 50;
            }

            if (preferred != null)
            {
                string firstName = NormalizeGridName(first.Name);
                string secondName = NormalizeGridName(second.Name);
                string preferredFirst = NormalizeGridName(preferred.FirstName);
                string preferredSecond = NormalizeGridName(preferred.SecondName);

                // Both orders are accepted because pair order depends only on collector order,
                // which can differ between views.
                if ((firstName == preferredFirst && secondName == preferredSecond) ||
                    (firstName == preferredSecond && secondName == preferredFirst))
                {
                    score += 200;
                }
                else if ((first.Role == preferred.FirstRole && second.Role == preferred.SecondRole) ||
                    (first.Role == preferred.SecondRole && second.Role == preferred.FirstRole))
                {
                    score += 75;
                }
            }

            string normalizedFirst = NormalizeGridName(first.Name);
            string normalizedSecond = NormalizeGridName(second.Name);
            if ((normalizedFirst == "1" && IsFirstLetterAxis(normalizedSecond)) ||
                (normalizedSecond == "1" && IsFirstLetterAxis(normalizedFirst)))
            {
                score += 25;
            }

            return score;
        }

        /// <summary>
        /// Names are classified after normalization. "12" is Numeric, "Б" is Letter, and mixed
        /// names like "1А", or empty names, are Other and earn no role bonus.
        /// </summary>
        private static GridNameRole ClassifyGridName(string name)
        {
            string normalized = NormalizeGridName(name);
            if (normalized.Length == 0)
            {
                return GridNameRole.Other;
            }

            if (normalized.All(char.IsDigit))
            {
                return GridNameRole.Numeric;
            }

            if (normalized.All(char.IsLetter))
            {
                return GridNameRole.Letter;
            }

            return GridNameRole.Other;
        }

        /// <summary>
        /// The name is trimmed, upper-cased and stripped of non-alphanumerics, then Cyrillic А is
        /// mapped to Latin A so both spellings compare equal. For example, " а-1 " becomes "A1".
        /// </summary>
        private static string NormalizeGridName(string name)
        {
            string value = (name ?? string.Empty).Trim().ToUpperInvariant();
            string filtered = new string(value.Where(char.IsLetterOrDigit).ToArray());
            return filtered.Replace('А', 'A');
        }

        private static bool IsFirstLetterAxis(string name)
        {
            return name == "A";
        }

        private static double Cross(UV first, UV second)
        {
            return first.U * second.V - first.V * second.U;
        }

        private static double Dot(UV first, UV second)
        {
            return first.U * second.U + first.V * second.V;
        }

        /// <summary>
        /// Центр подписи (Viewport.LabelLine) в координатах листа. Возвращает false, если подпись
        /// отсутствует или её положение неопределимо.
        /// </summary>
        private static bool TryGetLabelCenter(Viewport viewport, out XYZ center)
        {
            center = null;
            if (viewport == null)
            {
                return false;
            }
            try
            {
                Outline outline = viewport.GetLabelOutline();
                if (outline == null)
                {
                    return false;
                }
                XYZ low = outline.MinimumPoint;
                XYZ high = outline.MaximumPoint;
                // Вырожденный outline (нулевой размер) — подписи фактически нет
                if (Math.Abs(high.X - low.X) < 1e-9 && Math.Abs(high.Y - low.Y) < 1e-9)
                {
                    return false;
                }
                // Z is forced to 0 because only the in-plane sheet position is compared.
                center = new XYZ((low.X + high.X) * 0.5, (low.Y + high.Y) * 0.5, 0);
                return true;
            }
            catch
            {
                // Для неподдерживаемых элементов API может бросить исключение
                return false;
            }
        }

        /// <summary>
        /// Двигает подпись вида так, чтобы её outline-центр совпал с заданной точкой на листе.
        /// </summary>
        private static void AlignLabelCenter(Viewport viewport, XYZ desiredCenterOnSheet)
        {
            XYZ center;
            if (viewport == null || desiredCenterOnSheet == null ||
                !TryGetLabelCenter(viewport, out center))
            {
                return;
            }
            XYZ sheetDelta = desiredCenterOnSheet - center;
            if (sheetDelta.GetLength() < 1e-9)
            {
                return;
            }
            XYZ offsetDelta = SheetDeltaToLabelOffsetDelta(viewport, sheetDelta);
            // A null LabelOffset is treated as zero. Z is dropped, keeping the label in the sheet
            // plane.
            XYZ currentOffset = viewport.LabelOffset ?? XYZ.Zero;
            viewport.LabelOffset = new XYZ(
                currentOffset.X + offsetDelta.X,
                currentOffset.Y + offsetDelta.Y,
                0);

            // Уточнение положения после первого смещения
            XYZ newCenter;
            if (!TryGetLabelCenter(viewport, out newCenter))
            {
                return;
            }
            XYZ residualSheet = desiredCenterOnSheet - newCenter;
            if (residualSheet.GetLength() >= 1e-9)
            {
                XYZ residualOffsetDelta = SheetDeltaToLabelOffsetDelta(viewport, residualSheet);
                currentOffset = viewport.LabelOffset;
                viewport.LabelOffset = new XYZ(
                    currentOffset.X + residualOffsetDelta.X,
                    currentOffset.Y + residualOffsetDelta.Y,
                    0);
            }
        }

        private static XYZ SheetDeltaToLabelOffsetDelta(Viewport viewport, XYZ sheetDelta)
        {
            // LabelOffset is measured in the viewport's own axes, so a sheet delta is rotated back
            // (ModelPointToSheet's turn undone). Example: Clockwise with sheet delta (1,0) gives (0,1).
            switch (viewport.Rotation)
            {
                case ViewportRotation.Clockwise:
                    return new XYZ(-sheetDelta.Y, sheetDelta.X, 0);
                case ViewportRotation.Counterclockwise:
                    return new XYZ(sheetDelta.Y, -sheetDelta.X, 0);
                default:
                    return new XYZ(sheetDelta.X, sheetDelta.Y, 0);
            }
        }

        /// <summary>
        /// The point is projected onto the view's right/up axes and divided by the view scale (a
        /// scale below 1 is treated as 1). It is then shifted by the centre of view.Outline,
        /// rotated by the viewport rotation, and added to the box centre. For example, 100 ft right
        /// at scale 100 gives 1, and minus an outline centre U of 0.2 gives 0.8. Clockwise then
        /// maps (0.8, v) to (v, −0.8).
        /// </summary>
        private static XYZ ModelPointToSheet(Viewport viewport, View view, XYZ modelPoint)
        {
            BoundingBoxUV outline = view.Outline;
            double centerU = (outline.Min.U + outline.Max.U) * 0.5;
            double centerV = (outline.Min.V + outline.Max.V) * 0.5;
            XYZ relative = modelPoint - view.Origin;
            double viewportU = relative.DotProduct(view.RightDirection) / Math.Max(1, view.Scale) - centerU;
            double viewportV = relative.DotProduct(view.UpDirection) / Math.Max(1, view.Scale) - centerV;

            double sheetU = viewportU;
            double sheetV = viewportV;
            switch (viewport.Rotation)
            {
                case ViewportRotation.Clockwise:
                    sheetU = viewportV;
                    sheetV = -viewportU;
                    break;
                case ViewportRotation.Counterclockwise:
                    sheetU = -viewportV;
                    sheetV = viewportU;
                    break;
            }

            XYZ center = viewport.GetBoxCenter();
            return center + new XYZ(sheetU, sheetV, 0);
        }

        /// <summary>
        /// The largest title block by bounding-box area is chosen when a sheet has several. The
        /// sheet-view box is tried first, with the model box as a fallback. The anchor is its
        /// bottom-right corner (Max.X, Min.Y) at Z = 0.
        /// </summary>
        private static XYZ GetTitleBlockAnchor(Document document, ViewSheet sheet)
        {
            List<BoundingBoxXYZ> boxes = new FilteredElementCollector(document, sheet.Id)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType()
                .Select(element => element.get_BoundingBox(sheet) ?? element.get_BoundingBox(null))
                .Where(box => box != null)
                .OrderByDescending(box => Math.Abs((box.Max.X - box.Min.X) * (box.Max.Y - box.Min.Y)))
                .ToList();

            if (boxes.Count == 0)
            {
                // This message includes the sheet number. Align's per-target catch turns this
                // exception into a skipped count.
                throw new InvalidOperationException("На листе " + sheet.SheetNumber + " не найдена основная надпись.");
            }

            BoundingBoxXYZ box = boxes[0];
            return new XYZ(box.Max.X, box.Min.Y, 0);
        }

        /// <summary>
        /// Placeholder sheets are excluded. Schedule views placed through a Viewport are typed as
        /// Schedule so they group with schedule instances.
        /// </summary>
        private static ViewAlignmentItem CreateItem(Document document, Viewport viewport)
        {
            ViewSheet sheet = document.GetElement(viewport.SheetId) as ViewSheet;
            View view = document.GetElement(viewport.ViewId) as View;
            if (sheet == null || view == null || sheet.IsPlaceholder)
            {
                return null;
            }

            return new ViewAlignmentItem
            {
                ViewportId = viewport.Id,
                SheetId = sheet.Id,
                ViewId = view.Id,
                SheetNumber = sheet.SheetNumber ?? "—",
                SheetName = sheet.Name ?? "Без имени",
                ViewName = view.Name ?? "Без имени",
                ViewType = view is ViewSchedule ? ViewType.Schedule : view.ViewType
            };
        }

        /// <summary>
        /// For a schedule instance the owner view is the sheet. The instance id is stored in
        /// ViewportId so both kinds are resolved through the same field.
        /// </summary>
        private static ViewAlignmentItem CreateItem(Document document, ScheduleSheetInstance instance)
        {
            ViewSheet sheet = document.GetElement(instance.OwnerViewId) as ViewSheet;
            View view = document.GetElement(instance.ScheduleId) as View;
            if (sheet == null || view == null || sheet.IsPlaceholder) return null;
            return new ViewAlignmentItem
            {
                ViewportId = instance.Id,
                SheetId = sheet.Id,
                ViewId = view.Id,
                SheetNumber = sheet.SheetNumber ?? "—",
                SheetName = sheet.Name ?? "Без имени",
                ViewName = view.Name ?? "Без имени",
                ViewType = ViewType.Schedule,
                IsScheduleInstance = true
            };
        }

        /// <summary>
        /// Each grid is kept in two frames. The unit 2D view-plane origin and direction are used
        /// for the intersection test. The model-space origin and direction rebuild the 3D point.
        /// </summary>
        private sealed class GridLine
        {
            public string Name { get; set; }
            public GridNameRole Role { get; set; }
            public UV Origin { get; set; }
            public UV Direction { get; set; }
            public XYZ ModelOrigin { get; set; }
            public XYZ ModelDirection { get; set; }
        }

        /// <summary>
        /// This is the best pair found so far during the pairwise search, with its model-space
        /// intersection and score.
        /// </summary>
        private sealed class GridPair
        {
            public GridLine First { get; set; }
            public GridLine Second { get; set; }
            public XYZ Point { get; set; }
            public double Score { get; set; }
        }

        /// <summary>
        /// This is what a found intersection carries. The view is kept so the sheet conversion uses
        /// the view the grids came from, and the names and roles are kept so targets can prefer the
        /// same pair.
        /// </summary>
        private sealed class GridReferencePoint
        {
            public View View { get; set; }
            public XYZ Point { get; set; }
            public string FirstName { get; set; }
            public string SecondName { get; set; }
            public GridNameRole FirstRole { get; set; }
            public GridNameRole SecondRole { get; set; }
        }

        /// <summary>
        /// Other covers empty or mixed names and never earns the role bonus.
        /// </summary>
        private enum GridNameRole
        {
            Other = 0,
            Numeric,
            Letter
        }
        /// <summary>
        /// This is the minimum length of a grid direction projected onto the view plane. Below it,
        /// the grid is treated as perpendicular to the view and ignored.
        /// </summary>
        private const double DirectionTolerance = 1e-8;
    }
}
