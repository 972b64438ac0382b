// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the drawing database, the
// working database and the layout manager. Real DWG files are the CAD system's and are not read or
// written here: the stand-in's file form is its own text listing of blocks, lines, block references
// and layouts (name, tab order, paper size). Viewports, clip filters and plot settings other than
// the paper size stay in memory only.
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Database : IDisposable
{
    private const string FileHeader = "AUTOCAD STAND-IN DRAWING";
    private readonly BlockTable _blocks = new();
    private readonly DBDictionary _layouts = new();

    /// <summary>A default drawing has model space and one paper layout, "Layout1".</summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        _blocks.AddTo(null, this);
        _layouts.AddTo(null, this);
        if (!buildDefaultDrawing) return;
        AddLayout("Model", AddBlock(BlockTableRecord.ModelSpace), 0);
        AddLayout("Layout1", AddBlock(NewPaperSpaceName()), 1);
    }

    public TransactionManager TransactionManager { get; } = new();
    public ObjectId BlockTableId => _blocks.ObjectId;
    public ObjectId LayoutDictionaryId => _layouts.ObjectId;
    internal string CurrentLayout { get; set; } = "Model";

    /// <summary>
    /// The open mode, code-page flag and password are ignored in this stub, and a field that is not
    /// a number reads as 0. AutoCAD instead honours the sharing mode, needs the password for an
    /// encrypted drawing and rejects a damaged file.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string? password)
    {
        var lines = File.ReadAllLines(fileName);
        if (lines.Length == 0 || lines[0] != FileHeader)
            throw new InvalidDataException(fileName + " is not a drawing of the AutoCAD stand-in.");
        _blocks.Records.Clear();
        _layouts.Clear();
        foreach (var line in lines.Where(line => line.StartsWith("BLOCK\t"))) AddBlock(line.Substring(6));
        BlockTableRecord? block = null;
        foreach (var fields in lines.Skip(1).Select(line => line.Split('\t')))
        {
            var numbers = fields.Skip(1).Take(12).Select(value => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0).ToArray();
            switch (fields[0])
            {
                case "BLOCK":
                    block = (BlockTableRecord)_blocks[fields[1]].Target!;
                    break;
                case "LINE":
                    block!.AppendEntity(new Line(new Point3d(numbers[0], numbers[1], numbers[2]), new Point3d(numbers[3], numbers[4], numbers[5])));
                    break;
                case "INSERT":
                    var reference = new BlockReference(Point3d.Origin, _blocks[fields[13]]);
                    reference.BlockTransform = Matrix3d.Axes(
                        new Point3d(numbers[9], numbers[10], numbers[11]),
                        new Vector3d(numbers[0], numbers[1], numbers[2]),
                        new Vector3d(numbers[3], numbers[4], numbers[5]),
                        new Vector3d(numbers[6], numbers[7], numbers[8]));
                    block!.AppendEntity(reference);
                    break;
                case "LAYOUT":
                    AddLayout(fields[5], (BlockTableRecord)_blocks[fields[4]].Target!, (int)numbers[0]).PlotPaperSize = new Point2d(numbers[1], numbers[2]);
                    break;
            }
        }
    }

    /// <summary>The file was read whole, so there is nothing left to close.</summary>
    public void CloseInput(bool closeFile)
    {
    }

    /// <summary>
    /// The version argument is ignored here and the same listing is always written, whereas AutoCAD
    /// writes the DWG format of the version it is given.
    /// </summary>
    public void SaveAs(string fileName, DwgVersion version)
    {
        static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        var lines = new List<string> { FileHeader };
        foreach (var block in _blocks.Records)
        {
            lines.Add("BLOCK\t" + block.Name);
            foreach (var entity in block.Entities)
            {
                if (entity is Line line)
                    lines.Add(string.Join("\t", new[] { "LINE" }.Concat(new[] { line.StartPoint, line.EndPoint }.SelectMany(p => new[] { N(p.X), N(p.Y), N(p.Z) }))));
                else if (entity is BlockReference reference)
                {
                    var axes = reference.BlockTransform.CoordinateSystem3d;
                    var values = new[] { axes.Xaxis, axes.Yaxis, axes.Zaxis, axes.Origin - Point3d.Origin }.SelectMany(v => new[] { N(v.X), N(v.Y), N(v.Z) });
                    lines.Add(string.Join("\t", new[] { "INSERT" }.Concat(values).Append(((BlockTableRecord)reference.BlockTableRecord.Target!).Name)));
                }
            }
        }
        foreach (var layout in _layouts.Select(entry => (Layout)entry.Value.Target!))
            lines.Add(string.Join("\t", "LAYOUT", layout.TabOrder, N(layout.PlotPaperSize.X), N(layout.PlotPaperSize.Y),
                ((BlockTableRecord)layout.BlockTableRecordId.Target!).Name, layout.LayoutName));
        File.WriteAllLines(fileName, lines);
    }

    /// <summary>
    /// Copies entities into the owner record (which may be in another database). A block reference
    /// brings its block definition along when the owner's database has no block of that name.
    /// </summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
    {
        var owner = (BlockTableRecord)id.Target!;
        foreach (var sourceId in identifiers)
        {
            var copy = (Entity)sourceId.Target!.Copy();
            if (copy is BlockReference reference && reference.BlockTableRecord.Target!.Database != owner.Database)
            {
                var definition = (BlockTableRecord)reference.BlockTableRecord.Target!;
                var blocks = (BlockTable)owner.Database!.BlockTableId.Target!;
                var existing = blocks.Records.FirstOrDefault(record => string.Equals(record.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
                // A block that already has the same name is always reused here, whatever the
                // cloning mode. In AutoCAD, DuplicateRecordCloning.Replace would overwrite that
                // definition.
                if (existing == null)
                {
                    blocks.Add(existing = new BlockTableRecord { Name = definition.Name });
                    var ids = new ObjectIdCollection();
                    ids.AddRange(definition);
                    WblockCloneObjects(ids, existing.ObjectId, new IdMapping(), cloning, deferTranslation);
                }
                reference.BlockTableRecord = existing.ObjectId;
            }
            mapping.Add(new IdPair(sourceId, owner.AppendEntity(copy), true));
        }
    }

    /// <summary>
    /// Does nothing in this stub, whereas AutoCAD's Database.Dispose frees the native database it
    /// wraps.
    /// </summary>
    public void Dispose()
    {
    }

    internal BlockTableRecord AddBlock(string name)
    {
        var block = new BlockTableRecord { Name = name };
        _blocks.Add(block);
        return block;
    }

    internal string NewPaperSpaceName()
    {
        for (var index = 0; ; index++)
        {
            var name = index == 0 ? "*Paper_Space" : "*Paper_Space" + (index - 1);
            if (!_blocks.Records.Any(record => string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))) return name;
        }
    }

    internal Layout AddLayout(string name, BlockTableRecord block, int tabOrder)
    {
        var layout = new Layout(name, block.ObjectId, block.Name == BlockTableRecord.ModelSpace) { TabOrder = tabOrder };
        _layouts.SetAt(name, layout);
        return layout;
    }
}

public static class HostApplicationServices
{
    public static Database? WorkingDatabase { get; set; }
}

/// <summary>Works on the working database, as AutoCAD's layout manager does.</summary>
public sealed class LayoutManager
{
    private LayoutManager()
    {
    }

    public static LayoutManager Current { get; } = new();

    private static Database Database => HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
    private static DBDictionary Layouts => (DBDictionary)Database.LayoutDictionaryId.Target!;

    public string CurrentLayout
    {
        get => Database.CurrentLayout;
        set => Database.CurrentLayout = Layout(value).LayoutName;
    }

    public ObjectId GetLayoutId(string name) => Layouts.Contains(name) ? Layouts.GetAt(name) : ObjectId.Null;

    public ObjectId CreateLayout(string newName)
    {
        CheckName(newName);
        var tabOrder = Layouts.Count(entry => !((Layout)entry.Value.Target!).ModelType) + 1;
        return Database.AddLayout(newName, Database.AddBlock(Database.NewPaperSpaceName()), tabOrder).ObjectId;
    }

    /// <summary>The current layout cannot be deleted; its paper space goes with it.</summary>
    public void DeleteLayout(string name)
    {
        var layout = Layout(name);
        if (layout.ModelType || string.Equals(name, CurrentLayout, StringComparison.OrdinalIgnoreCase))
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        layout.BlockTableRecordId.Target!.Erase();
        layout.Erase();
    }

    public void RenameLayout(string oldName, string newName)
    {
        var layout = Layout(oldName);
        if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)) CheckName(newName);
        Layouts.Rename(oldName, newName);
        if (string.Equals(oldName, CurrentLayout, StringComparison.OrdinalIgnoreCase)) Database.CurrentLayout = newName;
        layout.LayoutName = newName;
    }

    private static Layout Layout(string name) => (Layout)(Layouts.Contains(name) ? Layouts.GetAt(name) : throw new Runtime.Exception(ErrorStatus.KeyNotFound)).Target!;

    /// <summary>
    /// Refuses a name taken by another layout, and a name that is empty, longer than 255, "Model",
    /// or holds a control character or one of &lt;&gt;/\":;?*|=,` (the characters the caller's own
    /// name cleaning replaces).
    /// </summary>
    private static void CheckName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 255 || name.Any(ch => char.IsControl(ch) || "<>/\\\":;?*|=,`".IndexOf(ch) >= 0) ||
            string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase))
            throw new Runtime.Exception(ErrorStatus.InvalidInput);
        if (Layouts.Contains(name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
    }
}
