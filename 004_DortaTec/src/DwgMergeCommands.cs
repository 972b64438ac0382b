/*
 * Merges a list of sheet drawings into the active drawing through the INPLUGDWGMERGE command and
 * saves the result under a new path. Merge reads tab-separated pairs of a "flat" DWG and a source
 * DWG, empties the active drawing's model space, and removes all but one paper layout. For each
 * pair it opens both files as side databases. CloneModel copies the sheet-frame content of the
 * flat drawing into a uniquely named block and places a clipped, scaled reference of it in model
 * space, advancing a shared offset so sheets line up left-to-right or top-to-bottom.
 * CreateLayoutFromFlat gives the sheet its own layout, with the source's plot settings and a
 * centred reference of the same block. Because LayoutManager.Current acts on
 * HostApplicationServices.WorkingDatabase, Merge points that at the target before any layout work
 * and restores it at the end.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DortaTec
{
    /// <summary>
    /// Only Merge is an instance member; every helper is static and receives the databases it works
    /// on as arguments.
    /// </summary>
    public sealed class DwgMergeCommands
    {
        /// <summary>
        /// Each of the three prompts returns silently on cancel, so the drawing is untouched until
        /// all answers are given.
        /// </summary>
        [CommandMethod("INPLUGDWGMERGE")]
        public void Merge()
        {
            var document = Acap.DocumentManager.MdiActiveDocument;
            var editor = document.Editor;
            var sourcesPrompt = editor.GetString(new PromptStringOptions("\nФайл списка исходных DWG: ") { AllowSpaces = true });
            if (sourcesPrompt.Status != PromptStatus.OK) return;
            var targetPrompt = editor.GetString(new PromptStringOptions("\nИтоговый DWG: ") { AllowSpaces = true });
            if (targetPrompt.Status != PromptStatus.OK) return;
            var orientationPrompt = editor.GetString(new PromptStringOptions("\nLayout direction (HORIZONTAL/VERTICAL): ") { AllowSpaces = false });
            if (orientationPrompt.Status != PromptStatus.OK) return;
            // Any answer other than VERTICAL, in any letter case, selects the horizontal row
            // layout, including typos and empty input.
            var vertical = string.Equals(orientationPrompt.StringResult, "VERTICAL", StringComparison.OrdinalIgnoreCase);

            // Each line becomes a SourceInfo; lines whose flat or source file is absent are
            // dropped. Duplicate source paths, compared case-insensitively, keep only their first
            // line, even when the flat paths differ.
            var sourceItems = File.ReadAllLines(Unquote(sourcesPrompt.StringResult))
                .Select(SourceInfo.Parse)
                .Where(item => File.Exists(item.FlatPath) && File.Exists(item.SourcePath))
                .GroupBy(item => item.SourcePath, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            var target = Unquote(targetPrompt.StringResult);
            // This check, like the list-file read above it, sits before the try, so its exception
            // leaves the command without writing the error file beside the target.
            if (sourceItems.Length == 0) throw new InvalidOperationException("Не найдено ни одного исходного DWG.");

            var targetDatabase = document.Database;
            // Saved so the finally block can restore whatever database was working before the
            // command changed it.
            var previous = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = targetDatabase;
                // Running edge of the row: for a horizontal layout it is the x where the next
                // sheet starts, growing by each sheet's width; for a vertical layout it is the y
                // of the next sheet's top, falling by each sheet's height from zero.
                var nextOffset = 0.0;
                // ClearModel and KeepOnlyBlankLayout run after the working database switch because
                // KeepOnlyBlankLayout uses LayoutManager.Current, which targets the working
                // database.
                ClearModel(targetDatabase);
                KeepOnlyBlankLayout(targetDatabase);
                // One-based, so the first sheet reuses the remaining blank layout while later
                // sheets get new layouts, and it becomes the layout tab order.
                var sheetIndex = 1;
                var placements = new System.Collections.Generic.List<SheetPlacement>();

                foreach (var item in sourceItems)
                {
                    SheetPlacement placement;
                    // Both side databases are created without a default drawing and without a
                    // document. The using blocks dispose them only after all cloning from them
                    // into the target has finished.
                    using (var flat = new Database(false, true))
                    {
                        flat.ReadDwgFile(item.FlatPath, FileOpenMode.OpenForReadAndAllShare, true, null);
                        // Passing true loads every object into memory so the file can be released
                        // while the database is still in use.
                        flat.CloseInput(true);
                        using (var sourceDatabase = new Database(false, true))
                        {
                            sourceDatabase.ReadDwgFile(item.SourcePath, FileOpenMode.OpenForReadAndAllShare, true, null);
                            sourceDatabase.CloseInput(true);
                            // The first paper layout's plot paper size drives both the frame
                            // detection and the scale of the model-space copy; (0,0) means no
                            // layout was found.
                            var paperSize = ReadPaperSize(sourceDatabase);
                            // CloneModel must run first: it creates the block that
                            // CreateLayoutFromFlat inserts again on paper through
                            // placement.BlockId, and it advances nextOffset for the next sheet.
                            placement = CloneModel(flat, targetDatabase, ref nextOffset, vertical, paperSize.X, paperSize.Y);
                            CreateLayoutFromFlat(flat, sourceDatabase, targetDatabase, item.Name, sheetIndex, placement);
                        }
                    }
                    placements.Add(placement);
                    sheetIndex++;
                }

                // Runs after all sheets are added so the tab order it assigns is placed behind the
                // sheet layouts.
                MoveBlankLayoutToEnd(targetDatabase);
                // A throw here is caught below, so an out-of-order row stops the save and produces
                // the error file instead.
                ValidateModelSequence(targetDatabase, placements, vertical);

                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Saves the active document's database under the new path; the source and flat
                // files are only read, never written.
                targetDatabase.SaveAs(target, DwgVersion.Current);
                editor.WriteMessage("\nZALLAVEL.BIM: объединённый DWG создан: " + target);
            }
            catch (System.Exception ex)
            {
                // The error text is written next to the requested output as "<target>.error.txt";
                // failure to write it is swallowed so the message below still appears.
                var error = target + ".error.txt";
                try { File.WriteAllText(error, ex.ToString()); } catch { }
                editor.WriteMessage("\nZALLAVEL.BIM: ошибка объединения DWG: " + ex.Message);
            }
            finally { HostApplicationServices.WorkingDatabase = previous; }
        }

        /// <summary>
        /// Builds a new database whose model space holds a paper-like picture of the source's first
        /// layout. Paper-space entities are copied unchanged, and each viewport's visible model
        /// content is cloned and moved into paper coordinates through ModelToPaper. The caller owns
        /// the returned database; on any failure it is disposed here before the exception is
        /// rethrown.
        /// </summary>
        private static Database CreateFlatDatabase(Database source)
        {
            // Here a default drawing is built (first argument true), so model space already exists
            // and its id can be read directly.
            var flat = new Database(true, true);
            var previous = HostApplicationServices.WorkingDatabase;
            try
            {
                // The working database is switched to the new one while cloning and restored in
                // finally, whether or not cloning succeeds.
                HostApplicationServices.WorkingDatabase = flat;
                ObjectId flatModelSpace;
                using (var transaction = flat.TransactionManager.StartTransaction())
                {
                    var blockTable = (BlockTable)transaction.GetObject(flat.BlockTableId, OpenMode.ForRead);
                    flatModelSpace = blockTable[BlockTableRecord.ModelSpace];
                    transaction.Commit();
                }

                // ReadLayouts sorts by tab order, so this is the leftmost paper layout.
                var layout = ReadLayouts(source).FirstOrDefault();
                if (layout != null)
                {
                    // Conflicting named records such as layers are renamed instead of overwriting
                    // those already in the flat database.
                    if (layout.EntityIds.Count > 0)
                        source.WblockCloneObjects(layout.EntityIds, flatModelSpace, new IdMapping(), DuplicateRecordCloning.MangleName, false);

                    var modelIds = ReadModelIds(source);
                    foreach (var viewport in layout.Viewports)
                    {
                        var clippedIds = FilterIdsInsideViewport(source, modelIds, viewport);
                        // When no model entity overlaps the viewport window, or its matrix cannot
                        // be inverted, the whole model space is projected instead of nothing.
                        if (clippedIds.Count == 0)
                            clippedIds = modelIds;
                        CloneAndTransform(source, clippedIds, flat, flatModelSpace, viewport.ModelToPaper);
                    }

                    // ReadLayouts hands each LayoutInfo a fresh PlotSettings copy, and the caller
                    // that reads it disposes it.
                    layout.PlotSettings.Dispose();
                }
                else
                {
                    // With no paper layout the model space is copied as it stands, with no
                    // transform.
                    var modelIds = ReadModelIds(source);
                    if (modelIds.Count > 0)
                        source.WblockCloneObjects(modelIds, flatModelSpace, new IdMapping(), DuplicateRecordCloning.MangleName, false);
                }
                return flat;
            }
            catch
            {
                flat.Dispose();
                throw;
            }
            finally
            {
                HostApplicationServices.WorkingDatabase = previous;
            }
        }

        /// <summary>
        /// Returns the model-space entities whose extents overlap the area a viewport shows. The
        /// viewport rectangle in paper units is mapped back to model space with the inverted
        /// ModelToPaper matrix, and its axis-aligned box is widened by 2% of its size per axis,
        /// with at least 1 unit. Entities whose extents cannot be computed are kept. An empty
        /// result means the caller should fall back to all ids.
        /// </summary>
        private static ObjectIdCollection FilterIdsInsideViewport(
            Database source,
            ObjectIdCollection modelIds,
            ViewportInfo viewport)
        {
            var filtered = new ObjectIdCollection();
            if (modelIds == null || modelIds.Count == 0) return filtered;

            var left = viewport.Center.X - viewport.Width / 2.0;
            var right = viewport.Center.X + viewport.Width / 2.0;
            var bottom = viewport.Center.Y - viewport.Height / 2.0;
            var top = viewport.Center.Y + viewport.Height / 2.0;
            Matrix3d inverse;
            try
            {
                // A singular matrix, such as one built from a degenerate view, makes Inverse
                // throw; the method then reports nothing inside.
                inverse = viewport.ModelToPaper.Inverse();
            }
            catch
            {
                return filtered;
            }

            // All four corners are mapped because a twisted view turns the rectangle, and the min
            // and max below give its enclosing box in model space.
            var corners = new[]
            {
                new Point3d(left, bottom, 0).TransformBy(inverse),
                new Point3d(right, bottom, 0).TransformBy(inverse),
                new Point3d(right, top, 0).TransformBy(inverse),
                new Point3d(left, top, 0).TransformBy(inverse),
            };
            var modelLeft = corners.Min(point => point.X);
            var modelRight = corners.Max(point => point.X);
            var modelBottom = corners.Min(point => point.Y);
            var modelTop = corners.Max(point => point.Y);
            // Example: a model window 1000 by 500 gets margins of 20 and 10; a 30 by 20 window
            // gets the 1-unit minimum on both axes.
            var toleranceX = Math.Max(1.0, (modelRight - modelLeft) * 0.02);
            var toleranceY = Math.Max(1.0, (modelTop - modelBottom) * 0.02);
            modelLeft -= toleranceX;
            modelRight += toleranceX;
            modelBottom -= toleranceY;
            modelTop += toleranceY;

            using (var transaction = source.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in modelIds)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;
                    Extents3d extents;
                    // Entities without computable extents cannot be tested, so they are kept
                    // rather than lost.
                    try { extents = entity.GeometricExtents; }
                    catch { filtered.Add(id); continue; }
                    // This is an overlap test, not containment: an entity that only touches the
                    // widened box is kept.
                    if (extents.MinPoint.X <= modelRight && extents.MaxPoint.X >= modelLeft &&
                        extents.MinPoint.Y <= modelTop && extents.MaxPoint.Y >= modelBottom)
                    {
                        filtered.Add(id);
                    }
                }
                transaction.Commit();
            }
            return filtered;
        }

        /// <summary>
        /// Reduces the paper layouts of the database to one and empties it, keeping the viewport
        /// whose Number is 1. The survivor is the first paper layout in dictionary order. It is
        /// made current before the others are deleted, and errors while switching or deleting are
        /// ignored, so some layouts may remain. With no paper layout, nothing is changed.
        /// </summary>
        private static void KeepOnlyBlankLayout(Database database)
        {
            var manager = LayoutManager.Current;
            var names = new System.Collections.Generic.List<string>();
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                foreach (DBDictionaryEntry entry in (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead))
                {
                    if (transaction.GetObject(entry.Value, OpenMode.ForRead) is Layout layout && !layout.ModelType)
                        names.Add(layout.LayoutName);
                }
                transaction.Commit();
            }
            if (names.Count == 0) return;

            var activeName = names[0];
            try { manager.CurrentLayout = activeName; } catch { }

            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var layoutId = manager.GetLayoutId(activeName);
                var layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForWrite);
                // Every paper-space entity except the viewport with Number 1 is erased, so the
                // kept layout starts blank but still has its paper-space view.
                var paperSpace = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                foreach (ObjectId objectId in paperSpace)
                {
                    var entity = transaction.GetObject(objectId, OpenMode.ForWrite, false) as Entity;
                    if (entity is Viewport viewport && viewport.Number == 1) continue;
                    entity?.Erase();
                }
                transaction.Commit();
            }

            foreach (var name in names)
            {
                if (!string.Equals(name, activeName, StringComparison.OrdinalIgnoreCase))
                {
                    try { manager.DeleteLayout(name); } catch { }
                }
            }
        }

        /// <summary>
        /// Finds the first paper layout, in dictionary order, whose name starts with "Layout" (any
        /// letter case) and gives it a tab order equal to the number of paper layouts, which places
        /// it after the numbered sheets. Nothing happens when no such name exists, and any error
        /// while writing is ignored.
        /// </summary>
        private static void MoveBlankLayoutToEnd(Database database)
        {
            var manager = LayoutManager.Current;
            var names = new System.Collections.Generic.List<string>();
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                foreach (DBDictionaryEntry entry in (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead))
                {
                    if (transaction.GetObject(entry.Value, OpenMode.ForRead) is Layout layout && !layout.ModelType)
                        names.Add(layout.LayoutName);
                }
                transaction.Commit();
            }
            var blank = names.FirstOrDefault(name => name.StartsWith("Layout", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(blank)) return;
            try
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)transaction.GetObject(manager.GetLayoutId(blank), OpenMode.ForWrite);
                    layout.TabOrder = names.Count;
                    transaction.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Erases every object owned by the model space of the given database; it runs on the
        /// target before sheets are added.
        /// </summary>
        private static void ClearModel(Database database)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (ObjectId id in modelSpace) transaction.GetObject(id, OpenMode.ForWrite, false).Erase();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns the union of the extents of all model-space entities; entities whose extents
        /// throw are skipped, and null means none had extents.
        /// </summary>
        private static Extents3d? ReadModelExtents(Database database)
        {
            Extents3d? result = null;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;
                    try
                    {
                        var extents = entity.GeometricExtents;
                        result = result.HasValue ? Union(result.Value, extents) : extents;
                    }
                    catch { }
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// Copies the sheet content of a flat database into the target's model space as one clipped
        /// block reference and returns where that sheet landed. The frame is found with
        /// FindSheetBounds, and only entities fully inside it, with a 0.2% margin, are put into the
        /// block. The block is scaled by FitScale to match the paper size and placed at nextOffset,
        /// which is then advanced for the next sheet.
        /// </summary>
        private static SheetPlacement CloneModel(
            Database source,
            Database target,
            ref double nextOffset,
            bool vertical,
            double paperWidth,
            double paperHeight)
        {
            var ids = new ObjectIdCollection();
            Extents3d? extents = null;
            var entities = new System.Collections.Generic.List<EntityBounds>();

            using (var transaction = source.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;
                    // GeometricExtents can throw for some entities; those ids are collected so
                    // they are not lost when no entity with extents exists.
                    try
                    {
                        entities.Add(new EntityBounds(id, entity.GeometricExtents));
                        extents = extents.HasValue ? Union(extents.Value, entity.GeometricExtents) : entity.GeometricExtents;
                    }
                    catch { ids.Add(id); }
                }
                transaction.Commit();
            }

            if (entities.Count > 0)
            {
                // Once any entity has extents, the detected frame replaces the plain union. The
                // ids are rebuilt from scratch, so entities without extents are left out of the
                // block.
                extents = FindSheetBounds(entities, paperWidth, paperHeight);
                ids = new ObjectIdCollection();
                // Example: a 420 by 297 frame gives a margin of 0.84 units, enough to keep border
                // lines that lie exactly on the frame.
                var padding = Math.Max(extents.Value.MaxPoint.X - extents.Value.MinPoint.X,
                    extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y) * 0.002;
                foreach (var item in entities)
                    if (IsInsideSheet(item.Bounds, extents.Value, padding)) ids.Add(item.Id);
            }
            // Fallback when nothing passed the frame filter: every model-space entity is taken. If
            // no extents are known, a paper-sized box at the origin is assumed, provided the paper
            // size is positive.
            if (ids.Count == 0)
            {
                using (var transaction = source.TransactionManager.StartTransaction())
                {
                    var blockTable = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
                    var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    foreach (ObjectId id in modelSpace)
                    {
                        if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity)
                            ids.Add(id);
                    }
                    transaction.Commit();
                }
                if (!extents.HasValue && paperWidth > 0 && paperHeight > 0)
                    extents = new Extents3d(Point3d.Origin, new Point3d(paperWidth, paperHeight, 0));
            }
            if (ids.Count == 0) throw new InvalidOperationException("Плоское представление листа не содержит геометрии.");

            ObjectId targetModel;
            using (var transaction = target.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(target.BlockTableId, OpenMode.ForRead);
                targetModel = blockTable[BlockTableRecord.ModelSpace];
                transaction.Commit();
            }
            // Without extents the content is treated as starting at the origin. Width and height
            // are at least 1, so the scale and the clip box stay finite.
            var sourceMinX = extents.HasValue ? extents.Value.MinPoint.X : 0.0;
            var sourceMinY = extents.HasValue ? extents.Value.MinPoint.Y : 0.0;
            var contentWidth = Math.Max(1.0, (extents.HasValue ? extents.Value.MaxPoint.X : 0.0) - sourceMinX);
            var contentHeight = Math.Max(1.0, (extents.HasValue ? extents.Value.MaxPoint.Y : 0.0) - sourceMinY);
            // Example: content 297 by 420 on paper 420 by 297 gets scale 1 (the turned fit), not
            // 0.707.
            var designScale = FitScale(contentWidth, contentHeight, paperWidth, paperHeight);
            var sheetWidth = contentWidth * designScale;
            var sheetHeight = contentHeight * designScale;
            // A fresh GUID in "N" form makes every block name unique, so sheets from different
            // files never collide in the target.
            var blockId = CreateSheetBlock(source, ids, target, "ZALLAVEL_SHEET_" + Guid.NewGuid().ToString("N"));
            // The block is scaled about its insertion point, so the scaled content corner sits at
            // insertion plus sourceMin times scale. Horizontal example: nextOffset 420, minX 100,
            // minY 50, scale 1 gives insertion (320, -50), putting the content's lower-left at
            // (420, 0). Vertical: the top edge lands at y = nextOffset.
            var insertion = vertical
                ? new Point3d(-sourceMinX * designScale, nextOffset - sheetHeight - sourceMinY * designScale, 0.0)
                : new Point3d(nextOffset - sourceMinX * designScale, -sourceMinY * designScale, 0.0);
            InsertClippedSheetBlock(target, targetModel, blockId, insertion, sourceMinX, sourceMinY, contentWidth, contentHeight, designScale);
            // Centre and size are in target model-space units after scaling; SourceMinX,
            // SourceMinY and the scale let CreateLayoutFromFlat rebuild the same clip on paper.
            var placement = new SheetPlacement(
                vertical ? sheetWidth / 2.0 : nextOffset + sheetWidth / 2.0,
                vertical ? nextOffset - sheetHeight / 2.0 : sheetHeight / 2.0,
                sheetWidth, sheetHeight, blockId, ids.Count,
                sourceMinX, sourceMinY, designScale);
            // Horizontal rows grow to the right; vertical columns grow downward from y = 0.
            nextOffset += vertical ? -sheetHeight : sheetWidth;
            return placement;
        }

        /// <summary>
        /// Picks the rectangle that most likely is the sheet frame among the entities. Each entity
        /// box at least 10 by 10 units, with width/height between 0.35 and 2.85, is a candidate.
        /// When a paper size is given, the best paper match wins; next comes the box containing the
        /// most entity centres, if it holds at least max(3, half the entities); otherwise the union
        /// of entities that are not outliers.
        /// </summary>
        private static Extents3d FindSheetBounds(
            System.Collections.Generic.List<EntityBounds> entities,
            double paperWidth = 0,
            double paperHeight = 0)
        {
            var xValues = entities.Select(item => item.CenterX).OrderBy(value => value).ToArray();
            var yValues = entities.Select(item => item.CenterY).OrderBy(value => value).ToArray();
            Extents3d? bestAll = null;
            var bestAllCount = 0;
            var bestAllArea = double.MaxValue;
            var paperAspect = paperWidth > 0 && paperHeight > 0 ? paperWidth / paperHeight : 0;
            Extents3d? bestPaperFit = null;
            var bestPaperFitCount = -1;
            var bestPaperFitError = double.MaxValue;
            var bestPaperFitAspectError = double.MaxValue;
            foreach (var candidate in entities)
            {
                var width = candidate.Bounds.MaxPoint.X - candidate.Bounds.MinPoint.X;
                var height = candidate.Bounds.MaxPoint.Y - candidate.Bounds.MinPoint.Y;
                if (width < 10 || height < 10) continue;
                var aspect = width / height;
                if (aspect < 0.35 || aspect > 2.85) continue;
                if (paperAspect > 0)
                {
                    // Aspect and size errors are absolute log ratios, so too big and too small
                    // count alike; the "turned" forms compare the candidate against the paper
                    // rotated 90 degrees.
                    var directAspectError = Math.Abs(Math.Log(aspect / paperAspect));
                    var turnedAspectError = Math.Abs(Math.Log(aspect * paperAspect));
                    var aspectError = Math.Min(directAspectError, turnedAspectError);
                    // Example: a 410 by 287 frame against 420 by 297 paper gives |ln(410/420)| +
                    // |ln(287/297)| ≈ 0.024 + 0.034 = 0.058.
                    var paperSizeError = Math.Min(
                        Math.Abs(Math.Log(width / paperWidth)) + Math.Abs(Math.Log(height / paperHeight)),
                        Math.Abs(Math.Log(width / paperHeight)) + Math.Abs(Math.Log(height / paperWidth)));
                    var count = entities.Count(item => item.CenterX >= candidate.Bounds.MinPoint.X &&
                        item.CenterX <= candidate.Bounds.MaxPoint.X &&
                        item.CenterY >= candidate.Bounds.MinPoint.Y &&
                        item.CenterY <= candidate.Bounds.MaxPoint.Y);
                    // Aspect must match within 0.08 in log terms. Size errors within 0.02 of the
                    // best count as ties, settled first by more centres inside, then by the closer
                    // aspect, so a slightly worse-fitting frame holding more geometry can still
                    // win.
                    if (aspectError < 0.08 &&
                        (paperSizeError < bestPaperFitError - 0.02 ||
                        (Math.Abs(paperSizeError - bestPaperFitError) <= 0.02 && count > bestPaperFitCount) ||
                        (Math.Abs(paperSizeError - bestPaperFitError) <= 0.02 && count == bestPaperFitCount && aspectError < bestPaperFitAspectError)))
                    {
                        bestPaperFit = candidate.Bounds;
                        bestPaperFitCount = count;
                        bestPaperFitError = paperSizeError;
                        bestPaperFitAspectError = aspectError;
                    }
                }
                // Every candidate contains its own centre, so each count is at least 1 and the
                // first valid candidate always becomes bestAll.
                var centerCount = entities.Count(item => item.CenterX >= candidate.Bounds.MinPoint.X &&
                    item.CenterX <= candidate.Bounds.MaxPoint.X &&
                    item.CenterY >= candidate.Bounds.MinPoint.Y &&
                    item.CenterY <= candidate.Bounds.MaxPoint.Y);
                var area = width * height;
                // Ties on count go to the smaller box, favouring a tight frame over an outer
                // border that holds the same centres.
                if (centerCount > bestAllCount || (centerCount == bestAllCount && area < bestAllArea))
                {
                    bestAll = candidate.Bounds;
                    bestAllCount = centerCount;
                    bestAllArea = area;
                }
            }
            if (bestPaperFit.HasValue) return bestPaperFit.Value;
            if (bestAll.HasValue && bestAllCount >= Math.Max(3, entities.Count / 2)) return bestAll.Value;

            // Last resort: a median and median absolute deviation per axis (the deviation at least
            // 1) drop centres more than 8 deviations away, and the rest are united. If all were
            // dropped, every entity is used.
            var medianX = Median(xValues);
            var medianY = Median(yValues);
            var deviationX = Math.Max(1.0, Median(xValues.Select(value => Math.Abs(value - medianX))));
            var deviationY = Math.Max(1.0, Median(yValues.Select(value => Math.Abs(value - medianY))));
            var filtered = entities.Where(item =>
                Math.Abs(item.CenterX - medianX) <= deviationX * 8 &&
                Math.Abs(item.CenterY - medianY) <= deviationY * 8).ToList();
            if (filtered.Count == 0) filtered = entities;
            var result = filtered[0].Bounds;
            for (var index = 1; index < filtered.Count; index++) result = Union(result, filtered[index].Bounds);
            return result;
        }

        /// <summary>
        /// Reads the plot paper size of the source's first layout by tab order and disposes that
        /// PlotSettings copy; returns (0,0) when there is no paper layout.
        /// </summary>
        private static Point2d ReadPaperSize(Database source)
        {
            var layout = ReadLayouts(source).FirstOrDefault();
            if (layout == null) return new Point2d(0, 0);
            var result = layout.PlotSettings.PlotPaperSize;
            layout.PlotSettings.Dispose();
            return result;
        }

        /// <summary>
        /// Full containment with a margin on all four sides; an entity that only overlaps the sheet
        /// returns false.
        /// </summary>
        private static bool IsInsideSheet(Extents3d entity, Extents3d sheet, double tolerance)
        {
            return entity.MinPoint.X >= sheet.MinPoint.X - tolerance &&
                entity.MaxPoint.X <= sheet.MaxPoint.X + tolerance &&
                entity.MinPoint.Y >= sheet.MinPoint.Y - tolerance &&
                entity.MaxPoint.Y <= sheet.MaxPoint.Y + tolerance;
        }

        /// <summary>
        /// The block record is committed before cloning because WblockCloneObjects needs a
        /// database-resident owner id.
        /// </summary>
        private static ObjectId CreateSheetBlock(Database source, ObjectIdCollection sourceIds, Database target, string requestedName)
        {
            ObjectId blockId;
            using (var transaction = target.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(target.BlockTableId, OpenMode.ForWrite);
                var record = new BlockTableRecord { Name = requestedName };
                blockId = blockTable.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
                transaction.Commit();
            }
            // The ids are cloned into the block definition at their source coordinates, so the
            // block's base point is the flat drawing's origin.
            source.WblockCloneObjects(sourceIds, blockId, new IdMapping(), DuplicateRecordCloning.MangleName, false);
            return blockId;
        }

        /// <summary>
        /// Appends a uniformly scaled reference of the block to the given owner and clips it to a
        /// rectangle. The clip is stored as a SpatialFilter under ACAD_FILTER/SPATIAL in the
        /// reference's extension dictionary. Its corners are given in block-definition coordinates,
        /// unscaled, from (sourceMinX, sourceMinY) over width by height.
        /// </summary>
        private static ObjectId InsertClippedSheetBlock(
            Database target, ObjectId ownerId, ObjectId blockId, Point3d insertion,
            double sourceMinX, double sourceMinY, double width, double height, double scale)
        {
            using (var transaction = target.TransactionManager.StartTransaction())
            {
                var owner = (BlockTableRecord)transaction.GetObject(ownerId, OpenMode.ForWrite);
                var reference = new BlockReference(insertion, blockId) { ScaleFactors = new Scale3d(scale) };
                var objectId = owner.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, true);
                // The reference must be database-resident before an extension dictionary can be
                // created on it, hence the order: append, add to the transaction, then create the
                // dictionary.
                reference.CreateExtensionDictionary();
                var extension = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForWrite);
                var filter = new DBDictionary();
                extension.SetAt("ACAD_FILTER", filter);
                transaction.AddNewlyCreatedDBObject(filter, true);
                var points = new Point2dCollection();
                points.Add(new Point2d(sourceMinX, sourceMinY));
                points.Add(new Point2d(sourceMinX + width, sourceMinY));
                points.Add(new Point2d(sourceMinX + width, sourceMinY + height));
                points.Add(new Point2d(sourceMinX, sourceMinY + height));
                var spatial = new SpatialFilter
                {
                    Definition = new SpatialFilterDefinition(points, Vector3d.ZAxis, 0, 0, 0, true)
                };
                filter.SetAt("SPATIAL", spatial);
                transaction.AddNewlyCreatedDBObject(spatial, true);
                transaction.Commit();
                return objectId;
            }
        }

        /// <summary>
        /// Checks that each placement starts where the previous one ended, allowing 1 unit of
        /// overlap, and throws on the first pair out of order. Vertical means the current top may
        /// lie at most 1 unit above the previous bottom. Horizontal means the current left may lie
        /// at most 1 unit left of the previous right.
        /// </summary>
        private static void ValidateModelSequence(
            Database target,
            System.Collections.Generic.IReadOnlyList<SheetPlacement> placements,
            bool vertical)
        {
            for (var index = 0; index < placements.Count; index++)
            {
                var current = placements[index];
                if (index == 0) continue;
                var previous = placements[index - 1];
                if (vertical)
                {
                    var currentTop = current.CenterY + current.Height / 2;
                    var previousBottom = previous.CenterY - previous.Height / 2;
                    if (currentTop > previousBottom + 1)
                        throw new InvalidOperationException("Нарушен вертикальный порядок листов в Model Space.");
                }
                else
                {
                    var currentLeft = current.CenterX - current.Width / 2;
                    var previousRight = previous.CenterX + previous.Width / 2;
                    if (currentLeft < previousRight - 1)
                        throw new InvalidOperationException("Нарушен горизонтальный порядок листов в Model Space.");
                }
            }
        }

        /// <summary>
        /// Returns 0 for no values; an even count averages the two middle values, so {1, 4, 6, 9}
        /// gives 5.
        /// </summary>
        private static double Median(System.Collections.Generic.IEnumerable<double> values)
        {
            var ordered = values.OrderBy(value => value).ToArray();
            if (ordered.Length == 0) return 0;
            var middle = ordered.Length / 2;
            return ordered.Length % 2 == 0 ? (ordered[middle - 1] + ordered[middle]) / 2.0 : ordered[middle];
        }

        /// <summary>
        /// Clones the given entities under an owner in another database, then applies the matrix to
        /// each clone. A degenerate matrix, or an empty id list, leaves the target untouched. A
        /// clone that cannot be transformed is erased, so nothing stays in the wrong place.
        /// </summary>
        private static void CloneAndTransform(
            Database source, ObjectIdCollection sourceIds, Database target, ObjectId targetOwner, Matrix3d transform)
        {
            if (sourceIds == null || sourceIds.Count == 0) return;
            if (!IsUsableTransform(transform)) return;
            var map = new IdMapping();
            source.WblockCloneObjects(sourceIds, targetOwner, map, DuplicateRecordCloning.MangleName, false);
            using (var transaction = target.TransactionManager.StartTransaction())
            {
                // The mapping also lists non-entity objects cloned along, such as layers; the
                // Entity cast skips those.
                foreach (IdPair pair in map)
                {
                    if (!pair.IsCloned || pair.Value.IsNull) continue;
                    var entity = transaction.GetObject(pair.Value, OpenMode.ForWrite, false) as Entity;
                    if (entity == null || TryTransform(entity, transform)) continue;
                    try { entity.Erase(); } catch { }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Tries the full matrix first. If the entity throws, it retries with the matrix reduced to
        /// an in-plane transform by FlattenToXy. It returns false only when both attempts throw.
        /// </summary>
        private static bool TryTransform(Entity entity, Matrix3d transform)
        {
            try { entity.TransformBy(transform); return true; }
            catch
            {
                try { entity.TransformBy(FlattenToXy(transform)); return true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// A determinant near zero means the matrix collapses space and cannot be inverted, and NaN
        /// or infinity means it is broken; all of these are refused.
        /// </summary>
        private static bool IsUsableTransform(Matrix3d transform)
        {
            try
            {
                var determinant = transform.GetDeterminant();
                return !double.IsNaN(determinant) && !double.IsInfinity(determinant) && Math.Abs(determinant) > 1e-12;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a matrix that keeps only the XY part of the original: its origin and X/Y axes are
        /// projected onto the XY plane and the Z axis is forced to world Z. If either projected
        /// axis has nearly zero length the original matrix is returned unchanged.
        /// </summary>
        private static Matrix3d FlattenToXy(Matrix3d transform)
        {
            var coordinateSystem = transform.CoordinateSystem3d;
            var xAxis = new Vector3d(coordinateSystem.Xaxis.X, coordinateSystem.Xaxis.Y, 0.0);
            var yAxis = new Vector3d(coordinateSystem.Yaxis.X, coordinateSystem.Yaxis.Y, 0.0);
            if (xAxis.LengthSqrd < 1e-18 || yAxis.LengthSqrd < 1e-18) return transform;
            return Matrix3d.AlignCoordinateSystem(
                Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                new Point3d(coordinateSystem.Origin.X, coordinateSystem.Origin.Y, 0.0),
                xAxis, yAxis, Vector3d.ZAxis);
        }

        /// <summary>
        /// Collects every object id owned by model space, without opening or filtering by type.
        /// </summary>
        private static ObjectIdCollection ReadModelIds(Database source)
        {
            var ids = new ObjectIdCollection();
            using (var transaction = source.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                    ids.Add(id);
                transaction.Commit();
            }
            return ids;
        }

        /// <summary>
        /// Renames the target's first paper layout by tab order to the sanitized requested name.
        /// Its own current name does not count as a clash, so an equal name leaves it alone. If the
        /// rename throws, a unique name built from SHEET_001 is used instead.
        /// </summary>
        private static void RenameFirstLayout(Database target, string requestedName)
        {
            var layout = ReadLayouts(target).FirstOrDefault();
            if (layout == null) return;
            var name = UniqueLayoutName(target, Sanitize(requestedName), layout.Name);
            if (!string.Equals(layout.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                try { LayoutManager.Current.RenameLayout(layout.Name, name); }
                catch { LayoutManager.Current.RenameLayout(layout.Name, UniqueLayoutName(target, "SHEET_001", layout.Name)); }
            }
            layout.PlotSettings.Dispose();
        }

        /// <summary>
        /// Builds the paper layout for one sheet. Sheet 1 reuses and renames the single layout left
        /// by KeepOnlyBlankLayout, and later sheets get a new one. Plot settings come from the
        /// source's first layout, and the tab order is set to the sheet index. Paper space is
        /// emptied except viewport 1, and the model-space sheet block is inserted again, centred on
        /// the paper with the same scale and clip.
        /// </summary>
        private static void CreateLayoutFromFlat(
            Database flat,
            Database source,
            Database target,
            string requestedName,
            int sheetIndex,
            SheetPlacement placement)
        {
            var layout = ReadLayouts(source).FirstOrDefault();
            // A source with no paper layout stops the whole merge; the exception reaches the catch
            // in Merge.
            if (layout == null) throw new InvalidOperationException("В исходном DWG отсутствует Layout листа.");
            ObjectId layoutId;
            if (sheetIndex == 1)
            {
                RenameFirstLayout(target, requestedName);
                var firstLayout = ReadLayouts(target).First();
                layoutId = LayoutManager.Current.GetLayoutId(firstLayout.Name);
                firstLayout.PlotSettings.Dispose();
            }
            else
                layoutId = CreateLayoutSafe(target, requestedName, sheetIndex);

            double paperWidth;
            double paperHeight;
            ObjectId paperSpaceId;
            using (var transaction = target.TransactionManager.StartTransaction())
            {
                var targetLayout = (Layout)transaction.GetObject(layoutId, OpenMode.ForWrite);
                // Copying plot settings may fail, for example when the source names a device or
                // paper unavailable here; the layout then keeps its own settings.
                try { targetLayout.CopyFrom(layout.PlotSettings); } catch { }
                targetLayout.TabOrder = sheetIndex;

                var paperSpace = (BlockTableRecord)transaction.GetObject(targetLayout.BlockTableRecordId, OpenMode.ForWrite);
                foreach (ObjectId id in paperSpace)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForWrite, false) as Entity;
                    if (entity is Viewport viewport && viewport.Number == 1) continue;
                    entity?.Erase();
                }

                var paperSize = layout.PlotSettings.PlotPaperSize;
                // A non-positive paper size falls back to the sheet's own size, which gives zero
                // margins.
                paperWidth = paperSize.X > 0 ? paperSize.X : placement.Width;
                paperHeight = paperSize.Y > 0 ? paperSize.Y : placement.Height;
                paperSpaceId = targetLayout.BlockTableRecordId;
                transaction.Commit();
            }
            InsertClippedSheetBlock(
                target,
                paperSpaceId,
                placement.BlockId,
                new Point3d(
                    (paperWidth - placement.Width) / 2 - placement.SourceMinX * placement.Scale,
                    (paperHeight - placement.Height) / 2 - placement.SourceMinY * placement.Scale,
                    0),
                placement.SourceMinX,
                placement.SourceMinY,
                placement.Width / placement.Scale,
                placement.Height / placement.Scale,
                placement.Scale);
            layout.PlotSettings.Dispose();
        }

        /// <summary>
        /// Fits the frame found in a flat database onto a paper of the given size in another
        /// database's paper space. Only entities fully inside the frame are cloned, scaled by
        /// FitScale about the frame corner and moved so the frame is centred on the paper.
        /// </summary>
        private static void CloneFlatToPaper(
            Database flat,
            Database target,
            ObjectId targetPaperSpaceId,
            double paperWidth,
            double paperHeight)
        {
            var entities = ReadEntityBounds(flat);
            if (entities.Count == 0) return;

            var sheetBounds = FindSheetBounds(entities, paperWidth, paperHeight);
            var padding = Math.Max(
                sheetBounds.MaxPoint.X - sheetBounds.MinPoint.X,
                sheetBounds.MaxPoint.Y - sheetBounds.MinPoint.Y) * 0.002;
            var ids = new ObjectIdCollection();
            foreach (var item in entities)
                if (IsInsideSheet(item.Bounds, sheetBounds, padding)) ids.Add(item.Id);
            if (ids.Count == 0) return;

            var sourceWidth = sheetBounds.MaxPoint.X - sheetBounds.MinPoint.X;
            var sourceHeight = sheetBounds.MaxPoint.Y - sheetBounds.MinPoint.Y;
            var scale = FitScale(sourceWidth, sourceHeight, paperWidth, paperHeight);
            // Matrices apply right to left: scaling about the frame's min corner, then the shift.
            // For a point p, x becomes (paperWidth - width*scale)/2 + scale*(p.X - min.X), and z
            // becomes scale*(p.Z - min.Z).
            var transform =
                Matrix3d.Displacement(new Vector3d(
                    (paperWidth - sourceWidth * scale) / 2 - sheetBounds.MinPoint.X,
                    (paperHeight - sourceHeight * scale) / 2 - sheetBounds.MinPoint.Y,
                    -sheetBounds.MinPoint.Z)) *
                Matrix3d.Scaling(scale, sheetBounds.MinPoint);
            CloneAndTransform(flat, ids, target, targetPaperSpaceId, transform);
        }

        /// <summary>
        /// Returns the uniform scale that fits width by height inside the paper. It compares an
        /// upright fit with a fit of the paper turned 90 degrees and takes the scale nearer to 1 in
        /// log terms. Any non-positive input, or a non-finite result, gives 1.
        /// </summary>
        private static double FitScale(
            double width,
            double height,
            double paperWidth,
            double paperHeight)
        {
            if (width <= 0 || height <= 0 || paperWidth <= 0 || paperHeight <= 0)
                return 1.0;

            var direct = Math.Min(paperWidth / width, paperHeight / height);
            var turned = Math.Min(paperHeight / width, paperWidth / height);
            // Example: 297 by 420 content on 420 by 297 paper gives direct = min(1.414, 0.707) =
            // 0.707 and turned = 1. Turned is closer to 1, so the content keeps its size.
            var scale = Math.Abs(Math.Log(Math.Max(direct, 1e-9))) <=
                Math.Abs(Math.Log(Math.Max(turned, 1e-9))) ? direct : turned;
            return scale > 0 && !double.IsInfinity(scale) && !double.IsNaN(scale)
                ? scale
                : 1.0;
        }

        /// <summary>
        /// Lists model-space entities together with their extents; entities whose extents throw are
        /// skipped.
        /// </summary>
        private static System.Collections.Generic.List<EntityBounds> ReadEntityBounds(Database source)
        {
            var result = new System.Collections.Generic.List<EntityBounds>();
            using (var transaction = source.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null) continue;
                    try { result.Add(new EntityBounds(id, entity.GeometricExtents)); }
                    catch { }
                }
                transaction.Commit();
            }
            return result;
        }

        /// <summary>
        /// Creates one target layout per paper layout of the source, all named after sourceName and
        /// made unique. Each gets the source plot settings and a copy of its non-viewport paper
        /// entities. The tab order of every layout is the passed sheetIndex.
        /// </summary>
        private static void CloneLayouts(Database source, Database target, string sourceName, ref int sheetIndex)
        {
            foreach (var layout in ReadLayouts(source))
            {
                var name = UniqueLayoutName(target, Sanitize(sourceName));
                var layoutId = CreateLayoutSafe(target, name, sheetIndex);
                ObjectId paperSpaceId;
                using (var transaction = target.TransactionManager.StartTransaction())
                {
                    var targetLayout = (Layout)transaction.GetObject(layoutId, OpenMode.ForWrite);
                    try { targetLayout.CopyFrom(layout.PlotSettings); } catch { }
                    targetLayout.TabOrder = sheetIndex;
                    paperSpaceId = targetLayout.BlockTableRecordId;
                    transaction.Commit();
                }
                var map = new IdMapping();
                source.WblockCloneObjects(layout.EntityIds, paperSpaceId, map, DuplicateRecordCloning.MangleName, false);
                layout.PlotSettings.Dispose();
            }
        }

        /// <summary>
        /// Snapshots every paper layout of a database, sorted by tab order. Each entry holds its
        /// non-viewport paper entity ids, its usable model viewports with their projection
        /// matrices, and a new PlotSettings copy. The caller must dispose that copy.
        /// </summary>
        private static System.Collections.Generic.List<LayoutInfo> ReadLayouts(Database source)
        {
            var info = new System.Collections.Generic.List<LayoutInfo>();
            using (var transaction = source.TransactionManager.StartTransaction())
            {
                var dictionary = (DBDictionary)transaction.GetObject(source.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dictionary)
                {
                    if (!(transaction.GetObject(entry.Value, OpenMode.ForRead) is Layout layout) || layout.ModelType) continue;
                    var ids = new ObjectIdCollection();
                    var viewports = new System.Collections.Generic.List<ViewportInfo>();
                    var paperSpace = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId id in paperSpace)
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (entity != null && !(entity is Viewport)) ids.Add(id);
                    }
                    // The first id from GetViewports is skipped as the layout's own paper-space
                    // viewport; viewports with no width or height are also skipped.
                    var paperViewportIds = layout.GetViewports();
                    var viewportNumber = 0;
                    foreach (ObjectId vid in paperViewportIds)
                    {
                        viewportNumber++;
                        var viewport = transaction.GetObject(vid, OpenMode.ForRead, false) as Viewport;
                        if (viewport == null || viewportNumber == 1 || viewport.Width <= 0 || viewport.Height <= 0) continue;
                        viewports.Add(new ViewportInfo(
                            ModelToPaper(viewport),
                            viewport.CenterPoint,
                            viewport.Width,
                            viewport.Height));
                    }
                    // If GetViewports yielded nothing usable, paper space is scanned directly,
                    // keeping viewports with Number above 1.
                    if (viewports.Count == 0)
                    {
                        foreach (ObjectId vid in paperSpace)
                        {
                            var viewport = transaction.GetObject(vid, OpenMode.ForRead, false) as Viewport;
                            if (viewport == null || viewport.Number <= 1 || viewport.Width <= 0 || viewport.Height <= 0) continue;
                            viewports.Add(new ViewportInfo(
                                ModelToPaper(viewport),
                                viewport.CenterPoint,
                                viewport.Width,
                                viewport.Height));
                        }
                    }
                    // The copy belongs to this LayoutInfo, so the layout object can be closed with
                    // the transaction while its settings stay usable.
                    var settings = new PlotSettings(false);
                    settings.CopyFrom(layout);
                    info.Add(new LayoutInfo(layout.LayoutName, ids, settings, layout.TabOrder, viewports));
                }
                transaction.Commit();
            }
            return info.OrderBy(item => item.TabOrder).ToList();
        }

        /// <summary>
        /// Builds the matrix taking model coordinates to this viewport's paper coordinates. The
        /// steps, right to left: move the view target to the origin, project onto the plane normal
        /// to the view direction, rotate by the negated twist angle, shift by the view centre,
        /// scale, then move to the viewport centre. Example: scale 0.01, view centre (5000, 3000),
        /// viewport centre (200, 150), top view, target at origin: model (6000, 3000) maps to (210,
        /// 150).
        /// </summary>
        private static Matrix3d ModelToPaper(Viewport viewport)
        {
            var scale = viewport.CustomScale;
            // Without a custom scale, paper height over view height gives the zoom; if that is
            // also unavailable, 1 is used.
            if (scale <= 1e-12 && viewport.ViewHeight > 1e-9)
                scale = viewport.Height / viewport.ViewHeight;
            if (scale <= 1e-12) scale = 1.0;
            var viewDirection = viewport.ViewDirection;
            if (viewDirection.LengthSqrd < 1e-18)
                viewDirection = Vector3d.ZAxis;
            else
                viewDirection = viewDirection.GetNormal();
            var zeroTwistPlaneTransform = Matrix3d.Rotation(-viewport.TwistAngle, Vector3d.ZAxis, Point3d.Origin)
                * Matrix3d.WorldToPlane(viewDirection)
                * Matrix3d.Displacement(Point3d.Origin - viewport.ViewTarget);
            return Matrix3d.Displacement(viewport.CenterPoint - Point3d.Origin) *
                Matrix3d.Scaling(scale, Point3d.Origin) *
                Matrix3d.Displacement(new Vector3d(-viewport.ViewCenter.X, -viewport.ViewCenter.Y, 0.0)) *
                zeroTwistPlaneTransform;
        }

        /// <summary>
        /// Returns the proposed name, or a default for blank input, cut to 240 characters. While a
        /// layout of that name exists, and it is not the ignored name, a suffix from _2 upward is
        /// added to the name cut to 230 characters, so "Plan" becomes "Plan_2", then "Plan_3".
        /// </summary>
        private static string UniqueLayoutName(Database database, string proposed, string ignoredExisting = null)
        {
            var proposedName = string.IsNullOrWhiteSpace(proposed) ? "Лист" : proposed;
            var name = proposedName.Length > 240 ? proposedName.Substring(0, 240) : proposedName;
            var index = 2;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                while (layouts.Contains(name) && !string.Equals(name, ignoredExisting, StringComparison.OrdinalIgnoreCase))
                {
                    var baseName = proposedName.Length > 230 ? proposedName.Substring(0, 230) : proposedName;
                    name = baseName + "_" + index++;
                }
                transaction.Commit();
            }
            return name;
        }

        /// <summary>
        /// Returns the smallest box containing both inputs, component by component on all three
        /// axes.
        /// </summary>
        private static Extents3d Union(Extents3d left, Extents3d right)
        {
            return new Extents3d(
                new Point3d(Math.Min(left.MinPoint.X, right.MinPoint.X), Math.Min(left.MinPoint.Y, right.MinPoint.Y), Math.Min(left.MinPoint.Z, right.MinPoint.Z)),
                new Point3d(Math.Max(left.MaxPoint.X, right.MaxPoint.X), Math.Max(left.MaxPoint.Y, right.MaxPoint.Y), Math.Max(left.MaxPoint.Z, right.MaxPoint.Z)));
        }

        /// <summary>
        /// Turns free text into a layout name. Control characters and the listed punctuation become
        /// underscores, runs of spaces collapse to one, and leading and trailing dots and spaces
        /// are removed. The result is cut to 120 characters. Blank input, or a result equal to
        /// Model in any letter case, gives a default name instead.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Лист";
            var builder = new System.Text.StringBuilder();
            foreach (var ch in value.Normalize())
            {
                if (char.IsControl(ch) || "<>/\\\":;?*|=,`".IndexOf(ch) >= 0) builder.Append('_');
                else builder.Append(ch);
            }
            var result = string.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Trim('.', ' ');
            if (string.Equals(result, "Model", StringComparison.OrdinalIgnoreCase)) result = "Лист";
            if (string.IsNullOrWhiteSpace(result)) result = "Лист";
            return result.Length <= 120 ? result : result.Substring(0, 120).Trim();
        }

        /// <summary>
        /// Null becomes empty; whitespace is trimmed, then double quotes at either end, so a quoted
        /// path pasted into a prompt or list works.
        /// </summary>
        private static string Unquote(string value) => (value ?? String.Empty).Trim().Trim('"');

        /// <summary>
        /// Tries the sanitized, unique requested name. Only InvalidInput and DuplicateRecordName
        /// lead to a numbered fallback, where sheet 7 becomes SHEET_007 and indexes below 1 count
        /// as 1; any other layout error is rethrown.
        /// </summary>
        private static ObjectId CreateLayoutSafe(Database target, string requestedName, int sheetIndex)
        {
            var name = UniqueLayoutName(target, Sanitize(requestedName));
            try { return LayoutManager.Current.CreateLayout(name); }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                if (ex.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput &&
                    ex.ErrorStatus != Autodesk.AutoCAD.Runtime.ErrorStatus.DuplicateRecordName) throw;
            }
            var fallback = UniqueLayoutName(target, "SHEET_" + Math.Max(1, sheetIndex).ToString("D3"));
            return LayoutManager.Current.CreateLayout(fallback);
        }

        /// <summary>
        /// Layout snapshot produced by ReadLayouts; its ids refer to the database it was read from.
        /// </summary>
        private sealed class LayoutInfo
        {
            public LayoutInfo(
                string name,
                ObjectIdCollection entityIds,
                PlotSettings settings,
                int tabOrder,
                System.Collections.Generic.List<ViewportInfo> viewports)
            {
                Name = name;
                EntityIds = entityIds;
                PlotSettings = settings;
                TabOrder = tabOrder;
                Viewports = viewports;
            }

            public string Name { get; }
            public ObjectIdCollection EntityIds { get; }
            /// <summary>
            /// Owned by this object; whoever takes a LayoutInfo from ReadLayouts disposes this copy
            /// after use.
            /// </summary>
            public PlotSettings PlotSettings { get; }
            public int TabOrder { get; }
            public System.Collections.Generic.List<ViewportInfo> Viewports { get; }
        }

        /// <summary>
        /// Viewport data in paper units: centre and size describe the window, and ModelToPaper maps
        /// model coordinates into it.
        /// </summary>
        private sealed class ViewportInfo
        {
            public ViewportInfo(
                Matrix3d modelToPaper,
                Point3d center,
                double width,
                double height)
            {
                ModelToPaper = modelToPaper;
                Center = center;
                Width = width;
                Height = height;
            }

            public Matrix3d ModelToPaper { get; }
            public Point3d Center { get; }
            public double Width { get; }
            public double Height { get; }
        }

        /// <summary>
        /// Where a sheet landed in target model space, and how to rebuild its clipped block
        /// reference elsewhere.
        /// </summary>
        private sealed class SheetPlacement
        {
            public SheetPlacement(
                double centerX,
                double centerY,
                double width,
                double height,
                ObjectId blockId,
                int entityCount,
                double sourceMinX,
                double sourceMinY,
                double scale)
            {
                CenterX = centerX;
                CenterY = centerY;
                Width = width;
                Height = height;
                BlockId = blockId;
                EntityCount = entityCount;
                SourceMinX = sourceMinX;
                SourceMinY = sourceMinY;
                Scale = scale;
            }

            public double CenterX { get; }
            public double CenterY { get; }
            public double Width { get; }
            public double Height { get; }
            public ObjectId BlockId { get; }
            public int EntityCount { get; }
            /// <summary>
            /// SourceMinX and SourceMinY are the frame corner in unscaled flat-drawing coordinates;
            /// Width and Height are already multiplied by Scale.
            /// </summary>
            public double SourceMinX { get; }
            public double SourceMinY { get; }
            public double Scale { get; }
        }

        /// <summary>
        /// Entity id with its extents; the centre is precomputed because FindSheetBounds counts
        /// centres many times over.
        /// </summary>
        private sealed class EntityBounds
        {
            public EntityBounds(ObjectId id, Extents3d bounds)
            {
                Id = id;
                Bounds = bounds;
                CenterX = (bounds.MinPoint.X + bounds.MaxPoint.X) / 2.0;
                CenterY = (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2.0;
            }

            public ObjectId Id { get; }
            public Extents3d Bounds { get; }
            public double CenterX { get; }
            public double CenterY { get; }
        }

        private sealed class SourceInfo
        {
            public string FlatPath { get; private set; }
            public string SourcePath { get; private set; }
            public string Name { get; private set; }

            public static SourceInfo Parse(string value)
            {
                // Split into at most three parts, so a name may itself contain tabs. Example:
                // "a.dwg<TAB>b.dwg<TAB>Sheet 1" gives flat a.dwg, source b.dwg, name Sheet 1.
                var parts = (value ?? String.Empty).Split(new[] { '\t' }, 3);
                var flat = Unquote(parts[0]);
                // A line with one path uses it as both the flat and the source file.
                var source = parts.Length > 1 ? Unquote(parts[1]) : flat;
                // Without a name column, the source file name without its extension is used, for
                // example "b" for b.dwg.
                var name = parts.Length > 2 && !String.IsNullOrWhiteSpace(parts[2])
                    ? parts[2].Trim()
                    : Path.GetFileNameWithoutExtension(source);
                return new SourceInfo { FlatPath = flat, SourcePath = source, Name = name };
            }
        }
    }
}
