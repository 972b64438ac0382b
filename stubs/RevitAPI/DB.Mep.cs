// Stand-in for the Revit API (Autodesk.Revit.DB, .Plumbing, .Mechanical) parts of MEP connections: connectors that really connect, MEP curves (pipes, ducts, their types and systems) created and broken, fittings made between connectors, family instances' connector managers; transaction groups, sub-transactions whose rollback undoes what was done in them, failure handling options and worksets.
using System.Collections;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Revit's shortest curve length, in feet (about 0.8 mm).</summary>
        public double ShortCurveTolerance => 0.00256026455729167;
    }
}

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 8 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum JunctionType { Tee, Tap }

    /// <summary>Shares its numbers with PipeSystemType and DuctSystemType, as in Revit.</summary>
    public enum MEPSystemClassification
    {
        Undefined = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3, SupplyHydronic = 7, ReturnHydronic = 8,
        Sanitary = 16, DomesticHotWater = 19, DomesticColdWater = 20, OtherPipe = 22, Hydronic = 29
    }

    /// <summary>
    /// A connector of a family instance (placed at its offset from the instance's point: instances keep no
    /// rotation), of an MEP curve's end (at the end of its location line, facing out of it) or of a tap on a
    /// curve. A curve's connectors take their size and system from the curve. Two connectors connect when
    /// both are free, of one domain, on different elements and where each other stands.
    /// </summary>
    public class Connector
    {
        /// <summary>How close two connectors must stand to connect directly, in feet (3 mm).</summary>
        internal const double Coincidence = 0.01;

        private readonly List<Connector> _refs = new List<Connector>();
        private readonly XYZ _point, _direction;
        private readonly int _end = -1;
        private ConnectorProfileType _shape = ConnectorProfileType.Round;
        private double _radius, _width, _height;
        private PipeSystemType _pipeSystem;
        private DuctSystemType _ductSystem;

        /// <summary>Stand-in: a family's connector at the offset from the instance's point, facing the direction.</summary>
        public Connector(Domain domain, XYZ offset, XYZ direction)
        {
            Domain = domain;
            _point = offset;
            _direction = direction.Normalize();
        }

        private Connector(MEPCurve curve, int end, XYZ point, XYZ direction)
        {
            Owner = curve;
            Domain = curve is Pipe ? Domain.DomainPiping : Domain.DomainHvac;
            _end = end;
            _point = point;
            _direction = direction?.Normalize();
            ConnectorType = end >= 0 ? ConnectorType.End : ConnectorType.Curve;
        }

        internal static Connector AtEnd(MEPCurve curve, int end) => new Connector(curve, end, null, null) { Id = end };

        /// <summary>A curve connector of a tap at the point of the curve, facing the branch.</summary>
        internal static Connector Tap(MEPCurve curve, XYZ point, XYZ direction) =>
            new Connector(curve, -1, point, direction) { Id = curve.ConnectorManager.Items.Max(c => c.Id) + 1 };

        public int Id { get; internal set; }
        public Element Owner { get; internal set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public Domain Domain { get; }

        private MEPCurve Curve => Owner as MEPCurve;

        public XYZ Origin
        {
            get
            {
                if (_end >= 0)
                    return Curve.Line.GetEndPoint(_end);
                if (Curve != null)
                    return _point;
                return Owner?.Location is LocationPoint location ? location.Point + _point : _point;
            }
        }

        /// <summary>BasisZ is the direction the connector faces; a curve's end faces out of the curve.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                var z = _end < 0 ? _direction : _end == 0 ? Curve.Line.Direction.Negate() : Curve.Line.Direction;
                var x = XYZ.BasisZ.CrossProduct(z);
                x = x.IsZeroLength() ? XYZ.BasisX : x.Normalize();
                return new Transform { Origin = Origin, BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
            }
        }

        public ConnectorProfileType Shape { get => Curve?.Shape ?? _shape; set => _shape = value; }
        public double Radius { get => Curve != null ? Curve.Size(Curve is Pipe ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM : BuiltInParameter.RBS_CURVE_DIAMETER_PARAM) / 2 : _radius; set => _radius = value; }
        public double Width { get => Curve?.Size(BuiltInParameter.RBS_CURVE_WIDTH_PARAM) ?? _width; set => _width = value; }
        public double Height { get => Curve?.Size(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM) ?? _height; set => _height = value; }
        public PipeSystemType PipeSystemType { get => Curve != null ? (PipeSystemType)Curve.Classification : _pipeSystem; set => _pipeSystem = value; }
        public DuctSystemType DuctSystemType { get => Curve != null ? (DuctSystemType)Curve.Classification : _ductSystem; set => _ductSystem = value; }

        public bool IsConnected => _refs.Count > 0;

        public ConnectorSet AllRefs => new ConnectorSet(_refs);

        public void ConnectTo(Connector connector)
        {
            if (connector == null || connector.Owner == null || connector.Owner == Owner)
                throw new Exceptions.ArgumentException("Коннектор нельзя соединить с коннектором того же элемента.");
            if (IsConnected || connector.IsConnected)
                throw new Exceptions.InvalidOperationException("Коннектор уже соединён.");
            if (connector.Domain != Domain)
                throw new Exceptions.InvalidOperationException("Коннекторы разных дисциплин.");
            if (connector.Origin.DistanceTo(Origin) > Coincidence)
                throw new Exceptions.InvalidOperationException("Коннекторы не совпадают.");
            _refs.Add(connector);
            connector._refs.Add(this);
        }

        public void DisconnectFrom(Connector connector)
        {
            if (connector == null || !_refs.Remove(connector))
                throw new Exceptions.InvalidOperationException("Коннекторы не соединены.");
            connector._refs.Remove(this);
        }

        /// <summary>Stand-in: puts back, when called, the connector's owner and connections as they are now.</summary>
        internal Action Record()
        {
            var owner = Owner;
            var refs = _refs.ToList();
            return () =>
            {
                Owner = owner;
                _refs.Clear();
                _refs.AddRange(refs);
            };
        }
    }

    public class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> Items = new List<Connector>();
        internal ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(Items);

        internal void Add(Connector connector)
        {
            connector.Owner = Owner;
            Items.Add(connector);
        }
    }

    /// <summary>Stand-in: every family instance has one; its connector manager is null until the family has a connector.</summary>
    public class MEPModel
    {
        private readonly FamilyInstance _owner;
        internal MEPModel(FamilyInstance owner) { _owner = owner; }

        public ConnectorManager ConnectorManager { get; private set; }

        /// <summary>Stand-in: a connector of the instance's family, numbered from 1 in the order added.</summary>
        public Connector AddConnector(Connector connector)
        {
            if (connector.Owner != null)
                throw new Exceptions.ArgumentException("Коннектор уже принадлежит элементу.");
            ConnectorManager ??= new ConnectorManager(_owner);
            connector.Id = ConnectorManager.Items.Count + 1;
            ConnectorManager.Add(connector);
            return connector;
        }
    }

    public partial class FamilyInstance
    {
        private MEPModel _mepModel;
        public MEPModel MEPModel => _mepModel ??= new MEPModel(this);
    }

    public partial class Element
    {
        public ElementId CreatedPhaseId => get_Parameter(BuiltInParameter.PHASE_CREATED)?.AsElementId() ?? ElementId.InvalidElementId;
    }

    public class MEPCurveType : ElementType
    {
        public JunctionType PreferredJunctionType { get; set; } = JunctionType.Tee;
    }

    public class MEPSystemType : ElementType
    {
        public MEPSystemClassification SystemClassification { get; set; }
    }

    /// <summary>
    /// A straight pipe or duct along its location line, with an End connector at each end (ids 0 and 1) and the
    /// curve connectors of its taps; its size and system are its parameters.
    /// </summary>
    public abstract class MEPCurve : Element
    {
        private ConnectorManager _connectors;

        public ConnectorManager ConnectorManager
        {
            get
            {
                if (_connectors == null)
                {
                    _connectors = new ConnectorManager(this);
                    _connectors.Add(Connector.AtEnd(this, 0));
                    _connectors.Add(Connector.AtEnd(this, 1));
                }
                return _connectors;
            }
        }

        public Level ReferenceLevel
        {
            get => Document?.GetElement(LevelId) as Level;
            set => LevelId = value?.Id ?? ElementId.InvalidElementId;
        }

        internal Line Line => (Location as LocationCurve)?.Curve as Line
            ?? throw new Exceptions.InvalidOperationException("У участка нет прямой оси: " + Id);

        internal abstract ConnectorProfileType Shape { get; }
        internal abstract BuiltInParameter SystemParameter { get; }

        internal double Size(BuiltInParameter parameter) => get_Parameter(parameter)?.AsDouble() ?? 0;

        internal MEPSystemClassification Classification =>
            Document?.GetElement(get_Parameter(SystemParameter)?.AsElementId()) is MEPSystemType type ? type.SystemClassification : MEPSystemClassification.Undefined;

        /// <summary>A new curve of the type, the system and on the level, from start to end, its size parameters unset.</summary>
        internal static T Place<T>(Document document, T curve, ElementId systemTypeId, ElementId typeId, ElementId levelId, XYZ start, XYZ end,
            BuiltInCategory category, params BuiltInParameter[] sizes) where T : MEPCurve
        {
            if (!curve.IsValidType(typeId, document))
                throw new Exceptions.ArgumentException("Тип не подходит участку: " + typeId);
            if (document.GetElement(systemTypeId) is not MEPSystemType system || (system is PipingSystemType) != (curve is Pipe))
                throw new Exceptions.ArgumentException("Тип системы не подходит участку: " + systemTypeId);
            if (document.GetElement(levelId) is not Level)
                throw new Exceptions.ArgumentException("Нет такого уровня: " + levelId);
            if (start.DistanceTo(end) <= document.Application.ShortCurveTolerance)
                throw new Exceptions.ArgumentException("Участок короче допуска Revit.");
            curve.Category = Category.GetCategory(document, category);
            curve.Location = new LocationCurve(Line.CreateBound(start, end));
            curve.LevelId = levelId;
            curve.Parameters.Insert(new Parameter { BuiltInParameter = curve.SystemParameter, StorageType = StorageType.ElementId, Value = systemTypeId.ToString(), Definition = new Definition("Тип системы") });
            curve.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.RBS_START_LEVEL_PARAM, StorageType = StorageType.ElementId, Value = levelId.ToString(), Definition = new Definition("Базовый уровень") });
            curve.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.PHASE_CREATED, StorageType = StorageType.ElementId, Definition = new Definition("Стадия возведения") });
            foreach (var size in sizes)
                curve.Parameters.Insert(new Parameter { BuiltInParameter = size, StorageType = StorageType.Double, Definition = new Definition(size.ToString()) });
            document.Add(curve);
            curve.ChangeTypeId(typeId);
            return curve;
        }

        private bool IsValidType(ElementId typeId, Document document) =>
            this is Pipe ? document.GetElement(typeId) is PipeType : document.GetElement(typeId) is DuctType;

        public override bool IsValidType(ElementId typeId) => IsValidType(typeId, Document);

        /// <summary>
        /// Revit's BreakCurve: this curve keeps its start up to the point, a new one of the same type and
        /// parameters runs on to the end and takes over the end's connection and the taps beyond the point.
        /// </summary>
        internal ElementId Break(XYZ point)
        {
            var line = Line;
            var tolerance = Document.Application.ShortCurveTolerance;
            if (line.Project(point).Distance > tolerance || point.DistanceTo(line.GetEndPoint(0)) <= tolerance || point.DistanceTo(line.GetEndPoint(1)) <= tolerance)
                throw new Exceptions.ArgumentException("Точка разрыва не лежит внутри участка.");
            var piece = (MEPCurve)Activator.CreateInstance(GetType());
            piece.Name = Name;
            piece.Category = Category;
            piece.LevelId = LevelId;
            foreach (Parameter parameter in Parameters)
                piece.Parameters.Insert(new Parameter { BuiltInParameter = parameter.BuiltInParameter, StorageType = parameter.StorageType, Value = parameter.Value, Definition = parameter.Definition, IsReadOnly = parameter.IsReadOnly });
            piece.Location = new LocationCurve(Line.CreateBound(point, line.GetEndPoint(1)));
            Document.Add(piece);
            piece.ChangeTypeId(GetTypeId());

            var end = ConnectorManager.Items[1];
            var joined = end.AllRefs.ToList();
            joined.ForEach(end.DisconnectFrom);
            var beyond = ConnectorManager.Items.Where(c => c.ConnectorType == ConnectorType.Curve && (c.Origin - point).DotProduct(line.Direction) > 0).ToList();
            Location = new LocationCurve(Line.CreateBound(line.GetEndPoint(0), point));
            joined.ForEach(piece.ConnectorManager.Items[1].ConnectTo);
            foreach (var tap in beyond)
            {
                ConnectorManager.Items.Remove(tap);
                piece.ConnectorManager.Add(tap);
            }
            return piece.Id;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType = 0, SupplyHydronic = 7, ReturnHydronic = 8, Sanitary = 16, DomesticHotWater = 19, DomesticColdWater = 20, OtherPipe = 22 }

    public class PipeType : MEPCurveType { }
    public class PipingSystemType : MEPSystemType { }

    public class Pipe : MEPCurve
    {
        internal override ConnectorProfileType Shape => ConnectorProfileType.Round;
        internal override BuiltInParameter SystemParameter => BuiltInParameter.RBS_PIPE_SYSTEM_TYPE_PARAM;

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Place(document, new Pipe(), systemTypeId, pipeTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_PipeCurves, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
    }

    public static class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) =>
            (document.GetElement(pipeId) as Pipe ?? throw new Exceptions.ArgumentException("Нет такой трубы: " + pipeId)).Break(ptBreak);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3 }

    public class DuctType : MEPCurveType
    {
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
    }


    public class Duct : MEPCurve
    {
        internal override ConnectorProfileType Shape => (Document?.GetElement(GetTypeId()) as DuctType)?.Shape ?? ConnectorProfileType.Round;
        internal override BuiltInParameter SystemParameter => BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM;

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Place(document, new Duct(), systemTypeId, ductTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_DuctCurves,
                (document.GetElement(ductTypeId) as DuctType)?.Shape == ConnectorProfileType.Round
                    ? new[] { BuiltInParameter.RBS_CURVE_DIAMETER_PARAM }
                    : new[] { BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM });
    }

    public static class MechanicalUtils
    {
        public static ElementId BreakCurve(Document document, ElementId ductId, XYZ ptBreak) =>
            (document.GetElement(ductId) as Duct ?? throw new Exceptions.ArgumentException("Нет такого воздуховода: " + ductId)).Break(ptBreak);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: a group only tracks its state; there is no undo, so a rollback leaves the model as it is.</summary>
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { Document = document; Name = name; }
        public Document Document { get; }
        public string Name { get; }
        public TransactionStatus Start() => TransactionStatus.Started;
        public TransactionStatus Assimilate() => TransactionStatus.Committed;
        public TransactionStatus RollBack() => TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    /// <summary>
    /// As in Revit, a rollback (also a Dispose while started) puts the document back as it was at Start: the elements
    /// added since are gone, the deleted ones back, and each element stands, is sized and connected as then.
    /// </summary>
    public class SubTransaction : IDisposable
    {
        private TransactionStatus _status;
        private Action _undo;
        public SubTransaction(Document document) { Document = document; }
        public Document Document { get; }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("Подтранзакция уже начата.");
            _undo = Document.Record();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            Started();
            _undo = null;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            Started();
            _undo();
            _undo = null;
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                RollBack();
        }

        private void Started()
        {
            if (_status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("Подтранзакция не начата.");
        }
    }

    public sealed partial class Document
    {
        /// <summary>Stand-in: undoes, when called, what changes after now in the elements held and in each of them.</summary>
        internal Action Record()
        {
            var held = _elements.ToList();
            var restores = held.Select(pair => pair.Value.Record()).ToList();
            return () =>
            {
                _elements.Clear();
                foreach (var pair in held)
                    _elements.Add(pair.Key, pair.Value);
                restores.ForEach(restore => restore());
            };
        }
    }

    public partial class Element
    {
        /// <summary>Stand-in: puts back, when called, the element's location curve, parameter values and connectors as they are now.</summary>
        internal Action Record()
        {
            var location = Location;
            var curve = (location as LocationCurve)?.Curve;
            var values = Parameters.OfType<Parameter>().Select(parameter => (parameter, parameter.Value)).ToList();
            var manager = this is MEPCurve mepCurve ? mepCurve.ConnectorManager : (this as FamilyInstance)?.MEPModel.ConnectorManager;
            var connectors = manager?.Items.ToList() ?? new List<Connector>();
            var joins = connectors.Select(connector => connector.Record()).ToList();
            return () =>
            {
                Location = location;
                if (location is LocationCurve locationCurve)
                    locationCurve.Curve = curve;
                values.ForEach(value => value.parameter.Value = value.Value);
                if (manager != null)
                {
                    manager.Items.Clear();
                    manager.Items.AddRange(connectors);
                }
                joins.ForEach(join => join());
            };
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => this;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModal) => this;
    }

    /// <summary>Stand-in: the model raises no failures, so the preprocessor is kept and never called.</summary>
    public partial class Transaction
    {
        private FailureHandlingOptions _failureHandling = new FailureHandlingOptions();
        public TransactionStatus GetStatus() => Status;
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandling;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureHandling = options;
    }

    public sealed class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class PipingFailures
        {
            public static FailureDefinitionId DuctPipeModified { get; } = new FailureDefinitionId(new Guid("6c5bbd2e-5c32-4a63-9b53-3c1a1e0f0101"));
        }

        public static class CurveFailures
        {
            public static FailureDefinitionId LineTooShortError { get; } = new FailureDefinitionId(new Guid("6c5bbd2e-5c32-4a63-9b53-3c1a1e0f0201"));
            public static FailureDefinitionId LineTooShortWarning { get; } = new FailureDefinitionId(new Guid("6c5bbd2e-5c32-4a63-9b53-3c1a1e0f0202"));
        }
    }

    public enum FailureResolutionType { Invalid, Default, DeleteElements }

    /// <summary>Stand-in: a failure as the host sets it: its definition, text, elements and resolutions.</summary>
    public partial class FailureMessageAccessor
    {
        public FailureDefinitionId DefinitionId { get; set; }
        public string DescriptionText { get; set; } = "";
        public List<ElementId> FailingElementIds { get; } = new List<ElementId>();
        public List<ElementId> AdditionalElementIds { get; } = new List<ElementId>();
        public List<FailureResolutionType> Resolutions { get; } = new List<FailureResolutionType>();

        public FailureDefinitionId GetFailureDefinitionId() => DefinitionId;
        public string GetDescriptionText() => DescriptionText;
        public ICollection<ElementId> GetFailingElementIds() => FailingElementIds.ToList();
        public ICollection<ElementId> GetAdditionalElementIds() => AdditionalElementIds.ToList();
        public bool HasResolutionOfType(FailureResolutionType type) => Resolutions.Contains(type);

        public void SetCurrentResolutionType(FailureResolutionType type)
        {
            if (!HasResolutionOfType(type))
                throw new Exceptions.ArgumentException("У сбоя нет такого решения: " + type);
        }
    }

    public partial class FailuresAccessor
    {
        /// <summary>Stand-in: the document whose failures these are, as the host sets it.</summary>
        public Document Document { get; set; }

        public void DeleteElements(IList<ElementId> idsToDelete) => Document.Delete(idsToDelete.ToList());

        public void ResolveFailure(FailureMessageAccessor failure) => _messages.Remove(failure);
    }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    /// <summary>Stand-in: one workset, the active one, as EnableWorksharing leaves a model.</summary>
    public class WorksetTable
    {
        public WorksetId GetActiveWorksetId() => new WorksetId(0);
    }

    public sealed partial class Document
    {
        public WorksetTable GetWorksetTable() => new WorksetTable();
    }

    public partial class IntersectionResult
    {
        /// <summary>The projection's parameter on the curve: a bound line runs from 0 at its start to its length.</summary>
        public double Parameter { get; internal set; }
    }

    public abstract partial class Curve
    {
        public double GetEndParameter(int index) => index == 0 ? 0 : Length;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>How far the connectors a fitting joins may stand apart, in feet (about 75 mm): Revit draws the curves into it.</summary>
        private const double FittingReach = 0.25;

        /// <summary>An elbow between two connectors at one point that don't run on one axis.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            if (Math.Abs(Facing(connector1).DotProduct(Facing(connector2))) > 0.999)
                throw new Exceptions.InvalidOperationException("Отвод не соединяет соосные коннекторы.");
            return NewFitting("Отвод", connector1, connector2);
        }

        /// <summary>A transition between two connectors at one point facing each other.</summary>
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2)
        {
            if (Facing(connector1).DotProduct(Facing(connector2)) > -0.999)
                throw new Exceptions.InvalidOperationException("Переход соединяет только встречные соосные коннекторы.");
            return NewFitting("Переход", connector1, connector2);
        }

        /// <summary>A tee at one point: the first two connectors face each other on the run, the third is the branch.</summary>
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            if (Facing(connector1).DotProduct(Facing(connector2)) > -0.999 || Math.Abs(Facing(connector3).DotProduct(Facing(connector1))) > 0.999)
                throw new Exceptions.InvalidOperationException("Тройник: первые два коннектора должны быть встречными на одной оси, третий — ответвлением.");
            return NewFitting("Тройник", connector1, connector2, connector3);
        }

        /// <summary>
        /// A takeoff from the curve to the branch connector, which must face the curve's axis within reach, across it,
        /// and meet it inside its span; the curve gets a curve connector there, joined to the takeoff.
        /// </summary>
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            var line = curve.Line;
            var facing = Facing(connector);
            if (Math.Abs(facing.DotProduct(line.Direction)) > 0.999)
                throw new Exceptions.InvalidOperationException("Врезка: ответвление идёт вдоль магистрали.");
            var along = (connector.Origin - line.Origin).DotProduct(line.Direction);
            var point = line.Origin + line.Direction * along;
            var offset = point - connector.Origin;
            if (along <= 0 || along >= line.Length || offset.GetLength() > FittingReach || (offset - facing * offset.DotProduct(facing)).GetLength() > Connector.Coincidence)
                throw new Exceptions.InvalidOperationException("Врезка: ответвление не выходит на магистраль.");
            var tap = Connector.Tap(curve, point, facing.Negate());
            var takeoff = NewFitting("Врезка", connector, tap);
            curve.ConnectorManager.Add(tap);
            return takeoff;
        }

        private static XYZ Facing(Connector connector) =>
            (connector ?? throw new Exceptions.ArgumentException("Коннектор не задан.")).CoordinateSystem.BasisZ;

        /// <summary>
        /// A fitting at the middle of the connectors, on the level of the first one's element: one connector of its own
        /// where each joined connector stands, facing it, of its size and system, and connected to it.
        /// </summary>
        private FamilyInstance NewFitting(string name, params Connector[] connectors)
        {
            if (connectors.Any(c => c.IsConnected) || connectors.Select(c => c.Owner).Distinct().Count() != connectors.Length)
                throw new Exceptions.InvalidOperationException("Коннектор занят или повторяется.");
            var domain = connectors[0].Domain;
            if (domain is not (Domain.DomainPiping or Domain.DomainHvac) || connectors.Any(c => c.Domain != domain))
                throw new Exceptions.InvalidOperationException("Фитинг соединяет коннекторы одной дисциплины: трубы или воздуховоды.");
            var centre = connectors.Aggregate(XYZ.Zero, (sum, c) => sum + c.Origin) / connectors.Length;
            if (connectors.Any(c => c.Origin.DistanceTo(centre) > FittingReach))
                throw new Exceptions.InvalidOperationException("Коннекторы не сходятся в одной точке.");
            var fitting = Owner.Add(new FamilyInstance
            {
                Name = name,
                Category = Category.GetCategory(Owner, domain == Domain.DomainPiping ? BuiltInCategory.OST_PipeFitting : BuiltInCategory.OST_DuctFitting),
                Location = new LocationPoint(centre),
                LevelId = connectors[0].Owner.LevelId
            });
            fitting.Parameters.Insert(new Parameter { BuiltInParameter = BuiltInParameter.PHASE_CREATED, StorageType = StorageType.ElementId, Definition = new Definition("Стадия возведения") });
            foreach (var joined in connectors)
            {
                var own = fitting.MEPModel.AddConnector(new Connector(domain, joined.Origin - centre, Facing(joined).Negate())
                {
                    Shape = joined.Shape,
                    Radius = joined.Radius,
                    Width = joined.Width,
                    Height = joined.Height,
                    PipeSystemType = domain == Domain.DomainPiping ? joined.PipeSystemType : default,
                    DuctSystemType = domain == Domain.DomainHvac ? joined.DuctSystemType : default
                });
                own.ConnectTo(joined);
            }
            return fitting;
        }
    }
}
