/*
 * Captures a PNG for one issue by duplicating the source 3D view, cropping the copy with a section
 * box around the issue's bounds, exporting it, and deleting the copy again. The duplicate is
 * created and cropped inside a committed transaction so that the export can see it. A second
 * transaction in the finally block removes it, even when the export fails. The file is named from
 * the running index and the sanitised level and category, and on success its path and name are
 * written back onto the issue.
 */
using Autodesk.Revit.DB;
using RalteVio.Model;

namespace RalteVio.Services.ArKjReport;

internal static class ArKjScreenshotService
{
    /// <summary>
    /// Returns null for any missing argument or any failure, and then leaves the issue's screenshot
    /// fields untouched.
    /// </summary>
    public static string? Capture(Document document, View3D sourceView, ArKjIssue issue, string folder, int index)
    {
        if (document == null || sourceView == null || issue == null || string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        Directory.CreateDirectory(folder);
        string level = Sanitize(issue.LevelName);
        string category = Sanitize(issue.CategoryName);
        // For example, index 7 with level "Level 1" and category "Walls" gives
        // "Issue_0007_Level_1_Walls.png". Indexes of 10000 or more just make the number wider.
        string fileName = $"Issue_{index:0000}_{level}_{category}.png";
        // The template has no extension, and the file actually written is found afterwards by
        // searching on this prefix.
        string pathTemplate = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName));

        View3D? temporaryView = null;
        try
        {
            using (var transaction = new Transaction(document, "ZALLAVEL: снимок АР-КЖ"))
            {
                transaction.Start();
                // If the duplicate is not a View3D, the transaction is rolled back and
                // temporaryView stays null, so the finally block has nothing to delete.
                Element duplicated = document.GetElement(sourceView.Duplicate(ViewDuplicateOption.Duplicate));
                temporaryView = duplicated as View3D;
                if (temporaryView == null)
                {
                    transaction.RollBack();
                    return null;
                }

                // View names in a Revit document must be unique. Adding the index and the time
                // down to milliseconds keeps repeated captures from colliding.
                temporaryView.Name = "ZALLAVEL_TMP_ARKJ_" + index + "_" + DateTime.Now.ToString("HHmmssfff");
                ApplyTemporarySectionBox(temporaryView, issue);
                transaction.Commit();
            }

            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                FilePath = pathTemplate,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = 1280,
                ImageResolution = ImageResolution.DPI_72
            };
            options.SetViewsAndSheets(new List<ElementId> { temporaryView.Id });

            document.ExportImage(options);
            // The exported name can differ from the template, so the newest PNG whose name starts
            // with it is chosen. That file is then renamed to the planned name, replacing any
            // earlier file with that name.
            string? exported = Directory.GetFiles(folder, Path.GetFileName(pathTemplate) + "*.png")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (exported != null && !string.Equals(exported, Path.Combine(folder, fileName), StringComparison.OrdinalIgnoreCase))
            {
                string target = Path.Combine(folder, fileName);
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                File.Move(exported, target);
                exported = target;
            }

            issue.ScreenshotPath = exported;
            issue.ScreenshotFileName = Path.GetFileName(exported);
            return exported;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Errors during deletion are swallowed so that a cleanup failure cannot replace the
            // value already being returned.
            if (temporaryView != null)
            {
                try
                {
                    using var transaction = new Transaction(document, "ZALLAVEL: удаление временного вида");
                    transaction.Start();
                    document.Delete(temporaryView.Id);
                    transaction.Commit();
                }
                catch
                {
                }
            }
        }
    }

    private static void ApplyTemporarySectionBox(View3D view, ArKjIssue issue)
    {
        var min = new XYZ(issue.MinX, issue.MinY, issue.MinZ);
        var max = new XYZ(issue.MaxX, issue.MaxY, issue.MaxZ);
        // Each axis is padded by the larger of a fixed floor and 60% of the issue's extent on that
        // axis. With a floor of 800 and an extent of 2000 in the same units, 0.6*2000 = 1200 wins;
        // with an extent of 500, 300 is below the floor and 800 is used.
        double dx = Math.Max(RevitUnitService.FromMillimeters(800), (max.X - min.X) * 0.6);
        double dy = Math.Max(RevitUnitService.FromMillimeters(800), (max.Y - min.Y) * 0.6);
        double dz = Math.Max(RevitUnitService.FromMillimeters(600), (max.Z - min.Z) * 0.6);

        var box = new BoundingBoxXYZ
        {
            Min = new XYZ(min.X - dx, min.Y - dy, min.Z - dz),
            Max = new XYZ(max.X + dx, max.Y + dy, max.Z + dz)
        };

        view.IsSectionBoxActive = true;
        view.SetSectionBox(box);
    }

    private static string Sanitize(string value)
    {
        // A blank value becomes the fallback label. Invalid file-name characters become '_', each
        // run of whitespace becomes one '_', and the result is cut to 40 characters. For example,
        // "Level 1 / A" becomes "Level_1___A" where '/' is invalid.
        string result = string.IsNullOrWhiteSpace(value) ? "вид" : value.Trim();
        foreach (char ch in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(ch, '_');
        }

        result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+", "_");
        return result.Length > 40 ? result.Substring(0, 40) : result;
    }
}
