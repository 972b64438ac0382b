/*
 * Creates or updates GOST plan dimension views after the same activation check as the other
 * commands. Wall geometry comes from whichever candidate has the most walls with a location curve:
 * the current model or one of its loaded links. When a link wins, its total transform and a label
 * naming it go to GostPlanDimensionService, and the text report that service returns is shown in a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class GostPlanDimensionsCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                var activation = new ActivationService();

                if (!activation.CanUseTools())
                {
                    RevitDialog.Show(
                        new ActivationWindow(activation, false),
                        commandData.Application.MainWindowHandle);

                    if (!activation.CanUseTools()) return Result.Cancelled;
                }

                Document document = commandData.Application.ActiveUIDocument.Document;

                // По умолчанию берём геометрию стен из текущей модели, но учитываем связанные модели:
                // выбирается источник, в котором больше всего стен.
                Document geometryDocument = document;
                // Identity leaves current-model coordinates unchanged; it is replaced by the
                // link's transform only when a link wins.
                Transform geometryTransform = Transform.Identity;
                string geometrySourceLabel = "текущая модель (" + (document.Title ?? string.Empty) + ")";

                // The current model's count is the starting best, so a link must have strictly
                // more walls to win and ties keep the current model; with current 30, link A 30
                // and link B 45, B is chosen.
                int bestWallCount = CountWalls(document);

                var linkedModelService = new LinkedModelService();
                IEnumerable<RevitLinkInstance> links = linkedModelService.GetLoadedLinks(document);

                foreach (RevitLinkInstance link in links)
                {
                    Document linkDocument = link.GetLinkDocument();

                    // A link whose document is null counts 0 walls in CountWalls and can never be
                    // chosen.
                    int linkWallCount = CountWalls(linkDocument);
                    if (linkWallCount > bestWallCount)
                    {
                        bestWallCount = linkWallCount;
                        geometryDocument = linkDocument;
                        // A null total transform falls back to identity.
                        geometryTransform = link.GetTotalTransform() ?? Transform.Identity;
                        geometrySourceLabel = "связь «" + link.Name + "»";
                    }
                }

                // Zero means neither the model nor any link has a wall with a location curve, so
                // the command cancels instead of calling the service.
                if (bestWallCount == 0)
                {
                    TaskDialog.Show(
                        "ZALLAVEL BIM",
                        "Стены не найдены ни в текущей модели, ни в загруженных связях.");

                    return Result.Cancelled;
                }

                var service = new GostPlanDimensionService();
                // Views are requested for the active document, while the geometry source, its
                // transform and label are passed alongside; the returned string is shown as it is.
                string report = service.CreateOrUpdateViews(document, geometryDocument, geometryTransform, geometrySourceLabel);

                TaskDialog.Show("ZALLAVEL BIM — Размеры по ГОСТ", report);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show("ZALLAVEL BIM — Размеры по ГОСТ", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Counts only wall instances whose location is a curve, so wall types and walls with any
        /// other kind of location are excluded; a null document gives 0.
        /// </summary>
        private static int CountWalls(Document document)
        {
            if (document == null) return 0;

            return new FilteredElementCollector(document)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .OfType<Wall>()
                .Count(w => w.Location is LocationCurve);
        }
    }
}
