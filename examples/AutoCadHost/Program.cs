// Host example: does AutoCAD's part for DortaTec.dll on the AutoCAD stand-in (stubs/AutoCAD). It
// loads the plug-in as NETLOAD would, finds its [CommandMethod], answers the command's three
// prompts from its arguments on a new drawing, runs it and prints the layouts of the saved drawing.
//   AutoCadHost <list.txt> <target.dwg> <HORIZONTAL|VERTICAL>
//   AutoCadHost --sample <folder>   makes two sheets (flat and source drawings) and their list.txt
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

if (args.Length == 2 && args[0] == "--sample")
{
    Directory.CreateDirectory(args[1]);
    // Sheet 1: an 840×594 frame on A3 landscape paper, drawn away from the origin, with a stray line
    // outside the frame. Sheet 2: a 297×420 (portrait) frame on the same paper.
    var first = Sample(args[1], "plan", 1000, 2000, 840, 594);
    var second = Sample(args[1], "section", 0, 0, 297, 420);
    var list = Path.Combine(args[1], "list.txt");
    File.WriteAllLines(list, new[] { first + "\tПлан 1 этажа", second + "\tРазрез 1-1" });
    Console.WriteLine(list);
    return 0;
}
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: AutoCadHost <list.txt> <target.dwg> <HORIZONTAL|VERTICAL> | --sample <folder>");
    return 2;
}

var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DortaTec.dll"));
var command = plugin.GetExportedTypes().SelectMany(type => type.GetMethods()).Single(method => method.GetCustomAttribute<CommandMethodAttribute>() != null);
Console.WriteLine("Command: " + command.GetCustomAttribute<CommandMethodAttribute>()!.GlobalName + " (" + command.DeclaringType + "." + command.Name + ")");
Application.DocumentManager.MdiActiveDocument = new Document(new Database(true, true), new Editor(args, Console.Out));
command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType!), null);
Console.WriteLine();
if (!File.Exists(args[1])) return 1;

using var result = new Database(false, true);
result.ReadDwgFile(args[1], FileOpenMode.OpenForReadAndAllShare, true, null);
using var transaction = result.TransactionManager.StartTransaction();
foreach (var layout in ((DBDictionary)transaction.GetObject(result.LayoutDictionaryId, OpenMode.ForRead))
    .Select(entry => (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead)).Where(layout => !layout.ModelType).OrderBy(layout => layout.TabOrder))
{
    var sheet = ((BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
        .Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().FirstOrDefault();
    Console.WriteLine($"Layout {layout.TabOrder}: \"{layout.LayoutName}\", paper {layout.PlotPaperSize.X}×{layout.PlotPaperSize.Y}" +
        (sheet == null ? "" : $", sheet block at ({sheet.Position.X:0.##}; {sheet.Position.Y:0.##}) scale {sheet.ScaleFactors.X:0.###}"));
}
return 0;

static string Sample(string folder, string name, double x, double y, double width, double height)
{
    using var flat = new Database(true, true);
    using (var transaction = flat.TransactionManager.StartTransaction())
    {
        var model = (BlockTableRecord)transaction.GetObject(((BlockTable)transaction.GetObject(flat.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        model.AppendEntity(new Line(new Point3d(x, y, 0), new Point3d(x + width, y + height, 0)));
        model.AppendEntity(new Line(new Point3d(x + 20, y + 20, 0), new Point3d(x + width / 2, y + 20, 0)));
        model.AppendEntity(new Line(new Point3d(x + 5 * width, y, 0), new Point3d(x + 5 * width + 10, y + 10, 0)));
        transaction.Commit();
    }
    var flatPath = Path.GetFullPath(Path.Combine(folder, name + "_flat.dwg"));
    flat.SaveAs(flatPath, DwgVersion.Current);
    using var source = new Database(true, true);
    using (var transaction = source.TransactionManager.StartTransaction())
    {
        var layout = (Layout)transaction.GetObject(((DBDictionary)transaction.GetObject(source.LayoutDictionaryId, OpenMode.ForRead)).GetAt("Layout1"), OpenMode.ForWrite);
        layout.PlotPaperSize = new Point2d(420, 297);
        transaction.Commit();
    }
    var sourcePath = Path.GetFullPath(Path.Combine(folder, name + ".dwg"));
    source.SaveAs(sourcePath, DwgVersion.Current);
    return flatPath + "\t" + sourcePath;
}
