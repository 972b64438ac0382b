// Stand-in for the Revit API (Autodesk.Revit.DB): elements held in memory by their document,
// collectors that filter what the document holds, transactions that only track their state.
// No model engine and no regeneration.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public sealed partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) : this((long)category) { }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public partial class Element
    {
        private string _name = "";

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = "";
        public virtual string Name { get => _name; set => _name = value ?? ""; }
        public Category Category { get; set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public ParameterSet Parameters { get; } = new ParameterSet();

        /// <summary>Stand-in: the elements this one is built on (a dimension's references, a tag's host).</summary>
        public List<ElementId> DependsOn { get; } = new List<ElementId>();

        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e.DependsOn.Contains(Id) && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.OfType<Parameter>().FirstOrDefault(p => p.BuiltInParameter == parameterId);

        /// <summary>Stand-in: the external file an element refers to, as the test or host sets it.</summary>
        public ExternalFileReference ExternalFileReference { get; set; }

        public ExternalFileReference GetExternalFileReference() => ExternalFileReference;
    }

    public partial class ElementType : Element { }

    public partial class Family : Element { }

    public partial class Parameter
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public bool IsReadOnly { get; set; }
        public bool HasValue => Value != null;
        public string Value { get; set; }
        public string AsString() => Value;
        /// <summary>
        /// AsValueString gives the raw stored text here, without the unit formatting Revit applies.
        /// </summary>
        public string AsValueString() => Value;
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _items = new List<Parameter>();
        public void Insert(Parameter parameter) => _items.Add(parameter);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> Known = new Dictionary<BuiltInCategory, Category>();

        private Category(BuiltInCategory builtIn) { BuiltInCategory = builtIn; Id = new ElementId(builtIn); Name = builtIn.ToString(); }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        public static Category GetCategory(Document document, BuiltInCategory builtIn)
        {
            lock (Known)
            {
                if (!Known.TryGetValue(builtIn, out var category))
                    Known[builtIn] = category = new Category(builtIn);
                return category;
            }
        }
    }

    /// <summary>Stand-in: the categories the suite names, with Revit's numbers.</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Rooms = -2000160,
        OST_RvtLinks = -2001352,
        OST_ImportObjectStyles = -2000196,
        OST_Grids = -2000220,
        OST_Walls = -2000011,
        OST_SpotElevations = -2000263,
        OST_Lines = -2000051,
        OST_TextNotes = -2000300,
        OST_GenericAnnotation = -2000150,
        OST_Dimensions = -2000260,
        OST_SpotElevSymbols = -2005100,
        OST_GridHeads = -2006040,
        OST_Levels = -2000240,
        OST_LevelHeads = -2006020,
        OST_TitleBlocks = -2000280,
        OST_GenericModel = -2000151,
        OST_Floors = -2000032,
        OST_StructuralFoundation = -2001300,
        OST_MultiCategoryTags = -2005022,
        OST_KeynoteTags = -2005029,
        OST_Cameras = -2000500,
        OST_MEPSpaces = -2003600,
        OST_Areas = -2003200,
        OST_HVAC_Zones = -2008107,
        OST_PipeCurves = -2008044,
        OST_DuctCurves = -2008000,
        OST_PipeFitting = -2008049,
        OST_DuctFitting = -2008010,
        OST_Topography = -2001340,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_CurtainWallPanels = -2000170,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Furniture = -2000080,
        OST_Casework = -2001000,
        OST_Ramps = -2000180,
        OST_Stairs = -2000120,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_ReferencePlane = -3001,
        OST_CenterElevationMarks = -3002,
        OST_RoomSeparationLines = -2000066,
        OST_Columns = -2000100,
        OST_Sections = -2000200,
        OST_PlumbingFixtures = -2001160,
        OST_PipeInsulations = -2008122,
        OST_DuctInsulations = -2008123,
        OST_DuctTerminal = -2008013,
        OST_DuctAccessory = -2008016,
        OST_PipeAccessory = -2008055,
        OST_FlexPipeCurves = -2008050,
        OST_FlexDuctCurves = -2008020,
        OST_MechanicalEquipment = -2001140,
        OST_EdgeSlab = -2001392,
        OST_Rebar = -2009000
    }

    /// <summary>Stand-in: the built-in parameters the suite names, numbered by the stand-in.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -5000,
        SPOT_ELEV_IS_RELATIVE,
        SPOT_ELEV_BASE_TYPE,
        SPOT_ELEVATION_LEADER_SHOULDER,
        SPOT_ELEV_SYMBOL,
        ALL_MODEL_MARK,
        WALL_USER_HEIGHT_PARAM,
        RBS_PIPE_DIAMETER_PARAM,
        RBS_CURVE_DIAMETER_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_PIPE_SYSTEM_TYPE_PARAM,
        RBS_DUCT_SYSTEM_TYPE_PARAM,
        RBS_START_LEVEL_PARAM,
        FAMILY_LEVEL_PARAM,
        INSTANCE_REFERENCE_LEVEL_PARAM,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
        PHASE_CREATED,
        ELEM_PARTITION_PARAM,
        ROOM_NAME,
        ROOM_NUMBER,
        ROOM_HEIGHT,
        ROOM_UNBOUNDED_HEIGHT,
        WALL_BASE_CONSTRAINT,
        SYMBOL_NAME_PARAM,
        HOST_AREA_COMPUTED
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    public sealed partial class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();
        private long _nextId = 100000;

        internal Document(Application application, string pathName)
        {
            Application = application;
            PathName = pathName ?? "";
        }

        public Application Application { get; }
        public string PathName { get; private set; }
        public string Title => Path.GetFileNameWithoutExtension(PathName);
        public bool IsWorkshared { get; private set; }
        public bool IsFamilyDocument => PathName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase);
        public bool IsValidObject { get; private set; } = true;
        public bool IsReadOnly { get; set; }
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();

        /// <summary>Stand-in: puts an element into the document and gives it an id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            element.UniqueId = Guid.NewGuid().ToString("D") + "-" + element.Id.Value.ToString("x8");
            _elements[element.Id] = element;
            return element;
        }

        internal IEnumerable<Element> Elements => _elements.Values;

        /// <summary>Stand-in: takes in the elements of a model file under the ids they have.</summary>
        internal void Hold(IEnumerable<Element> elements)
        {
            foreach (var element in elements)
            {
                element.Document = this;
                _elements[element.Id] = element;
                _nextId = Math.Max(_nextId, element.Id.Value + 1);
            }
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var element) ? element : null;

        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>Stand-in: the view the host shows; Revit's is read-only.</summary>
        public View ActiveView { get; set; }

        /// <summary>
        /// Stand-in: no renderer. The current view is written as a blank PNG at FilePath + ".png", a set of views as one such PNG each (ExportViewSet); nothing else is exported.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (options.ExportRange == ExportRange.SetOfViews)
            {
                ExportViewSet(options);
                return;
            }
            if (options.ExportRange != ExportRange.VisibleRegionOfCurrentView || ActiveView == null)
                throw new Exceptions.ArgumentException("Стенд выгружает только текущий вид или набор видов.");
            File.WriteAllBytes(options.FilePath + ".png", BlankPng);
        }

        /// <summary>A white 1×1 PNG: what is exported stands for the view, nothing is drawn.</summary>
        private static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");

        /// <summary>
        /// Only the given element leaves the document here, and only its id comes back. Revit also
        /// deletes the elements that depend on it and returns the ids of all of them.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            if (!_elements.Remove(id))
                throw new Exceptions.ArgumentException("Элемент не найден: " + id);
            return new List<ElementId> { id };
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.SelectMany(Delete).ToList();

        /// <summary>
        /// Both names are ignored here and no worksets are made. Revit creates the worksets under
        /// these names.
        /// </summary>
        public void EnableWorksharing(string sharedLevelsAndGridsName, string defaultWorksetName) => IsWorkshared = true;

        /// <summary>
        /// Always an empty list here. Revit returns the warnings the model currently has.
        /// </summary>
        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>();

        /// <summary>
        /// The family's content is not read here: a new empty document named after the family comes
        /// back. Revit opens the family's own document.
        /// </summary>
        public Document EditFamily(Family family) => new Document(Application, family.Name + ".rfa");

        /// <summary>Stand-in: the model file the document was opened from is written as it was read; the new file holds the document's elements.</summary>
        public void SaveAs(string path, SaveAsOptions options)
        {
            if (File.Exists(path) && options?.OverwriteExistingFile != true)
                throw new Exceptions.ArgumentException("Файл уже существует: " + path);
            if (File.Exists(PathName))
                File.Copy(PathName, path, true);
            else
                File.WriteAllBytes(path, Array.Empty<byte>());
            Application.Models[Path.GetFullPath(path)] = Elements.ToList();
            PathName = path;
        }

        public void SaveAs(ModelPath path, SaveAsOptions options)
        {
            if (path is ServerPath)
                throw new Exceptions.ArgumentException("Revit Server недоступен: " + ModelPathUtils.ConvertModelPathToUserVisiblePath(path));
            SaveAs(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), options);
        }

        /// <summary>Stand-in: no exporter is installed.</summary>
        public bool Export(string folder, string name, NavisworksExportOptions options)
        {
            throw new InvalidOperationException("Navisworks exporter is not installed.");
        }

        /// <summary>
        /// Nothing is saved here, even when saveModified is true, as it would be in Revit. The
        /// document is only marked invalid.
        /// </summary>
        public bool Close(bool saveModified)
        {
            IsValidObject = false;
            return true;
        }
    }

    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }

        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { _items = _items.Where(e => e.Category?.BuiltInCategory == category); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(e => e is not ElementType); return this; }
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }

    public partial class Transaction : IDisposable
    {
        public Transaction(Document document, string name) { Document = document; Name = name; }

        public Document Document { get; }
        public string Name { get; }
        public TransactionStatus Status { get; private set; }

        /// <summary>
        /// Start, Commit and RollBack only set Status and never throw here. Revit throws when a
        /// transaction is started twice, or committed or rolled back without being started.
        /// </summary>
        public TransactionStatus Start() => Status = TransactionStatus.Started;
        public TransactionStatus Commit() => Status = TransactionStatus.Committed;
        public TransactionStatus RollBack() => Status = TransactionStatus.RolledBack;
        /// <summary>
        /// Dispose does nothing here, so a transaction left started stays Started. Revit rolls back
        /// a transaction that is disposed while it is still started.
        /// </summary>
        public void Dispose() { }
    }

    public class ProjectLocation
    {
        public string Name { get; set; } = "Internal";
        /// <summary>
        /// The point is ignored here and a position of all zeros comes back. Revit gives the
        /// shared-coordinate position at that point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition();
    }

    public class ProjectPosition
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public enum ViewType { Undefined, FloorPlan, EngineeringPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Section, Legend, DraftingView, Internal, AreaPlan, Detail, Walkthrough, Report, CostReport, LoadsReport, PanelSchedule, ColumnSchedule }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, Section, Elevation, Sheet }

    public partial class View : Element
    {
        private readonly HashSet<ElementId> _hidden = new HashSet<ElementId>();

        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        public Level GenLevel { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (hide) _hidden.Add(categoryId); else _hidden.Remove(categoryId);
        }
    }

    public partial class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }

        public bool IsSectionBoxActive { get; set; }

        /// <summary>
        /// The view family type id is ignored here, so nothing checks that it names a 3D view type,
        /// as Revit does.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            document.Add(new View3D { Name = "{3D}" });
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }

        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }

        /// <summary>Stand-in: the views placed on the sheet, as the host sets them.</summary>
        public ISet<ElementId> PlacedViews { get; } = new HashSet<ElementId>();

        public ISet<ElementId> GetAllPlacedViews() => new HashSet<ElementId>(PlacedViews);
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class SpatialElement : Element
    {
        public double Area { get; set; }
    }

    public class ImportInstance : Element { }
    public class CADLinkType : ElementType { }
    public partial class RevitLinkInstance : Element
    {
        /// <summary>Stand-in: the linked model when it is loaded, as the host sets it.</summary>
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
    }

    public enum LinkedFileStatus { Invalid, NotFound, Loaded, Unloaded, LocallyUnloaded }

    public interface ISaveSharedCoordinatesCallback { }

    public class RevitLinkType : ElementType
    {
        public LinkedFileStatus Status { get; set; } = LinkedFileStatus.Loaded;
        public LinkedFileStatus GetLinkedFileStatus() => Status;
        public void Unload(ISaveSharedCoordinatesCallback callback) => Status = LinkedFileStatus.Unloaded;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement { }
}
