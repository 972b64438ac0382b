/*
 * Runs the built PelnoDor.dll in a child dotnet process with the arguments a user would give, then
 * checks the exit code, standard error and the PDFs written. MakePdf builds inputs from a list of
 * page widths, every page 400 points high. Widths reads widths back rounded, so the order of pages
 * can be read from their widths. The cases cover list merging, --image, --fit-page, --self-test
 * and rejected input.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PelnoDor.Tests;

// PelnoDor is run as its users run it: the built program with arguments, its exit code,
// standard error and output file read back.
public sealed class PelnoDorTests : IDisposable
{
    // A 1×1 PNG.
    private const string PngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Each test instance gets its own temporary folder for inputs and outputs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelnodor-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static (int Code, string Error) Run(params string[] args)
    {
        // Both streams are redirected so that the test can read standard error and the child never
        // writes to the test's console.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PelnoDor.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is drained, so neither pipe
        // can fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // By the time the process has exited, the error stream has been read to its end.
        return (process.ExitCode, error.Result);
    }

    private string MakePdf(string name, params double[] pageWidths)
    {
        var path = Path.Combine(_dir, name);
        using var document = new PdfDocument();
        foreach (var width in pageWidths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(400);
        }
        document.Save(path);
        return path;
    }

    private static double[] Widths(string path)
    {
        // Import mode is enough to read page sizes.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return Enumerable.Range(0, document.PageCount).Select(i => Math.Round(document.Pages[i].Width.Point)).ToArray();
    }

    [Fact]
    public void Merge_keeps_list_order_and_every_page()
    {
        var first = MakePdf("a.pdf", 300, 310);
        var second = MakePdf("b.pdf", 500);
        var list = Path.Combine(_dir, "list.txt");
        // A quoted path, a blank line and a space-padded path, so that the list's trimming and
        // skipping rules are exercised.
        File.WriteAllLines(list, new[] { "\"" + second + "\"", "", "  " + first + "  " });
        var output = Path.Combine(_dir, "out", "merged.pdf");

        var (code, error) = Run(list, output);

        Assert.Equal(0, code);
        Assert.Equal("", error);
        // b.pdf's single 500-wide page comes first and a.pdf's 300 and 310 follow, as in the list.
        Assert.Equal(new double[] { 500, 300, 310 }, Widths(output));
        // The missing out folder was created and holds nothing but the merged file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(output)!));
    }

    [Fact]
    public void Image_makes_one_page_of_the_size_given_in_millimetres()
    {
        var png = Path.Combine(_dir, "sheet.png");
        File.WriteAllBytes(png, Convert.FromBase64String(PngBase64));
        var output = Path.Combine(_dir, "sheet.pdf");

        // Width comes before height, both in millimetres; "297.5" uses the invariant decimal
        // point.
        var (code, error) = Run("--image", png, output, "210", "297.5");

        Assert.True(code == 0, error);
        using var document = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        Assert.Equal(1, document.PageCount);
        Assert.Equal(210, document.Pages[0].Width.Millimeter, 1);
        Assert.Equal(297.5, document.Pages[0].Height.Millimeter, 1);
    }

    [Fact]
    public void Fit_page_crops_every_page_to_the_target_size_at_one_scale()
    {
        var widths = new[] { 600.0, 800.0 };
        var input = MakePdf("wide.pdf", widths);
        var output = Path.Combine(_dir, "fitted.pdf");

        var (code, error) = Run("--fit-page", input, output, "420", "297");

        Assert.True(code == 0, error);
        using var document = PdfReader.Open(output, PdfDocumentOpenMode.Modify);
        Assert.Equal(2, document.PageCount);
        // Both sources are wider than A3: each is scaled to the page's height and centred across it.
        var scale = XUnit.FromMillimeter(297).Point / 400;
        for (var i = 0; i < 2; i++)
        {
            var page = document.Pages[i];
            Assert.Equal(420, page.Width.Millimeter, 1);
            Assert.Equal(297, page.Height.Millimeter, 1);
            // The source page is drawn as a form: "sx 0 0 sy tx ty cm /Fm0 Do".
            var content = Encoding.ASCII.GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue);
            // Captures sx, sy, tx and ty of the matrix set just before the form is drawn.
            var cm = Regex.Match(content, @"(\S+) 0 0 (\S+) (\S+) (\S+) cm[^\n]*Do").Groups;
            var values = Enumerable.Range(1, 4).Select(g => double.Parse(cm[g].Value, CultureInfo.InvariantCulture)).ToArray();
            // Compared within 0.001, because the matrix is written with rounded decimals.
            Assert.Equal(new[] { scale, scale, (page.Width.Point - widths[i] * scale) / 2, 0 }, values, (a, b) => Math.Abs(a - b) < 0.001);
        }
    }

    [Fact]
    public void Self_test_passes()
    {
        Assert.Equal(0, Run("--self-test").Code);
    }

    [Fact]
    public void Empty_list_is_an_error_on_stderr()
    {
        var list = Path.Combine(_dir, "empty.txt");
        // Lines that are blank or hold only whitespace count as no entry, so this list is empty.
        File.WriteAllLines(list, new[] { "", "   " });
        var output = Path.Combine(_dir, "none.pdf");

        var (code, error) = Run(list, output);

        Assert.Equal(1, code);
        Assert.Contains("Список PDF пуст", error);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Missing_source_writes_no_output()
    {
        var list = Path.Combine(_dir, "list.txt");
        File.WriteAllLines(list, new[] { MakePdf("a.pdf", 300), Path.Combine(_dir, "missing.pdf") });
        var output = Path.Combine(_dir, "none.pdf");

        var (code, error) = Run(list, output);

        Assert.Equal(1, code);
        Assert.Contains("FileNotFoundException", error);
        // Neither the output nor any temporary file named after it is left behind.
        Assert.Empty(Directory.GetFiles(_dir, "none.pdf*"));
    }

    [Fact]
    public void Sizes_must_be_positive_invariant_numbers()
    {
        var input = MakePdf("a.pdf", 300);

        // A comma decimal and a zero height are both rejected with exit code 1.
        Assert.Equal(1, Run("--fit-page", input, Path.Combine(_dir, "x.pdf"), "210,5", "297").Code);
        Assert.Equal(1, Run("--fit-page", input, Path.Combine(_dir, "y.pdf"), "210", "0").Code);
        // The rejected run leaves no partial output.
        Assert.False(File.Exists(Path.Combine(_dir, "x.pdf")));
    }
}
