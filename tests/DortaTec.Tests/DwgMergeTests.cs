/*
 * Exercises the DWG merge command end to end. Each test builds sheet drawings in a temporary
 * folder with Sheet and writes a tab-separated list with List. Merge then installs a fresh active
 * document whose editor answers the list, target and orientation prompts and collects the
 * command's messages. The result is read back from the saved file through Read, or from the active
 * document. Layouts, Inserts and ModelSpace open objects in short read transactions to check
 * layout names, tab order, block references, positions and scales.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace DortaTec.Tests;

// INPLUGDWGMERGE runs as the host runs it: on the AutoCAD stand-in, with a drawing as the active
// document and its three prompts answered. The command works on AutoCAD's static state (active
// document, working database), so the tests of this class run one at a time.
public sealed class DwgMergeTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so names such as list.txt or merged.dwg can repeat
    /// across tests without clashing.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dortatec-").FullName;

    public void Dispose()
    {
        // Sheet and several tests assign the shared working database, so it is cleared before the
        // folder goes and the next test starts with none.
        HostApplicationServices.WorkingDatabase = null;
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A drawing that serves as flat sheet and as source: a line spanning the frame, one inside it,
    /// one far outside it if asked, and A3 landscape paper on Layout1 (or no paper layout at all).
    /// </summary>
    private string Sheet(string name, double x, double y, double width, double height, bool stray = false, bool layout = true)
    {
        // A database built with default contents already has model space and the Layout1 paper
        // layout that is looked up below.
        using var drawing = new Database(true, true);
        using (var transaction = drawing.TransactionManager.StartTransaction())
        {
            var model = ModelSpace(drawing);
            // The diagonal fixes the frame's corners: for Sheet("a", 0, 0, 420, 297) it runs from
            // (0,0) to (420,297).
            model.AppendEntity(new Line(new Point3d(x, y, 0), new Point3d(x + width, y + height, 0)));
            // Runs from (x+10, y+10) to (x+width/2, y+10), so it stays inside the frame.
            model.AppendEntity(new Line(new Point3d(x + 10, y + 10, 0), new Point3d(x + width / 2, y + 10, 0)));
            // Starts at x + 5·width: for the 840-wide frame at x 1000 that is 5200, far right of
            // the frame's 1000–1840.
            if (stray) model.AppendEntity(new Line(new Point3d(x + 5 * width, y, 0), new Point3d(x + 5 * width + 50, y + 50, 0)));
            // Paper of 420 by 297 on Layout1 is what frames of other sizes are scaled against in
            // the frame test.
            var layoutId = ((DBDictionary)transaction.GetObject(drawing.LayoutDictionaryId, OpenMode.ForRead)).GetAt("Layout1");
            ((Layout)transaction.GetObject(layoutId, OpenMode.ForWrite)).PlotPaperSize = new Point2d(420, 297);
            transaction.Commit();
        }
        // DeleteLayout acts on the working database, so the new drawing is made the working one
        // first; it stays so until Dispose or the next assignment.
        if (!layout)
        {
            HostApplicationServices.WorkingDatabase = drawing;
            LayoutManager.Current.DeleteLayout("Layout1");
        }
        var path = Path.Combine(_dir, name + ".dwg");
        drawing.SaveAs(path, DwgVersion.Current);
        return path;
    }

    /// <summary>
    /// Every call writes the same list.txt, so a second call in one test replaces the first list.
    /// </summary>
    private string List(params string[] lines)
    {
        var path = Path.Combine(_dir, "list.txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Without a drawing, a blank default database becomes the active document. The editor's
    /// answers are used in order: list file, target path, orientation.
    /// </summary>
    private static string Merge(string list, string target, string orientation = "HORIZONTAL", Database? drawing = null)
    {
        var output = new StringWriter();
        Application.DocumentManager.MdiActiveDocument = new Document(drawing ?? new Database(true, true), new Editor(new[] { list, target, orientation }, output));
        new DwgMergeCommands().Merge();
        return output.ToString();
    }

    /// <summary>
    /// Reads whichever document the last Merge made active, where the merged sheets remain after
    /// the command.
    /// </summary>
    private static Database Active => Application.DocumentManager.MdiActiveDocument.Database;

    private static Database Read(string path)
    {
        // No default contents are built, because ReadDwgFile fills the database from the file.
        var drawing = new Database(false, true);
        drawing.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
        return drawing;
    }

    /// <summary>
    /// The transaction ends on return without a commit, and callers only read properties of the
    /// returned object.
    /// </summary>
    private static T Open<T>(Database drawing, ObjectId id) where T : DBObject
    {
        using var transaction = drawing.TransactionManager.StartTransaction();
        return (T)transaction.GetObject(id, OpenMode.ForRead);
    }

    private static BlockTableRecord ModelSpace(Database drawing) =>
        Open<BlockTableRecord>(drawing, Open<BlockTable>(drawing, drawing.BlockTableId)[BlockTableRecord.ModelSpace]);

    /// <summary>
    /// The model layout is dropped and the rest are sorted by TabOrder, so names are compared in
    /// tab order.
    /// </summary>
    private static List<Layout> Layouts(Database drawing) => Open<DBDictionary>(drawing, drawing.LayoutDictionaryId)
        .Select(entry => Open<Layout>(drawing, entry.Value)).Where(layout => !layout.ModelType).OrderBy(layout => layout.TabOrder).ToList();

    /// <summary>
    /// Keeps only the owner's block references, in the owner's own enumeration order.
    /// </summary>
    private static List<BlockReference> Inserts(Database drawing, ObjectId ownerId) =>
        Open<BlockTableRecord>(drawing, ownerId).Select(id => Open<DBObject>(drawing, id)).OfType<BlockReference>().ToList();

    [Fact]
    public void Merge_replaces_the_drawing_with_one_layout_and_one_model_block_per_sheet_and_saves_it()
    {
        // A drawing with a line of its own and an extra "Old" layout, so the test can see both
        // replaced.
        var drawing = new Database(true, true);
        ModelSpace(drawing).AppendEntity(new Line(Point3d.Origin, new Point3d(5, 5, 0)));
        HostApplicationServices.WorkingDatabase = drawing;
        LayoutManager.Current.CreateLayout("Old");
        // Each list line holds flat sheet, source drawing and layout name, separated by tabs.
        var list = List(Sheet("a", 0, 0, 420, 297) + "\t" + Sheet("a_src", 0, 0, 420, 297) + "\tПервый", Sheet("b", 0, 0, 420, 297) + "\t" + Path.Combine(_dir, "b.dwg") + "\tВторой");
        var target = Path.Combine(_dir, "out", "merged.dwg");

        var output = Merge(list, target, "VERTICAL", drawing);

        Assert.Contains("ZALLAVEL.BIM: объединённый DWG создан: " + target, output);
        // The working database is what it was before the command ran.
        Assert.Same(drawing, HostApplicationServices.WorkingDatabase);
        var saved = Read(target);
        var layouts = Layouts(saved);
        Assert.Equal(new[] { "Первый", "Второй" }, layouts.Select(layout => layout.LayoutName));
        // Tab orders start at 1 and follow the list.
        Assert.Equal(new[] { 1, 2 }, layouts.Select(layout => layout.TabOrder));
        Assert.All(layouts, layout => Assert.Single(Inserts(saved, layout.BlockTableRecordId)));
        // The old line is gone; the sheets hang one below the other from Y = 0.
        var model = Inserts(saved, ModelSpace(saved).ObjectId);
        // Every model-space entity is a block reference, so the old line did not survive.
        Assert.Equal(model.Count, ModelSpace(saved).Count());
        // With VERTICAL, each Y is minus the running sum of heights: −297 for the first sheet,
        // then −297 − 297 = −594.
        Assert.Equal(new[] { -297.0, -594.0 }, model.Select(insert => insert.Position.Y));
    }

    [Fact]
    public void List_lines_fill_missing_parts_and_drop_missing_files_and_repeated_sources()
    {
        var a = Sheet("a", 0, 0, 420, 297);
        var source = Sheet("a_src", 0, 0, 420, 297);
        var b = Sheet("b", 0, 0, 420, 297);
        var c = Sheet("c", 0, 0, 420, 297);
        var gone = Path.Combine(_dir, "gone.dwg");
        // Covers a quoted, space-padded line, a blank line, a flat sheet alone, a missing flat
        // sheet, a missing source, a source used a second time and a sheet that is its own source.
        var list = List(
            "\"" + a + "\"\t \"" + source + "\" \tПервый",
            "",
            b,
            gone + "\t" + source + "\tНет плоского",
            a + "\t" + gone + "\tНет исходного",
            c + "\t" + source + "\tПовтор",
            c + "\t" + c);

        Merge(list, Path.Combine(_dir, "merged.dwg"));

        // A line without a name takes the file name without extension, as "b" and "c" show; the
        // lines with missing files and the one reusing a_src left nothing.
        Assert.Equal(new[] { "Первый", "b", "c" }, Layouts(Read(Path.Combine(_dir, "merged.dwg"))).Select(layout => layout.LayoutName));
        // With no file found the command stops before it starts: no error file.
        var empty = List(gone);
        // An empty list surfaces as an exception from the command rather than as a message.
        Assert.Throws<InvalidOperationException>(() => Merge(empty, Path.Combine(_dir, "none.dwg")));
        Assert.False(File.Exists(Path.Combine(_dir, "none.dwg.error.txt")));
    }

    [Fact]
    public void Sheet_frame_is_found_by_paper_size_and_scaled_to_the_paper_either_way_round()
    {
        // An 840×594 frame away from the origin with a stray line outside it, then a portrait
        // 297×420 frame; both on A3 landscape paper.
        var list = List(Sheet("big", 1000, 2000, 840, 594, stray: true), Sheet("portrait", 0, 0, 297, 420));

        Merge(list, Path.Combine(_dir, "merged.dwg"));

        var model = Inserts(Active, ModelSpace(Active).ObjectId);
        // The 840×594 frame on 420×297 paper gives 420/840 = 0.5; the portrait 297×420 frame keeps
        // scale 1.
        Assert.Equal(new[] { 0.5, 1.0 }, model.Select(insert => insert.ScaleFactors.X));
        // The first insert's (−500, −1000) is (1000, 2000)·−0.5, which puts the frame's corner at
        // the origin; in horizontal order the second starts at X 420, after the first sheet's
        // paper width.
        Assert.Equal(new[] { (-500.0, -1000.0), (420.0, 0.0) }, model.Select(insert => (insert.Position.X, insert.Position.Y)));
        // The sheet's block holds the two frame lines, so the stray line was left out.
        Assert.Equal(2, Open<BlockTableRecord>(Active, model[0].BlockTableRecord).Count());
    }

    [Fact]
    public void Layout_names_are_cleaned_and_made_unique()
    {
        string Named(string file, string name) => Sheet(file, 0, 0, 420, 297) + "\t" + Path.Combine(_dir, file + ".dwg") + "\t" + name;
        var list = List(Named("1", "A/B:  C*"), Named("2", "  Model. "), Named("3", "лист"));

        Merge(list, Path.Combine(_dir, "merged.dwg"));

        // "/", ":" and "*" become "_" and the double space becomes one. "  Model. " is trimmed of
        // spaces and dot and then becomes "Лист", so "лист" collides with it and gets the suffix
        // "_2".
        Assert.Equal(new[] { "A_B_ C_", "Лист", "лист_2" }, Layouts(Active).Select(layout => layout.LayoutName));
    }

    [Fact]
    public void A_failed_merge_writes_the_error_beside_the_target_and_saves_nothing()
    {
        // The second line's source has no paper layout, which fails the whole merge although the
        // first line is valid.
        var list = List(Sheet("good", 0, 0, 420, 297), Sheet("flat", 0, 0, 420, 297) + "\t" + Sheet("no_layout", 0, 0, 420, 297, layout: false));
        var target = Path.Combine(_dir, "merged.dwg");
        var before = new Database(true, true);
        HostApplicationServices.WorkingDatabase = before;

        var output = Merge(list, target);

        Assert.Contains("ZALLAVEL.BIM: ошибка объединения DWG: В исходном DWG отсутствует Layout листа.", output);
        Assert.Contains("В исходном DWG отсутствует Layout листа.", File.ReadAllText(target + ".error.txt"));
        // The failed merge writes no target file at all, not even a partial one.
        Assert.False(File.Exists(target));
        // The working database is put back to what it was before the command.
        Assert.Same(before, HostApplicationServices.WorkingDatabase);
    }
}
