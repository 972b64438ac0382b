/*
 * A command-line tool with three jobs. It merges a list of PDFs into one, puts an image on a
 * single page of a given size in millimetres, or re-fits every page of a PDF onto pages of a given
 * size by a centred crop; a self-test exercises the merge path. Main chooses the mode from the
 * arguments, and every mode checks its inputs before it writes anything. Each mode saves to a
 * uniquely named temporary file beside the output, deletes any existing output and moves the
 * temporary file into place. Any exception reaches Main's catch, is printed to standard error and
 * gives exit code 1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PelnoDor
{
    internal static class Program
    {
        // Аргументы:
        // 1) путь к файлу со списком путей PDF, по одному в строке;
        // 2) путь к итоговому PDF.
        private static int Main(string[] args)
        {
            try
            {
                // The self-test runs only when it is the sole argument. --image and --fit-page
                // match regardless of case and are routed whatever the argument count, since those
                // methods check for five arguments themselves.
                if (args.Length == 1 && args[0] == "--self-test")
                {
                    return SelfTest();
                }

                if (args.Length >= 1 && string.Equals(args[0], "--image", StringComparison.OrdinalIgnoreCase))
                {
                    return ImageToPdf(args);
                }

                if (args.Length >= 1 && string.Equals(args[0], "--fit-page", StringComparison.OrdinalIgnoreCase))
                {
                    return FitPage(args);
                }

                if (args.Length != 2)
                {
                    throw new ArgumentException("Ожидаются путь к списку PDF и путь итогового PDF, либо --image / --fit-page.");
                }

                var listFile = Path.GetFullPath(args[0]);
                var output = Path.GetFullPath(args[1]);
                // Blank lines are skipped, and each path is trimmed and stripped of surrounding
                // double quotes. Relative paths resolve against the current directory, not the
                // list file's directory.
                var files = File.ReadAllLines(listFile)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => Path.GetFullPath(value.Trim().Trim('"')))
                    .ToArray();
                if (files.Length == 0)
                {
                    throw new InvalidOperationException("Список PDF пуст.");
                }
                // Every input is checked before output is touched, so one missing file leaves any
                // previous output intact. A path listed twice is not rejected; its pages are
                // appended twice.
                if (files.Any(path => !File.Exists(path)))
                {
                    throw new FileNotFoundException("Один из исходных PDF не найден.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(output) ?? ".");
                // The temporary name is the output path plus a 32-hex-digit GUID and ".tmp", so it
                // stays in the output's directory.
                var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (var result = new PdfDocument())
                {
                    foreach (var path in files)
                    {
                        // Import mode is what lets PDFsharp add these pages to a different
                        // document.
                        using (var source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                        {
                            // Копируем страницы через PDFsharp в исходном порядке.
                            for (var i = 0; i < source.PageCount; i++)
                            {
                                result.AddPage(source.Pages[i]);
                            }
                        }
                    }
                    result.Save(temp);
                }

                // The two-argument File.Move throws when the destination exists, so the old output
                // is deleted first. This only happens after the new file has been fully saved.
                if (File.Exists(output))
                {
                    File.Delete(output);
                }
                File.Move(temp, output);
                return 0;
            }
            catch (Exception ex)
            {
                // The whole exception, including its stack trace, goes to standard error.
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Draws one image onto a single page whose size is given in millimetres. Arguments: mode
        /// flag, image path, output PDF, width, height.
        /// </summary>
        private static int ImageToPdf(string[] args)
        {
            if (args.Length != 5)
            {
                throw new ArgumentException("Ожидается: --image <png> <pdf> <widthMm> <heightMm>");
            }

            var input = Path.GetFullPath(args[1]);
            var output = Path.GetFullPath(args[2]);
            if (!File.Exists(input))
            {
                throw new FileNotFoundException("PNG не найден.", input);
            }
            // The invariant culture makes "210.5" parse the same on any machine locale. Zero and
            // negative sizes are rejected.
            if (!double.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var widthMm) || widthMm <= 0)
            {
                throw new ArgumentException("widthMm");
            }
            if (!double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var heightMm) || heightMm <= 0)
            {
                throw new ArgumentException("heightMm");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(output) ?? ".");
            var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var document = new PdfDocument())
            {
                var page = document.AddPage();
                // One millimetre is 72/25.4 points, so 210 mm becomes about 595.3 pt.
                page.Width = XUnit.FromMillimeter(widthMm);
                page.Height = XUnit.FromMillimeter(heightMm);
                using (var graphics = XGraphics.FromPdfPage(page))
                using (var image = XImage.FromFile(input))
                {
                    // The image fills the whole page and is stretched, not letterboxed, when its
                    // aspect ratio differs from the page's.
                    graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                }
                document.Save(temp);
            }
            if (File.Exists(output))
            {
                File.Delete(output);
            }
            File.Move(temp, output);
            return 0;
        }

        /// <summary>
        /// Re-fits every page of a PDF onto a new page of the given size. It crops the source
        /// around its centre to the target aspect ratio, so nothing is distorted.
        /// </summary>
        private static int FitPage(string[] args)
        {
            if (args.Length != 5)
            {
                throw new ArgumentException("Ожидается: --fit-page <in.pdf> <out.pdf> <widthMm> <heightMm>");
            }

            var input = Path.GetFullPath(args[1]);
            var output = Path.GetFullPath(args[2]);
            if (!File.Exists(input))
            {
                throw new FileNotFoundException("PDF не найден.", input);
            }
            if (!double.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var widthMm) || widthMm <= 0)
            {
                throw new ArgumentException("widthMm");
            }
            if (!double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var heightMm) || heightMm <= 0)
            {
                throw new ArgumentException("heightMm");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(output) ?? ".");
            var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var document = new PdfDocument())
            using (var form = XPdfForm.FromFile(input))
            {
                // The loop runs at least once even when the form reports no pages.
                var pageCount = Math.Max(1, form.PageCount);
                var targetAspect = widthMm / heightMm;
                for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
                {
                    // XPdfForm page numbers start at 1. Setting one selects the page that
                    // PointWidth, PointHeight and DrawImage use below, so it must come first.
                    form.PageNumber = pageIndex + 1;
                    // The page is added before the size check, so a skipped source page still
                    // yields a blank page of the target size.
                    var newPage = document.AddPage();
                    newPage.Width = XUnit.FromMillimeter(widthMm);
                    newPage.Height = XUnit.FromMillimeter(heightMm);
                    newPage.Rotate = 0;

                    var sourceWidth = form.PointWidth;
                    var sourceHeight = form.PointHeight;
                    // Pages of one point or less are left blank rather than dividing by a
                    // near-zero size.
                    if (sourceWidth <= 1.0 || sourceHeight <= 1.0) continue;

                    // Центрированный crop под целевой формат страницы.
                    double cropW, cropH;
                    // A wider source keeps full height, otherwise full width. Example: an 842×595
                    // pt source for a 100×50 mm target (aspect 2) takes the else branch, giving
                    // cropW 842, cropH 421 and srcY 87.
                    if (sourceWidth / sourceHeight > targetAspect)
                    {
                        cropH = sourceHeight; cropW = sourceHeight * targetAspect;
                    }
                    else
                    {
                        cropW = sourceWidth; cropH = sourceWidth / targetAspect;
                    }
                    var srcX = (sourceWidth - cropW) / 2.0;
                    var srcY = (sourceHeight - cropH) / 2.0;

                    using (var graphics = XGraphics.FromPdfPage(newPage))
                    {
                        // PDFsharp ignores a source rectangle for a PDF page, so the whole source is
                        // drawn at one scale (page / crop), shifted by the crop's offset; the page
                        // clips the rest.
                        var scale = newPage.Width.Point / cropW;
                        // Continuing the example, scale is 283.46/842 ≈ 0.3367. The page is drawn
                        // at y ≈ -29.3 with size 283.5×200.3, and the 141.7 pt page clips 29.3 pt
                        // off the top and bottom. Width alone gives the scale because the crop has
                        // the target's aspect ratio.
                        graphics.DrawImage(form, -srcX * scale, -srcY * scale, sourceWidth * scale, sourceHeight * scale);
                    }
                }

                if (document.PageCount == 0)
                {
                    throw new InvalidOperationException("Исходный PDF без страниц.");
                }
                document.Save(temp);
            }

            if (File.Exists(output))
            {
                File.Delete(output);
            }
            File.Move(temp, output);
            return 0;
        }

        private static int SelfTest()
        {
            // A fresh GUID-named directory keeps concurrent runs apart.
            var directory = Path.Combine(Path.GetTempPath(), "ZALLAVEL-PdfMerger-Test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                var first = Path.Combine(directory, "1.pdf");
                var second = Path.Combine(directory, "2.pdf");
                using (var document = new PdfDocument())
                {
                    document.AddPage();
                    document.Save(first);
                }
                using (var document = new PdfDocument())
                {
                    document.AddPage();
                    document.Save(second);
                }
                var list = Path.Combine(directory, "list.txt");
                var output = Path.Combine(directory, "result.pdf");
                File.WriteAllLines(list, new[] { first, second });
                // The merge path is re-entered with a real list of two one-page PDFs. Result: 0
                // passes, 2 means a wrong code or page count. If no output was written, the
                // PdfReader.Open exception reaches the outer Main's catch and yields 1.
                var code = Main(new[] { list, output });
                using (var document = PdfReader.Open(output, PdfDocumentOpenMode.Import))
                {
                    return code == 0 && document.PageCount == 2 ? 0 : 2;
                }
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the test's return value.
                try { Directory.Delete(directory, recursive: true); }
                catch { }
            }
        }
    }
}
