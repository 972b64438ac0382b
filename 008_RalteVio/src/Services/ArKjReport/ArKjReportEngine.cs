/*
 * Runs one comparison pass over the selected 3D views of the host document and produces the result
 * summary and the Excel workbook. Both model references are resolved to a document and a transform
 * once. For each selected view, the visible elements from both sides are collected and compared
 * within the tolerance. Each resulting issue then gets a grid location and, unless it is fixed, a
 * screenshot. After all views are done, the issues may be merged with a previous report, counts
 * are derived from their statuses, and the workbook is written last from the finished result.
 */
using System.Diagnostics;
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport;

internal static class ArKjReportEngine
{
    public static ArKjReportResult Run(
        Document hostDocument,
        IList<ArKjAnalysisViewInfo> views,
        ArKjModelRef arModel,
        ArKjModelRef kjModel,
        ArKjReportSettings settings,
        Action<string>? progress)
    {
        var sw = Stopwatch.StartNew();
        var result = new ArKjReportResult();
        var warnings = new List<string>();
        var issues = new List<ArKjIssue>();

        Document arDocument = ArKjModelRoleService.ResolveDocument(hostDocument, arModel);
        Document kjDocument = ArKjModelRoleService.ResolveDocument(hostDocument, kjModel);
        Transform arToHost = ArKjModelRoleService.ResolveTransform(hostDocument, arModel);
        Transform kjToHost = ArKjModelRoleService.ResolveTransform(hostDocument, kjModel);
        if (arDocument == null || kjDocument == null)
        {
            throw new InvalidOperationException("Не удалось открыть документ АР или КЖ.");
        }

        // Screenshots go into a Screenshots subfolder of the output folder. It is created up
        // front, and CreateDirectory does nothing when the folder already exists.
        string screenshotFolder = Path.Combine(settings.OutputFolder, "Screenshots");
        Directory.CreateDirectory(screenshotFolder);

        progress?.Invoke("Сбор элементов...");
        int totalElements = 0;
        // The counter is shared across all views, so screenshot numbers run 1, 2, 3 and so on
        // through the whole run. It advances whenever a capture is attempted, whether or not the
        // capture succeeds.
        int screenshotIndex = 1;
        foreach (ArKjAnalysisViewInfo info in views.Where(v => v.IsSelected))
        {
            Element element = hostDocument.GetElement(RevitElementId.FromLong(info.ViewId));
            // An id that does not resolve to a View3D adds a warning, and that view is skipped.
            if (!(element is View3D sourceView))
            {
                warnings.Add("Вид не найден: " + info.ViewName);
                continue;
            }

            result.CheckedViews.Add(sourceView.Name);
            progress?.Invoke("Сравнение геометрии: " + sourceView.Name);

            // The first call gets the first document with true and the second gets the other
            // document with false. Both calls append to the same shared warnings list.
            List<ArKjElementGeometry> arRows = ArKjVisibleElementService.Collect(
                hostDocument,
                sourceView,
                arDocument,
                arToHost,
                true,
                info.Kind,
                warnings);
            List<ArKjElementGeometry> kjRows = ArKjVisibleElementService.Collect(
                hostDocument,
                sourceView,
                kjDocument,
                kjToHost,
                false,
                info.Kind,
                warnings);
            // Rows from both sides are counted per view, so an element visible in several views is
            // counted once for each view.
            totalElements += arRows.Count + kjRows.Count;

            List<ArKjIssue> viewIssues = ArKjGeometryComparisonService.Compare(
                sourceView,
                info,
                arRows,
                kjRows,
                settings.ToleranceMm,
                warnings);

            progress?.Invoke("Оси и скриншоты: " + sourceView.Name);
            foreach (ArKjIssue issue in viewIssues)
            {
                // The grid location is looked up in the host document from the issue's X, Y and Z
                // point.
                issue.GridLocation = ArKjGridLocationService.Locate(
                    hostDocument,
                    new XYZ(issue.X, issue.Y, issue.Z));
                if (issue.Status != ArKjIssueStatus.Fixed)
                {
                    ArKjScreenshotService.Capture(
                        hostDocument,
                        sourceView,
                        issue,
                        screenshotFolder,
                        screenshotIndex++);
                }

                issues.Add(issue);
            }
        }

        // Merging happens after the screenshots are taken. Fixed issues appended by Merge
        // therefore keep the old screenshot file name, and any status changes made by Merge do not
        // change which issues were photographed.
        if (settings.ComparePrevious && !string.IsNullOrWhiteSpace(settings.PreviousReportPath))
        {
            progress?.Invoke("Сравнение с предыдущим отчётом...");
            List<ArKjPreviousIssue> previous = ArKjPreviousReportService.Read(settings.PreviousReportPath);
            ArKjPreviousReportService.Merge(issues, previous);
        }

        progress?.Invoke("Формирование Excel...");
        // The timestamp has minute resolution, so it sets the workbook name down to the minute.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        string excelPath = Path.Combine(settings.OutputFolder, "АР-КЖ_Отчет_" + timestamp + ".xlsx");

        result.CheckedElementCount = totalElements;
        // Each warning stands for one skipped element or view.
        result.SkippedElementCount = warnings.Count;
        // Warnings are deduplicated and capped at 40 for display, while the skipped count above
        // uses the full raw count.
        result.Warnings = warnings.Distinct().Take(40).ToList();
        // IssueCount covers New plus NoFixNeeded issues; Fixed issues are counted separately.
        result.IssueCount = issues.Count(i => i.Status != ArKjIssueStatus.Fixed);
        result.NewCount = issues.Count(i => i.Status == ArKjIssueStatus.New);
        result.FixedCount = issues.Count(i => i.Status == ArKjIssueStatus.Fixed);
        result.NoFixCount = issues.Count(i => i.Status == ArKjIssueStatus.NoFixNeeded);
        result.ScreenshotsFolder = screenshotFolder;
        result.ExcelPath = excelPath;

        // The stopwatch stops before the workbook is written, so Elapsed excludes the writing
        // time. The result has to be fully filled first, because Write receives it.
        sw.Stop();
        result.Elapsed = sw.Elapsed;

        ArKjExcelReportService.Write(excelPath, settings, result, issues);
        return result;
    }
}
