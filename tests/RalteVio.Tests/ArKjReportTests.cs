using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using RalteVio.Model;
using RalteVio.Services.ArKjReport;

namespace RalteVio.Tests;

// The AR/KJ report (UI/ArKjReportWindow, no ribbon button) below its window: the models and prepared
// views as the window offers them, ArKjReportEngine comparing the AR model (this one) with a KJ link on
// a «Визуальный анализ АР-КЖ_*» view, its screenshots and the xlsx, and the next report over that file.
public sealed class ArKjReportTests : IDisposable
{
    private const double Mm = 1 / 304.8;
    private readonly string _dir = Directory.CreateTempSubdirectory("raltevio-arkj-").FullName;
    private readonly Document _ar;
    private readonly Document _kj;
    private readonly RevitLinkInstance _link;
    private readonly View3D _view;
    private readonly Element _arOff, _kjMissing;

    public ArKjReportTests()
    {
        var app = new Application("2025");
        var path = Path.Combine(_dir, "Дом_АР.rvt");
        File.WriteAllBytes(path, Array.Empty<byte>());
        _ar = app.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new OpenOptions());
        _kj = app.NewProjectDocument("");
        // The KJ model is placed 50 ft along X: its walls are drawn 50 ft back in its own coordinates.
        _link = _ar.Add(new RevitLinkInstance { Name = "Дом_КЖ.rvt : 1", LinkDocument = _kj, Transform = Transform.CreateTranslation(new XYZ(50, 0, 0)) });
        // The check view of the first floor, its section box round the floor (0 to 3000 mm).
        _view = _ar.Add(new View3D { Name = "Визуальный анализ АР-КЖ_Стены_Этаж 1", IsSectionBoxActive = true });
        _view.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(-10, -10, -100 * Mm), Max = new XYZ(30, 30, 3100 * Mm) });

        // 200 mm walls 20 ft long along X. The AR wall of the first pair stands 100 mm off its KJ wall.
        Wall(_kj, 0, 0);
        _arOff = Wall(_ar, 100 * Mm, 0);
        _kjMissing = Wall(_kj, 10, 0);
        Wall(_kj, 20, 0);
        Wall(_ar, 20, 0);
        // A second-floor KJ wall outside the section box: not on this view.
        Wall(_kj, 0, 3300 * Mm);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A wall of the model: a box solid from x 0 to 20 ft, 200 mm thick round y, 3000 mm high from z, in host coordinates.</summary>
    private Element Wall(Document model, double y, double z)
    {
        var shift = model == _kj ? new XYZ(-50, 0, 0) : XYZ.Zero;
        var min = new XYZ(0, y - 100 * Mm, z) + shift;
        var max = new XYZ(20, y + 100 * Mm, z + 3000 * Mm) + shift;
        var wall = new Wall { Category = Category.GetCategory(model, BuiltInCategory.OST_Walls), BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } };
        wall.Geometry.Add(new Solid(min, max));
        return model.Add(wall);
    }

    /// <summary>Runs the report as the window does: its models and prepared views, AR and KJ told apart by name.</summary>
    private ArKjReportResult Run(string folder, string? previous = null)
    {
        var models = ArKjModelRoleService.BuildChoices(_ar, new List<RevitLinkInstance> { _link });
        Assert.True(ArKjModelRoleService.TryAutoAssign(models, out var ar, out var kj));
        var settings = new ArKjReportSettings
        {
            OutputFolder = Path.Combine(_dir, folder),
            ComparePrevious = previous != null,
            PreviousReportPath = previous,
            HostTitle = _ar.Title,
            ArModelName = ar.DisplayName,
            KjModelName = kj.DisplayName
        };
        return ArKjReportEngine.Run(_ar, ArKjAnalysisViewService.FindPreparedViews(_ar), ar, kj, settings, null);
    }

    /// <summary>The issue rows of a report: (type, status, comment, screenshot, KJ unique id, Y in mm, axes).</summary>
    private static List<(string Type, string Status, string Comment, string Shot, string KjId, string Y, string Axes)> Rows(string path)
    {
        using var book = new XLWorkbook(path);
        return book.Worksheet("Замечания").RowsUsed().Skip(1)
            .Select(r => (r.Cell(6).GetString(), r.Cell(12).GetString(), r.Cell(11).GetString(), r.Cell(10).GetString(), r.Cell(18).GetString(), r.Cell(14).GetString(), r.Cell(4).GetString()))
            .OrderBy(r => r.Item1).ToList();
    }

    [Fact]
    public void The_report_finds_a_KJ_wall_missing_from_AR_and_an_AR_wall_off_its_KJ_wall_between_the_nearest_axes()
    {
        // Axes along the walls: 1 at y −20 ft, 2 at 5 ft, 3 at 15 ft; 1 and 3 drawn left to right, 2 the other way.
        foreach (var (name, y, x) in new[] { ("1", -20.0, -30.0), ("2", 5.0, 30.0), ("3", 15.0, -30.0) })
            _ar.Add(new Grid { Name = name, Curve = Line.CreateBound(new XYZ(x, y, 0), new XYZ(-x, y, 0)) });

        var result = Run("first");

        Assert.Equal(new[] { "Визуальный анализ АР-КЖ_Стены_Этаж 1" }, result.CheckedViews);
        Assert.Equal((3, 3), (result.IssueCount, result.NewCount));
        var rows = Rows(result.ExcelPath);
        Assert.Equal(new[] { "Выступание АР", "Выступание КЖ", "Нет соответствующего элемента АР" }, rows.Select(r => r.Type));
        Assert.All(rows, r => Assert.Equal("Новое", r.Status));
        // The AR wall sticks out 100 mm on one side (its centre at y 150 mm), the KJ wall on the other.
        Assert.Equal(new[] { "150", "-50" }, rows.Take(2).Select(r => r.Y));
        Assert.Equal(_kjMissing.UniqueId, rows[2].KjId);
        Assert.Equal(new[] { "1–2", "1–2", "2–3" }, rows.Select(r => r.Axes));
        Assert.All(rows, r => Assert.True(File.Exists(Path.Combine(result.ScreenshotsFolder, r.Shot)), r.Shot));
        Assert.All(rows, r => Assert.Matches(@"^Issue_000[1-3]_Этаж_1_OST_Walls\.png$", r.Shot));
        // The temporary views of the screenshots are gone.
        Assert.Single(new FilteredElementCollector(_ar).OfClass(typeof(View3D)));
    }

    [Fact]
    public void The_next_report_over_the_first_marks_what_was_mended_as_fixed_and_keeps_the_users_status()
    {
        var first = Run("first").ExcelPath;
        // The user marks the missing wall as needing no fix in the workbook, and mends the AR wall.
        using (var book = new XLWorkbook(first))
        {
            var row = book.Worksheet("Замечания").RowsUsed().Single(r => r.Cell(6).GetString() == "Нет соответствующего элемента АР");
            row.Cell(12).Value = "Не требует исправления";
            row.Cell(11).Value = "Стена только в КЖ";
            book.Save();
        }
        _ar.Delete(_arOff.Id);
        Wall(_ar, 0, 0);

        var result = Run("second", first);

        var rows = Rows(result.ExcelPath);
        Assert.Equal(new[] { "Исправлено", "Исправлено", "Не требует исправления" }, rows.Select(r => r.Status));
        Assert.Equal("Стена только в КЖ", rows[2].Comment);
        // Fixed issues keep the screenshots of the first report.
        Assert.Equal(Rows(first).Take(2).Select(r => r.Shot).Order(), rows.Take(2).Select(r => r.Shot).Order());
        Assert.Equal((1, 0, 2, 1), (result.IssueCount, result.NewCount, result.FixedCount, result.NoFixCount));
    }

    [Fact]
    public void Without_prepared_views_or_a_loaded_model_there_is_nothing_to_compare()
    {
        // Templates, perspectives and other views are not check views.
        _ar.Add(new View3D { Name = "Визуальный анализ АР-КЖ_Стены_Этаж 2", IsTemplate = true });
        _ar.Add(new View3D { Name = "Визуальный анализ АР-КЖ_Плиты_Этаж 2", IsPerspective = true });
        _ar.Add(new View3D { Name = "{3D}" });
        var prepared = ArKjAnalysisViewService.FindPreparedViews(_ar);
        Assert.Equal(new[] { _view.Name }, prepared.Select(v => v.ViewName));

        // A check view deleted since the window listed it is skipped with the engine's message.
        _ar.Delete(_view.Id);
        var models = ArKjModelRoleService.BuildChoices(_ar, new List<RevitLinkInstance> { _link });
        var settings = new ArKjReportSettings { OutputFolder = _dir };
        var result = ArKjReportEngine.Run(_ar, prepared, models[0], models[1], settings, null);
        Assert.Equal(new[] { "Вид не найден: " + _view.Name }, result.Warnings);
        Assert.Empty(result.CheckedViews);
        Assert.Empty(Rows(result.ExcelPath));

        // An unloaded KJ link can't be compared.
        _link.LinkDocument = null;
        var error = Assert.Throws<InvalidOperationException>(() => ArKjReportEngine.Run(_ar, prepared, models[0], models[1], settings, null));
        Assert.Equal("Не удалось открыть документ АР или КЖ.", error.Message);
    }
}
