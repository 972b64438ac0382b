/*
 * Runs the exterior envelope analysis and shows its outcome. After an activation check, it gathers
 * loaded links, opens the options window and passes the chosen Options to
 * ExteriorEnvelopeAnalysisService. It then activates the check view if one was created, shows a
 * summary dialog and opens the report file. Any exception sets the Revit message, is shown in a
 * dialog and makes the command return Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalteVio.Model;
using RalteVio.Services;
using RalteVio.UI;

namespace RalteVio.Commands
{
    /// <summary>
    /// In manual mode Revit opens no transaction for this command, so any model changes depend on
    /// transactions started by the code it calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ExteriorEnvelopeCommand : IExternalCommand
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

                    // Checking again after the activation window closes lets an activation done in
                    // that window take effect in the same run; if tools are still unavailable, the
                    // command cancels rather than fails.
                    if (!activation.CanUseTools())
                        return Result.Cancelled;
                }

                UIApplication uiApp = commandData.Application;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                Document doc = uiDoc.Document;

                // Loaded links are collected before the window opens and passed to its
                // constructor.
                List<RevitLinkInstance> floorLinks =
                    new LinkedModelService().GetLoadedLinks(doc);

                var window = new ExteriorEnvelopeWindow(doc, floorLinks);

                // Only an explicit true result continues, so a false or null dialog result cancels
                // the command without running the analysis.
                if (RevitDialog.Show(
                        window,
                        uiApp.MainWindowHandle) != true)
                {
                    return Result.Cancelled;
                }

                var options = window.Options;

                var analysisService = new ExteriorEnvelopeAnalysisService();

                var result = analysisService.Analyze(options);

                // An invalid id means no check view was produced; the type test makes sure only an
                // element that is a View becomes the active view.
                if (result.CheckViewId !=
                    ElementId.InvalidElementId)
                {
                    Element checkElement =
                        doc.GetElement(result.CheckViewId);

                    if (checkElement is View view)
                    {
                        uiDoc.ActiveView = view;
                    }
                }

                ShowSummary(result);

                if (!string.IsNullOrWhiteSpace(result.ReportPath))
                {
                    try
                    {
                        // Shell execute lets the operating system open the report with its
                        // associated program.
                        Process.Start(new ProcessStartInfo(result.ReportPath)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // Отчёт уже создан. Ошибка его открытия не должна
                        // считаться ошибкой расчёта.
                    }
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Setting message gives Revit the short error text, while the dialog shows the
                // full exception including its stack trace.
                message = ex.Message;

                TaskDialog.Show(
                    "ZALLAVEL BIM — Наружные конструкции",
                    ex.ToString());

                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the summary from result.Rows; for example, 40 rows with 25 exterior and 3 flagged
        /// give total 40, exterior 25 and warnings 3.
        /// </summary>
        private static void ShowSummary(ExteriorEnvelopeAnalysisResult result)
        {
            int total = result.Rows.Count;

            int exterior =
                result.Rows.Count(r => r.IsExterior);

            // A row counts as a warning only when its Status matches this fixed status text,
            // ignoring case; rows with any other status are not counted.
            int warnings =
                result.Rows.Count(r =>
                    string.Equals(
                        r.Status,
                        "Требует проверки",
                        StringComparison.OrdinalIgnoreCase));

            var report = new StringBuilder();

            report.AppendLine(
                "Анализ наружных ограждающих конструкций выполнен.");
            report.AppendLine();

            report.AppendLine(
                $"Элементов в отчёте: {total}");

            report.AppendLine(
                $"Наружных: {exterior}");

            report.AppendLine(
                $"Требуют проверки: {warnings}");

            report.AppendLine(
                $"Строк с записью параметров: {result.WrittenParameterCount}");

            // The missing-parameter line appears only when that count is positive, so the dialog
            // stays shorter when every row was written.
            if (result.MissingParameterCount > 0)
            {
                report.AppendLine(
                    $"Без записи из-за отсутствующих/readonly параметров: {result.MissingParameterCount}");
            }

            if (!string.IsNullOrWhiteSpace(result.ReportPath))
            {
                report.AppendLine(
                    "Отчёт: " + result.ReportPath);
            }

            if (result.CheckViewId !=
                ElementId.InvalidElementId)
            {
                report.AppendLine(
                    $"Создан 3D-вид проверки: {RevitElementId.Int(result.CheckViewId)}");
            }

            // At most 12 diagnostics are listed; with 20 diagnostics, 12 bullets are shown,
            // followed by a line saying 8 more are in the CSV report.
            List<string> diagnostics =
                result.Diagnostics
                    .Take(12)
                    .ToList();

            if (diagnostics.Count > 0)
            {
                report.AppendLine();
                report.AppendLine("Диагностика:");

                foreach (string item in diagnostics)
                {
                    report.AppendLine("• " + item);
                }

                if (result.Diagnostics.Count > diagnostics.Count)
                {
                    report.AppendLine(
                        $"• ...ещё {result.Diagnostics.Count - diagnostics.Count} строк в CSV-отчёте");
                }
            }

            TaskDialog.Show(
                "ZALLAVEL BIM — Наружные конструкции",
                report.ToString());
        }
    }
}
