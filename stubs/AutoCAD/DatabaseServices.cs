// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): objects, entities, tables,
// records and dictionaries held in memory. An ObjectId is the object itself once it is in a
// database; a transaction opens what it is asked for and changes apply as they are made.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode { ForRead, ForWrite }

public enum FileOpenMode { OpenForReadAndAllShare }

public enum DwgVersion { Current }

public enum DuplicateRecordCloning { MangleName }

public readonly struct ObjectId
{
    internal ObjectId(DBObject target) => Target = target;

    internal DBObject? Target { get; }
    public static ObjectId Null => default;
    public bool IsNull => Target == null;
}

public sealed class ObjectIdCollection : List<ObjectId>
{
}

public sealed class IdPair
{
    internal IdPair(ObjectId key, ObjectId value, bool isCloned)
    {
        Key = key;
        Value = value;
        IsCloned = isCloned;
    }

    public ObjectId Key { get; }
    public ObjectId Value { get; }
    public bool IsCloned { get; }
}

public sealed class IdMapping : List<IdPair>
{
}

public sealed class TransactionManager
{
    public Transaction StartTransaction() => new();
}

public sealed class Transaction : IDisposable
{
    internal Transaction()
    {
    }

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

    /// <summary>
    /// Mode and openErased are ignored, and any object still referenced is returned, even after
    /// Erase has taken it out of its owner. AutoCAD throws eWasErased when an erased object is
    /// opened without openErased.
    /// </summary>
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) =>
        id.Target ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);

    /// <summary>Objects are in their database from the moment they are added to their owner.</summary>
    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
    }

    public void Commit()
    {
    }

    /// <summary>
    /// Nothing is rolled back here: changes stand whether or not Commit was called. AutoCAD aborts
    /// and undoes a transaction that is disposed without Commit.
    /// </summary>
    public void Dispose()
    {
    }
}

public abstract class DBObject : IDisposable
{
    public Database? Database { get; private set; }
    internal DBObject? Owner { get; private set; }
    public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
    public ObjectId ExtensionDictionary { get; private set; }

    /// <summary>Takes the object out of its owner (a record, table or dictionary).</summary>
    public void Erase()
    {
        Owner?.Remove(this);
    }

    public void CreateExtensionDictionary()
    {
        if (ExtensionDictionary.IsNull) ExtensionDictionary = new DBDictionary().AddTo(this, Database);
    }

    public void Dispose()
    {
    }

    internal ObjectId AddTo(DBObject? owner, Database? database)
    {
        Owner = owner;
        Database = database;
        return ObjectId;
    }

    internal virtual void Remove(DBObject child)
    {
    }

    /// <summary>A copy that is in no database yet, without the extension dictionary.</summary>
    internal DBObject Copy()
    {
        var copy = (DBObject)MemberwiseClone();
        copy.Owner = null;
        copy.Database = null;
        copy.ExtensionDictionary = ObjectId.Null;
        return copy;
    }
}

public abstract class Entity : DBObject
{
    public abstract Extents3d GeometricExtents { get; }

    public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

    internal static Extents3d Bounds(IEnumerable<Point3d> points)
    {
        var list = points.ToList();
        return new Extents3d(
            new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
    }
}

/// <summary>The one drawn entity of the stand-in: the geometry its drawings are made of.</summary>
public sealed class Line : Entity
{
    public Line(Point3d startPoint, Point3d endPoint)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public override Extents3d GeometricExtents => Bounds(new[] { StartPoint, EndPoint });

    public override void TransformBy(Matrix3d transform)
    {
        StartPoint = StartPoint.TransformBy(transform);
        EndPoint = EndPoint.TransformBy(transform);
    }
}

public sealed class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        BlockTableRecord = blockTableRecord;
        BlockTransform = Matrix3d.Displacement(position - Point3d.Origin);
    }

    public ObjectId BlockTableRecord { get; internal set; }
    public Matrix3d BlockTransform { get; internal set; }
    public Point3d Position => BlockTransform.CoordinateSystem3d.Origin;

    /// <summary>
    /// Setting the scale rebuilds the transform on the world axes at the same position, so any
    /// rotation is lost. The getter returns axis lengths, which are never negative. AutoCAD keeps
    /// the rotation and reports a negative factor for a mirrored reference.
    /// </summary>
    public Scale3d ScaleFactors
    {
        get
        {
            var axes = BlockTransform.CoordinateSystem3d;
            return new Scale3d(axes.Xaxis.Length, axes.Yaxis.Length, axes.Zaxis.Length);
        }
        set => BlockTransform = Matrix3d.Axes(Position, Vector3d.XAxis * value.X, Vector3d.YAxis * value.Y, Vector3d.ZAxis * value.Z);
    }

    /// <summary>The block's entity extents, each box's corners carried by the block transform.</summary>
    public override Extents3d GeometricExtents
    {
        get
        {
            var block = (BlockTableRecord)BlockTableRecord.Target!;
            if (block.Entities.Count == 0) throw new Runtime.Exception(ErrorStatus.NullExtents);
            var transform = BlockTransform;
            return Bounds(block.Entities.Select(entity => entity.GeometricExtents).SelectMany(box =>
                Enumerable.Range(0, 8).Select(corner => new Point3d(
                    (corner & 1) == 0 ? box.MinPoint.X : box.MaxPoint.X,
                    (corner & 2) == 0 ? box.MinPoint.Y : box.MaxPoint.Y,
                    (corner & 4) == 0 ? box.MinPoint.Z : box.MaxPoint.Z).TransformBy(transform))));
        }
    }

    public override void TransformBy(Matrix3d transform) => BlockTransform = transform * BlockTransform;
}

/// <summary>A layout viewport: its settings are data; the stand-in creates none of its own.</summary>
public sealed class Viewport : Entity
{
    public int Number { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Point3d CenterPoint { get; set; }
    public double CustomScale { get; set; }
    public double ViewHeight { get; set; }
    public Vector3d ViewDirection { get; set; }
    public double TwistAngle { get; set; }
    public Point3d ViewTarget { get; set; }
    public Point2d ViewCenter { get; set; }

    public override Extents3d GeometricExtents => Bounds(new[]
    {
        new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z),
        new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z),
    });
}

public sealed class BlockTable : DBObject
{
    internal List<BlockTableRecord> Records { get; } = new();

    public ObjectId this[string name] =>
        Records.FirstOrDefault(record => string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
        ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);

    /// <summary>
    /// Neither the name nor duplicates are checked, so two records may share a name and the indexer
    /// then finds the first one. AutoCAD throws eDuplicateRecordName for a name that is already in
    /// the table.
    /// </summary>
    public ObjectId Add(BlockTableRecord record)
    {
        Records.Add(record);
        return record.AddTo(this, Database);
    }

    internal override void Remove(DBObject child) => Records.Remove((BlockTableRecord)child);
}

public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";

    public string Name { get; set; } = "";
    internal List<Entity> Entities { get; } = new();

    public ObjectId AppendEntity(Entity entity)
    {
        Entities.Add(entity);
        return entity.AddTo(this, Database);
    }

    /// <summary>A snapshot, so that entities may be erased while it is walked.</summary>
    public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(entity => entity.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal override void Remove(DBObject child) => Entities.Remove((Entity)child);
}

public readonly struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }
    public ObjectId Value { get; }
}

/// <summary>Keys compare without regard to case and keep the order they were set in.</summary>
public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private readonly List<(string Key, DBObject Value)> _entries = new();

    public bool Contains(string key) => IndexOf(key) >= 0;

    public ObjectId GetAt(string key) =>
        IndexOf(key) is var index and >= 0 ? _entries[index].Value.ObjectId : throw new Runtime.Exception(ErrorStatus.KeyNotFound);

    public ObjectId SetAt(string key, DBObject value)
    {
        var index = IndexOf(key);
        if (index >= 0) _entries[index] = (key, value);
        else _entries.Add((key, value));
        return value.AddTo(this, Database);
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        _entries.Select(entry => new DBDictionaryEntry(entry.Key, entry.Value.ObjectId)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal void Rename(string oldKey, string newKey) => _entries[IndexOf(oldKey)] = (newKey, _entries[IndexOf(oldKey)].Value);

    internal void Clear() => _entries.Clear();

    internal override void Remove(DBObject child) => _entries.RemoveAll(entry => entry.Value == child);

    private int IndexOf(string key) => _entries.FindIndex(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));
}

public class PlotSettings : DBObject
{
    public PlotSettings(bool modelType) => ModelType = modelType;

    public bool ModelType { get; }

    /// <summary>Paper width and height in millimetres; the stand-in's drawings set it directly.</summary>
    public Point2d PlotPaperSize { get; set; }

    /// <summary>
    /// Only the paper size is copied here, while AutoCAD's CopyFrom copies all the plot settings.
    /// </summary>
    public void CopyFrom(PlotSettings settings) => PlotPaperSize = settings.PlotPaperSize;
}

public sealed class Layout : PlotSettings
{
    internal Layout(string name, ObjectId blockTableRecordId, bool modelType) : base(modelType)
    {
        LayoutName = name;
        BlockTableRecordId = blockTableRecordId;
    }

    public string LayoutName { get; internal set; }
    public int TabOrder { get; set; }
    public ObjectId BlockTableRecordId { get; }

    public ObjectIdCollection GetViewports()
    {
        var ids = new ObjectIdCollection();
        ids.AddRange(((BlockTableRecord)BlockTableRecordId.Target!).Entities.OfType<Viewport>().Select(viewport => viewport.ObjectId));
        return ids;
    }
}
