// Stand-in for the Revit API (Autodesk.Revit.DB, .Structure, .ExtensibleStorage) parts that place openings and mark them: families, their types and instances placed in a host, on a face, a level, a work plane or free; floors and ceilings, faces and points projected on faces and curves; the project base point; box and category filters; extensible storage; tags and typed dimensions.
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        public Category FamilyCategory { get; set; }

        /// <summary>Stand-in: the instance parameters the family defines, as the host sets them; each placed instance gets its own, empty.</summary>
        public List<Parameter> InstanceParameters { get; } = new List<Parameter>();

        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }

        /// <summary>As in Revit, a type is inactive until it is activated (or placed), and only an active type can be placed.</summary>
        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }

        /// <summary>The wall, floor or other host object the instance was placed in; null when placed on a level, a work plane or free.</summary>
        public Element Host { get; set; }

        /// <summary>Stand-in: instances keep no rotation, so the transform moves the origin to the location point.</summary>
        public Transform GetTransform() => Location is LocationPoint point
            ? Transform.CreateTranslation(point.Point)
            : throw new Exceptions.InvalidOperationException("У экземпляра нет точки вставки: " + Id);
    }

    public partial class Floor : HostObject { }
    public class Ceiling : HostObject { }

    public class BasePoint : Element
    {
        public XYZ Position { get; set; } = XYZ.Zero;

        /// <summary>Every project has one: the stand-in adds it at the internal origin when it is first asked for, unless the host added it.</summary>
        public static BasePoint GetProjectBasePoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault() ?? document.Add(new BasePoint { Name = "Project Base Point" });
    }

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        /// <summary>Stand-in: the level the element stands on, as the host sets it or its placement gives it.</summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        public Parameter LookupParameter(string name) =>
            Parameters.OfType<Parameter>().FirstOrDefault(p => p.Definition?.Name == name);

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
                throw new Exceptions.ArgumentException("Запись без схемы.");
            _entities[entity.Schema.GUID] = entity.Copy();
        }

        /// <summary>As in Revit, an element without a record of the schema gives an invalid entity.</summary>
        public Entity GetEntity(Schema schema) =>
            schema != null && _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();
    }

    public partial class Parameter
    {
        public double AsDouble() =>
            double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

        public bool Set(double value) => Store(StorageType.Double, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
    }

    public partial class Transaction
    {
        public bool HasStarted() => Status != TransactionStatus.Uninitialized;
    }

    public partial class Transform
    {
        /// <summary>This transform applied after the other one.</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public partial class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double distance, UV uvPoint) { XYZPoint = point; Distance = distance; UVPoint = uvPoint; }
        public XYZ XYZPoint { get; }
        public double Distance { get; }
        public UV UVPoint { get; }
    }

    public abstract partial class Curve
    {
        /// <summary>The nearest point of the bound curve (the stand-in's curves are straight), ends included.</summary>
        public IntersectionResult Project(XYZ point)
        {
            var start = GetEndPoint(0);
            var along = GetEndPoint(1) - start;
            var onCurve = start + along * Math.Clamp((point - start).DotProduct(along) / along.DotProduct(along), 0, 1);
            return new IntersectionResult(onCurve, point.DistanceTo(onCurve), null) { Parameter = onCurve.DistanceTo(start) };
        }
    }

    public abstract partial class Face
    {
        /// <summary>Stand-in: set where the stand-in hands a face out with its reference (a host's top and bottom faces).</summary>
        public Reference Reference { get; internal set; }

        public abstract IntersectionResult Project(XYZ point);
        public abstract XYZ ComputeNormal(UV point);
    }

    public partial class PlanarFace
    {
        /// <summary>Stand-in: the face has no edges, so every point projects onto its plane.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            var height = (point - Origin).DotProduct(FaceNormal);
            var onFace = point - FaceNormal * height;
            var u = XYZ.BasisZ.CrossProduct(FaceNormal);
            if (u.IsZeroLength()) u = XYZ.BasisX;
            u = u.Normalize();
            var v = FaceNormal.CrossProduct(u);
            return new IntersectionResult(onFace, Math.Abs(height), new UV((onFace - Origin).DotProduct(u), (onFace - Origin).DotProduct(v)));
        }

        public override XYZ ComputeNormal(UV point) => FaceNormal;
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _items;
        internal FaceArray(IEnumerable<Face> faces) { _items = faces.ToList(); }
        public int Size => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
    }

    public partial class GeometryInstance : GeometryObject
    {
        private readonly List<GeometryObject> _objects;

        /// <summary>Stand-in: the instance's geometry, already in the model's coordinates, as the host sets it.</summary>
        public GeometryInstance(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public GeometryElement GetInstanceGeometry() => new GeometryElement(_objects);
    }

    public static partial class HostObjectUtils
    {
        /// <summary>Stand-in: the top of the host's box, facing up.</summary>
        public static IList<Reference> GetTopFaces(HostObject hostObject) => BoxFace(hostObject, true);

        /// <summary>Stand-in: the bottom of the host's box, facing down.</summary>
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => BoxFace(hostObject, false);

        private static IList<Reference> BoxFace(HostObject hostObject, bool top)
        {
            var box = hostObject?.get_BoundingBox(null);
            if (box == null)
                return new List<Reference>();
            var centre = (box.Min + box.Max) * 0.5;
            var face = new PlanarFace(new XYZ(centre.X, centre.Y, top ? box.Max.Z : box.Min.Z), top ? XYZ.BasisZ : XYZ.BasisZ.Negate());
            face.Reference = new Reference(hostObject, face);
            return new List<Reference> { face.Reference };
        }
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; private set; }
        public XYZ MaximumPoint { get; private set; }
    }

    /// <summary>The elements whose boxes meet the outline (touching counts).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

        public override bool PassesFilter(Element element) =>
            element.get_BoundingBox(null) is { } box && new Outline(box.Min, box.Max).Intersects(_outline, 0);
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _first, _second;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _first = filter1; _second = filter2; }
        public override bool PassesFilter(Element element) => _first.PassesFilter(element) || _second.PassesFilter(element);
    }

    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY }
    public enum TagOrientation { Horizontal }
    public enum LeaderEndCondition { Attached, Free }

    public partial class IndependentTag
    {
        private ElementId _tagged = ElementId.InvalidElementId;

        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;

        /// <summary>
        /// A tag on the view of an element the view shows, its head at the point. Stand-in: no type is chosen
        /// by category; the tag has none until ChangeTypeId gives it one.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var view = document.GetElement(ownerDBViewId) as View ?? throw new Exceptions.ArgumentException("Нет вида: " + ownerDBViewId);
            var tagged = document.GetElement(referenceToTag) ?? throw new Exceptions.ArgumentException("Ссылка не на элемент документа.");
            if (!view.Shows(tagged))
                throw new Exceptions.ArgumentException("Элемент не виден на виде: " + tagged.Id);
            var tag = document.Add(new IndependentTag
            {
                OwnerViewId = view.Id,
                ViewSpecific = true,
                HasLeader = addLeader,
                TagHeadPosition = pnt,
                _tagged = tagged.Id
            });
            tag.DependsOn.Add(tagged.Id);
            return tag;
        }

        /// <summary>Revit's tag categories all end in "Tags"; a tag takes a family type of one of them.</summary>
        public override bool IsValidType(ElementId typeId) =>
            Document.GetElement(typeId) is FamilySymbol { Category: { } category } && category.Name.EndsWith("Tags", StringComparison.Ordinal);

        /// <summary>As in Revit, only a free leader end of the tagged element can be moved; nothing is drawn, so the end is only checked.</summary>
        public void SetLeaderEnd(Reference referenceTagged, XYZ pnt)
        {
            if (!HasLeader || LeaderEndCondition != LeaderEndCondition.Free || referenceTagged?.ElementId != _tagged || pnt == null)
                throw new Exceptions.InvalidOperationException("Конец выноски марки нельзя задать.");
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Field
    {
        internal Field(Schema schema, FieldBuilder builder) { Schema = schema; FieldName = builder.Name; ValueType = builder.Type; Spec = builder.Spec; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        internal ForgeTypeId Spec { get; }
    }

    /// <summary>As in Revit, a double field needs a spec before the schema is finished.</summary>
    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type type) { Name = name; Type = type; }
        internal string Name { get; }
        internal Type Type { get; }
        internal ForgeTypeId Spec { get; private set; }

        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { Spec = specTypeId; return this; }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private string _name = "";

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (_fields.Any(f => f.Name == fieldName))
                throw new Exceptions.ArgumentException("Поле уже есть: " + fieldName);
            var field = new FieldBuilder(fieldName, fieldType);
            _fields.Add(field);
            return field;
        }

        public Schema Finish()
        {
            var noSpec = _fields.FirstOrDefault(f => f.Type == typeof(double) && f.Spec == null);
            if (noSpec != null)
                throw new Exceptions.InvalidOperationException("У поля с плавающей точкой нет спецификации: " + noSpec.Name);
            return Schema.Register(new Schema(_guid, _name, _fields));
        }
    }

    /// <summary>Stand-in: schemas live for the session, as Revit keeps them in memory once built.</summary>
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly Dictionary<string, Field> _fields;

        internal Schema(Guid guid, string name, IEnumerable<FieldBuilder> fields)
        {
            GUID = guid;
            SchemaName = name;
            _fields = fields.ToDictionary(f => f.Name, f => new Field(this, f));
        }

        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered)
                return Registered.TryGetValue(guid, out var schema) ? schema : null;
        }

        public Field GetField(string fieldName) => _fields.TryGetValue(fieldName, out var field) ? field : null;

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID))
                    throw new Exceptions.ArgumentException("Схема с этим GUID уже есть: " + schema.GUID);
                return Registered[schema.GUID] = schema;
            }
        }
    }

    /// <summary>One record of a schema's fields; an entity made without a schema is invalid.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public void Set<FieldType>(Field field, FieldType value) => _values[Check<FieldType>(field, null)] = value;

        /// <summary>A field with a spec takes its value in the given unit and keeps it in internal units.</summary>
        public void Set(Field field, double value, ForgeTypeId unitTypeId) =>
            _values[Check<double>(field, unitTypeId)] = UnitUtils.ConvertToInternalUnits(value, unitTypeId);

        /// <summary>As in Revit, a string field never set reads as "".</summary>
        public FieldType Get<FieldType>(Field field) =>
            _values.TryGetValue(Check<FieldType>(field, null), out var value) ? (FieldType)value
            : typeof(FieldType) == typeof(string) ? (FieldType)(object)string.Empty : default;

        public FieldType Get<FieldType>(Field field, ForgeTypeId unitTypeId) =>
            (FieldType)(object)UnitUtils.ConvertFromInternalUnits(
                _values.TryGetValue(Check<FieldType>(field, unitTypeId), out var value) ? (double)value : 0, unitTypeId);

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in _values)
                copy._values[pair.Key] = pair.Value;
            return copy;
        }

        /// <summary>A field with a spec is read and written only with a unit, a field without one only without.</summary>
        private string Check<FieldType>(Field field, ForgeTypeId unitTypeId)
        {
            if (!IsValid() || field == null || field.Schema != Schema || field.ValueType != typeof(FieldType)
                || (field.Spec == null) != (unitTypeId == null))
                throw new Exceptions.ArgumentException("Поле не из схемы записи, другого типа или единиц: " + field?.FieldName);
            return field.FieldName;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public partial class Document
    {
        /// <summary>A free instance at the point: no host, no level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(symbol, location, null, ElementId.InvalidElementId);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, location, null, level?.Id ?? throw new Exceptions.ArgumentException("Нет уровня."));

        /// <summary>
        /// In a host object (a wall, a floor) at the point, on the host's level; another element (a sketch plane)
        /// only gives the work plane, and the instance has no host.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            host is HostObject
                ? Place(symbol, location, host, host.LevelId)
                : Place(symbol, location, null, ElementId.InvalidElementId);

        /// <summary>On the face the reference stands for, at the point projected onto it; the face's element is the host.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var host = Owner.GetElement(reference);
            var face = host?.GetGeometryObjectFromReference(reference) as Face
                ?? throw new Exceptions.ArgumentException("Ссылка не на грань.");
            return Place(symbol, face.Project(location).XYZPoint, host, host.LevelId);
        }

        private FamilyInstance Place(FamilySymbol symbol, XYZ location, Element host, ElementId levelId)
        {
            if (symbol?.Document != Owner)
                throw new Exceptions.ArgumentException("Тип семейства не из этого документа.");
            if (!symbol.IsActive)
                throw new Exceptions.ArgumentException("Тип семейства не активирован: " + symbol.Name);
            var instance = new FamilyInstance
            {
                Name = symbol.Name,
                Symbol = symbol,
                Host = host,
                Category = symbol.Category,
                Location = new LocationPoint(location),
                LevelId = levelId
            };
            foreach (var parameter in symbol.Family?.InstanceParameters ?? new List<Parameter>())
                instance.Parameters.Insert(new Parameter
                {
                    Definition = parameter.Definition,
                    StorageType = parameter.StorageType,
                    BuiltInParameter = parameter.BuiltInParameter,
                    IsReadOnly = parameter.IsReadOnly
                });
            Owner.Add(instance);
            instance.ChangeTypeId(symbol.Id);
            if (host != null)
                instance.DependsOn.Add(host.Id);
            return instance;
        }

        /// <summary>A linear dimension (see the overload without a type) of a linear dimension type.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (dimensionType?.StyleType != DimensionStyleType.Linear)
                throw new Exceptions.ArgumentException("Тип размера не линейный.");
            var dimension = NewDimension(view, line, references);
            dimension.ChangeTypeId(dimensionType.Id);
            return dimension;
        }
    }
}
